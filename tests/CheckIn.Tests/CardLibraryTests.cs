using System.Text;
using CardReaderLib;
using CardReaderLib.Cards;
using Xunit;

namespace CheckIn.Tests
{
    public class CardLibraryTests
    {
        [Fact]
        public void Crc16GivesTheKnownCheckValues()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x2189, CRC16.ComputeChecksum(data));
            Assert.Equal(new byte[] { 0x05, 0xBF }, CRC16.ComputeChecksumBytes(data));
        }
    }
}
