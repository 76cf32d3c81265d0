/*
 * Checks the card library's helpers that need no reader: the CRC16 checksum, hex parsing and
 * formatting, building and reversing MIFARE Classic access bits, and looking up reader status
 * words. Each test makes its objects fresh and checks only the values returned or the exceptions
 * thrown.
 */
using System;
using System.Text;
using CardReaderLib;
using CardReaderLib.Cards;
using CardReaderLib.ReaderExceptions;
using Xunit;

namespace CheckIn.Tests
{
    public class CardLibraryTests
    {
        [Fact]
        public void Crc16GivesTheKnownCheckValues()
        {
            // "123456789" is the usual CRC check input, and the test pins both the integer result
            // and the two-byte result to fixed values.
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x2189, CRC16.ComputeChecksum(data));
            Assert.Equal(new byte[] { 0x05, 0xBF }, CRC16.ComputeChecksumBytes(data));
        }

        [Fact]
        public void HexConverterParsesHexWithPrefixAndSpaces()
        {
            Assert.Equal(0x1F, HexConverter.ConvertHexToByte("0x1F"));
            Assert.Equal(0xFF, HexConverter.ConvertHexToByte("ff"));
            // The spaces after the prefix and between digit pairs are skipped, so the value reads
            // as 0x1A2B.
            Assert.Equal(0x1A2B, HexConverter.HexToInt("0x 1A 2B"));
            Assert.Equal("0A", HexConverter.ConvertByteToHex(0x0A));
            // Only a lowercase "0x" prefix is accepted, and "100" is 256, more than one byte can
            // hold, so both calls throw.
            Assert.Throws<FormatException>(() => HexConverter.ConvertHexToByte("0X1F"));
            Assert.Throws<FormatException>(() => HexConverter.ConvertHexToByte("100"));
        }

        [Fact]
        public void TransportConfigurationGivesFF0780AndReadsBack()
        {
            // Data blocks open to either key for all four operations and the trailer open to key A
            // for all five make the MIFARE transport setting.
            var config = new AccessBitsConfiguration();
            var any = AccessBitsConfiguration.Access.KeyAorKeyB;
            var keyA = AccessBitsConfiguration.Access.KeyA;
            Assert.True(config.SetDataBlock0Access(any, any, any, any));
            Assert.True(config.SetDataBlock1Access(any, any, any, any));
            Assert.True(config.SetDataBlock2Access(any, any, any, any));
            Assert.True(config.SetSectorTrailerAccess(keyA, keyA, keyA, keyA, keyA));

            Assert.Equal(new byte[] { 0xFF, 0x07, 0x80 }, config.GenerateAccessBitsAsByte());

            // Each row of the result holds the three condition bits of one block: the data blocks
            // come back as 0,0,0 and the trailer as 0,0,1.
            byte[][] blocks = new AccessBitsConfiguration().ReverseAccessBitsConditions(new byte[] { 0xFF, 0x07, 0x80, 0x69 });
            Assert.Equal(new byte[] { 0, 0, 0 }, blocks[0]);
            Assert.Equal(new byte[] { 0, 0, 1 }, blocks[3]);
        }

        [Fact]
        public void AccessBitsNeedEveryBlockAndAKnownPattern()
        {
            var config = new AccessBitsConfiguration();
            // Key A reads with every other operation set to Never is not an allowed combination,
            // so the setter refuses it.
            Assert.False(config.SetDataBlock0Access(AccessBitsConfiguration.Access.KeyA, AccessBitsConfiguration.Access.Never,
                AccessBitsConfiguration.Access.Never, AccessBitsConfiguration.Access.Never));
            Assert.False(config.SetSectorTrailerAccess(2, 0, 0));
            // Because no block was accepted, there are no access bytes to build and the call
            // returns null.
            Assert.Null(config.GenerateAccessBitsAsByte());
            // Two bytes are too few to reverse, so the call throws instead of returning rows.
            Assert.Throws<ReaderException>(() => config.ReverseAccessBitsConditions(new byte[] { 0xFF, 0x07 }));
        }

        [Fact]
        public void ReaderErrorLooksUpStatusWords()
        {
            var readerError = new ReaderError();
            // Leading and inner spaces are ignored here, while unknown words and null come back as
            // an empty string rather than an exception.
            Assert.Equal("File or application not found.", readerError.GetErrorMessageByCode(" 6A 82"));
            Assert.Equal("Command successfully executed (OK).", readerError.GetErrorMessageByCode("9000"));
            Assert.Equal("", readerError.GetErrorMessageByCode("6A 99"));
            Assert.Equal("", readerError.GetErrorMessageByCode("A0 00"));
            Assert.Equal("", readerError.GetErrorMessageByCode(null));
        }
    }
}
