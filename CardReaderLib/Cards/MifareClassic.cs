using System;
using System.Collections.Generic;
using CardReaderLib;
using CardReaderLib.APDU;
using CardReaderLib.ReaderExceptions;
using System.Linq;

namespace CardReaderLib.Cards
{
    public class MifareClassic : Card
    {

        #region Enum

        /// <summary>
        /// 0x60 and 0x61 are the MIFARE Classic authentication command codes for key A and key B.
        /// </summary>
        public enum KeyType : byte
        {
            KeyA = 0x60,
            KeyB = 0x61
        }

        #endregion

        #region Fields

        /// <summary>
        /// Used as the sector count in every range check.
        /// </summary>
        protected byte memorySector;                    // The memory size (S50/S70)
        /// <summary>
        /// Only element 0 is read, as the block count of every sector.
        /// </summary>
        protected byte[] memoryBlocks;                  // Amount of blocks
        protected byte blockBytes;                      // Amount of Bytes per block
        protected byte memorySize;

        protected byte lastAuthenticatedSector;         // Last authenticated sector
        protected byte[] transportConfiguration;

        protected SCard sCard = new SCard();            // The Interface for communication from PCSC.
        #endregion

        #region Constructor

        public MifareClassic(string readername)
            : base(readername)
        {
            this.cardType = CardTypes.MifareClassic;
        }

        public MifareClassic()
        {
        }

        #endregion

        #region  Public Features


        #region Get and Set Params

        /// <summary>
        /// Size of sectors.
        /// </summary>
        public byte MemorySector
        {
            get { return this.memorySector; }
            set { this.memorySector = value; }
        }

        /// <summary>
        /// Get or Sets the memory blocks in a sector.
        /// </summary>
        public virtual byte[] MemoryBlocks
        {
            get { return this.memoryBlocks; }
            set { this.memoryBlocks = value; }
        }

        /// <summary>
        /// Number of bytes in a Block.
        /// </summary>
        public byte BlockBytes
        {
            get { return this.blockBytes; }
        }

        public byte[] TransportConfiguration
        {
            get { return this.transportConfiguration; }
            set { this.transportConfiguration = value; }
        }
        public APDUCommand APDUCommand
        {
            get
            {
                return this.apduCommand;
            }
            set
            {
                this.apduCommand = value;
            }
        }
        /// <summary>
        /// Gets the block index from a sector and local block index.
        /// </summary>
        /// <param name="sector"></param>
        /// <param name="block"></param>
        /// <returns>the block index</returns>
        public virtual byte GetBlockIndexFromSector(byte sector, byte block)
        {
            // Every sector is taken to have memoryBlocks[0] blocks. With 4 blocks per sector,
            // sector 3 block 2 is block 14. The byte cast wraps results above 255.
            return (byte)(sector * this.memoryBlocks[0] + block);
        }

        /// <summary>
        /// Checks if a block is the last block of a sector
        /// </summary>
        /// <param name="block">the block to be checked</param>
        /// <returns> is the block a sector trailer</returns>
        public virtual bool IsSectorTrailer(byte block)
        {
            // With 4 blocks per sector, blocks 3, 7, 11 and so on are trailers; block 0 is not.
            return (((byte)(block % this.memoryBlocks[0])) == (this.memoryBlocks[0] - 1));
        }

        /// <summary>
        /// Get the sector thrailer of the sector. (The last block in the sector)
        /// </summary>
        /// <param name="sector">The index of the sector.</param>
        /// <returns> the block index of the last block in sector</returns>
        public virtual byte GetSectortrailer(byte sector)
        {
            // memorySector acts as a sector count. With 16 sectors, 15 is the highest sector
            // accepted, and GetSectortrailer(1) is 7.
            if (sector > (this.memorySector - 1))
            {
                throw new ReaderException("Sector is bigger than card memory.");
            }
            return (byte)(((sector + 1) * this.memoryBlocks[0]) - 1);
        }

        /// <summary>
        /// Gets the sector index for the sector where the block is located
        /// </summary>
        /// <param name="block">the index of the block</param>
        /// <returns>The index of the sector</returns>
        public virtual byte GetSectorIndexFromBlock(byte block)
        {
            // With 4 blocks per sector, block 9 is in sector 2.
            byte result = (byte)(block / this.memoryBlocks[0]);
            if (result > (this.memorySector - 1))
            {
                throw new ReaderException("Sector is bigger than card memory.");
            }
            return result;
        }

        /// <summary>
        /// Get the amount of blocks in the sector
        /// </summary>
        /// <param name="sector">the index of the sector</param>
        /// <returns>amount of blocks in the sector</returns>
        public virtual byte GetBlockSizeOfSector(byte sector)
        {
            if (sector >= this.memorySector)
            {
                throw new ReaderException("Sector is bigger than card memory.");
            }
            return this.memoryBlocks[0];
        }

        #endregion

        #region Alter Card

        /// <summary>
        /// Read a block from Mifare Classic Card
        /// </summary>
        /// <param name="block">Global block number to read</param>
        /// <returns>The string retrived from the block</returns>
        public string ReadBlockFromCard(byte block, KeyType keyType, byte[] key)
        {
            // A failed read comes back as text starting with "Failed to read block." instead of an
            // exception.
            try
            {
                // try reading the block and save the string in output
                string output = "";
                output = ReadBlockAsString(block, keyType, key);

                //if the output is over 16 charecters, cut it down to 16
                if (output.Length > 16)
                {
                    // A block holds 16 bytes; cutting here drops the status bytes that follow the
                    // data.
                    output = output.Substring(0, 16);
                }

                // return the text on the card
                return output;
            }
            catch (Exception ex)
            {
                return ("Failed to read block. " + ex.Message);
            }
        }

        /// <summary>
        /// Cleans all blocks in a sector and sets the keys and sets the sector to transport configuration
        /// </summary>
        /// <param name="sector"></param>
        /// <returns></returns>
        public bool ResetSector(byte sector, KeyType keyType, byte[] key)
        {
            // Writes TransportConfiguration to the sector trailer only, authenticating with the
            // given key; the data blocks are not written. Returns true or throws.
            byte[] data = TransportConfiguration;
            byte sectortrailer = GetSectortrailer(sector);
            SubmitText(data, sectortrailer, keyType , key);
            return true;
        }

        /// <summary>
        /// Changes the key of the card. 
        /// </summary>
        /// <param name="key">byte array with the key to be change.</param>
        /// <param name="sector">the index of the sector</param>
        public bool ChangeCardKey(byte[] key, KeyType keyType, byte sector, byte[] newKeyA, byte[] newAccessBits, byte[] newKeyB, byte dataByte = (byte)0xff)
        {
            try
            {
                // Bad lengths return false without touching the card. Card failures throw
                // ReaderException.
                if (newKeyA.Length != 6)
                {
                    return false;
                }
                if (newAccessBits.Length != (byte)0x03 && newAccessBits.Length != (byte)0x04)
                {
                    return false;
                }
                if (newKeyB.Length != 6)
                {
                    return false;
                }

                // Trailer layout: key A in bytes 0 to 5, then access bits from byte 6. With three
                // access bytes, dataByte goes to byte 9; with four, the fourth access byte takes
                // byte 9 and dataByte is unused. Key B fills bytes 10 to 15. The length comes from
                // BlockBytes, and the overload below returns false unless it is 16.
                byte[] trailer = new byte[BlockBytes];
                for (int i = 0; i < newKeyA.Length; i++)
                {
                    trailer[i] = newKeyA[i];
                }
                int index = 6;
                for (int i = 0; i < newAccessBits.Length; i++)
                {
                    trailer[index] = newAccessBits[i];
                    index++;
                }
                if (newAccessBits.Length == 0x03)
                {
                    trailer[index] = dataByte;
                    index++;
                }
                for (int i = 0; i < newKeyB.Length; i++)
                {
                    trailer[index] = newKeyB[i];
                    index++;
                }
                this.ChangeCardKey(key, keyType, sector, trailer);
                return true;
            }
            catch (Exception ex)
            {
                throw new ReaderException("Not able to change key from card", ex);
            }
        }
        /// <summary>
        /// Writes the 16 bytes to the sector trailer, authenticating with the current key. After
        /// this the sector answers only to the keys and access conditions in the new trailer.
        /// </summary>
        public bool ChangeCardKey(byte[] key, KeyType keyType, byte sector, byte[] newSectorTrailer)
        {
            try
            {
                if (newSectorTrailer.Length != 16)
                {
                    return false;
                }

                byte sectortrailer = GetSectortrailer(sector);
                SubmitText(newSectorTrailer, sectortrailer, keyType, key);
                return true;
            }
            catch (Exception ex)
            {
                throw new ReaderException("Not able to change key from card", ex);
            }
        }

        /// <summary>
        /// Reads all blocks in a sector
        /// </summary>
        /// <param name="sector">the sector to displat</param>
        public string[] ReadSectorFromCard(byte sector, KeyType keyType, byte[] key, int type = 0)
        {
            // Returns one string per block, including the sector trailer. Type 0 gives hex pairs
            // and type 2 decimal values, each followed by a space. A type outside 0 to 2 leaves
            // every entry null.
            byte[] blocks = new byte[GetBlockSizeOfSector(sector)];
            string[] data = new string[blocks.Length];

            for (int i = 0; i < blocks.Length; i++)
            {
                blocks[i] = GetBlockIndexFromSector(sector, (byte)i);
            }

            for (int i = 0; i < blocks.Length; i++)
            {
                switch (type) // 0: hex 1: ascII 2: dec
                {
                    case 1:
                        string input = ReadBlockAsString(blocks[i],keyType, key);
                        if (input.Length > 16)
                        {
                            input = input.Substring(0, 16);
                        }
                        data[i] = input;
                        break;
                    case 0:
                        byte[] bytes = ReadBlockAsByte(blocks[i], keyType , key);
                        int counter = 0;
                        foreach (byte b in bytes)
                        {
                            // Only the first 16 bytes are shown, which leaves out the two status
                            // bytes at the end of the response.
                            if (counter < 16)
                            {
                                string asByte = HexConverter.ConvertByteToHex(b);
                                data[i] += asByte + " ";
                            }
                            else
                            {
                                break;
                            }
                            counter++;
                        }
                        break;
                    case 2:
                        byte[] bytes2 = ReadBlockAsByte(blocks[i], keyType, key);
                        int counter2 = 0;
                        foreach (byte b in bytes2)
                        {
                            if (counter2 < 16)
                            {
                                string asByte = b.ToString();
                                data[i] += asByte + " ";
                            }
                            else
                            {
                                break;
                            }
                            counter2++;
                        }
                        break;
                    default:
                        break;
                }
            }
            return data;
        }

        public string ReadBlockFromCard(byte sector, byte block, KeyType keyType, byte[] key)
        {
            byte globalBlock = this.GetBlockIndexFromSector(sector, block);
            return this.ReadBlockFromCard(globalBlock, keyType, key);
        }
        /// <summary>
        /// reads all blocks with the keys and returns the data
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        public byte[] ReadBytesFromCardWithOverflow(byte block, KeyType keyType, byte[] key)
        {
            try
            {
                // Block 0 and trailers are skipped, nothing at or past 0x3F is read, and any
                // exception returns null. Each block appends its data bytes from ReadBlockAsByte,
                // without the status bytes.
                byte inBlock = block;

                List<byte> datalist = new List<byte>();
                string data = "";
                byte[] outData;
                bool end = false;

                int bytesRead = 0;
                int length = 0;
                do
                {
                    if (inBlock >= 0x3f)
                    {
                        break;
                    }
                    if (IsSectorTrailer(inBlock) || inBlock == 0x00)
                        inBlock += 1;
                    byte[] temp = ReadBlockAsByte(inBlock, keyType, key);
                    // The two length bytes (high byte first) come from the first block read only.
                    if (bytesRead == 0)
                    {
                        int byte1 = Convert.ToInt32(temp[0]);
                        int byte2 = Convert.ToInt32(temp[1]);
                        length = byte1 * 256 + byte2;
                    }
                    bytesRead += temp.Length - 2;

                    for (int i = 0; i < temp.Length - 2; i++)
                    {
                        datalist.Add(temp[i]);
                    }
                    inBlock++;
                    if (bytesRead >= length)
                    {
                        end = true;
                    }
                } while (end == false);
                outData = new byte[datalist.Count];
                for (int i = 0; i < datalist.Count; i++)
                {
                    outData[i] = datalist[i];
                }

                return outData;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// reads all blocks with the keys and returns the string data
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        public string ReadFromCardWithOverflow(byte block, byte endSymbol, KeyType keyType, byte[] key)
        {
            try
            {
                // Reads blocks until one contains endSymbol and returns the text before its first
                // occurrence, so "HELLO;" in the first block yields "HELLO". Block 0 and trailers
                // are skipped, reading stops before 0x3F, and any exception gives "".
                byte inBlock = block;
                string blockData = "";
                char end = Convert.ToChar(endSymbol);
                string data = "";

                while (!blockData.Contains(end))
                {
                    if (inBlock >= 0x3f)
                    {
                        break;
                    }
                    if (IsSectorTrailer(inBlock) || inBlock == 0x00)
                        inBlock += 1;
                    blockData = ReadBlockFromCard(inBlock, keyType, key);
                    data += blockData;
                    inBlock++;
                }
                string[] temp = data.Split(end);
                return temp[0];
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Read a block from Mifare Classic Card and saves it to a string
        /// </summary>
        /// <param name="block">Global block number to read</param>
        /// <returns>The string retrived from the block</returns>
        public string ReadBlockAsString(byte block, KeyType keyType, byte[] key)
        {
            // Each byte becomes the char with the same code. TrimEnd removes only trailing
            // whitespace, so callers cut the result to 16 to drop what follows the block data. A
            // failed read throws ReaderException.
            string output = "";
            if (!this.ReadBlock(block, keyType, key))
            {
                throw new ReaderException("Read from card failed.");
            }
            for (int i = 0; i <= this.RecvLen - 1; i++)
            {
                output += Convert.ToChar(this.RecvBuff[i]).ToString();
            }
            output = output.TrimEnd();
            return output;
        }

        /// <summary>
        /// Read a block from Mifare Classic Card
        /// </summary>
        /// <param name="block">Global block number to read</param>
        /// <returns>The string retrived from the block</returns>
        public byte[] ReadBlockAsByte(byte block, KeyType keyType, byte[] key)
        {
            // The array has RecvLen entries, the response as received: 16 data bytes followed by
            // SW1 SW2. A failed read throws ReaderException.
            if (!this.ReadBlock(block, keyType, key))
            {
                throw new ReaderException("Read from card failed.");
            }
            byte[] output;
            output = new byte[this.RecvLen];
            for (int i = 0; i <= this.RecvLen - 1; i++)
            {
                output[i] = Convert.ToByte(this.RecvBuff[i]);
            }
            return output;
        }

        /// <summary>
        /// Writes to a sector with a set of text lines and checks authentication becore write
        /// </summary>
        /// <param name="text">Text to be written in sector</param>
        /// <param name="sector">Sector to be written</param>
        public bool WriteSectorToCard(string[] text, byte sector, KeyType keyType, byte[] key)
        {
            try
            {
                // Expects one entry per data block, with the trailer excluded. Fewer entries fail
                // when text[i] is indexed, and the error comes back wrapped in ReaderException. In
                // sector 0 the first entry is not written, because WriteToCard refuses block 0 and
                // its false result is not checked.
                byte[] blocks = new byte[GetBlockSizeOfSector(sector) - 1];
                if (text.Length > blocks.Length)
                {
                    throw new ReaderException("Amount of blocks does not equals size of sector");
                }
                for (int i = 0; i < blocks.Length; i++)
                    blocks[i] = this.GetBlockIndexFromSector(sector, (byte)i);

                for (int i = 0; i < blocks.Length; i++)
                {
                    this.WriteToCard(text[i], blocks[i], keyType, key);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new ReaderException("Not able to write to sector of Card.", ex);
            }
        }

        /// <summary>
        /// Writes to a set block with a string, after checking Authentication
        /// </summary>
        /// <param name="text">Text to be written to block</param>
        /// <param name="block">global block index number from sector 0</param>
        public bool WriteToCard(String text, byte block, KeyType keyType , byte[] key)
        {
            // Block 0 and sector trailers are refused with false, so keys and access bits change
            // only through ChangeCardKey and ResetSector.
            if (block == 0x00 || this.IsSectorTrailer(block))
            {
                return false;
            }
            this.SubmitText(text, block, keyType, key);
            return true;
        }
        public bool WriteToCard(byte[] text, byte block, KeyType keyType, byte[] key)
        {
            if (block == 0x00 || this.IsSectorTrailer(block))
            {
                return false;
            }
            this.SubmitText(text, block, keyType, key);
            return true;
        }

        /// <summary>
        /// Writes to a set block with a string, after checking Authentication
        /// </summary>
        /// <param name="text">Text to be written to block</param>
        /// <param name="block">block index from sector</param>
        /// <param name="sector">sector to write to</param>
        public bool WriteToCard(string text, byte sector, byte block ,KeyType keyType , byte[] key)
        {
            try
            {
                byte gBlock = GetBlockIndexFromSector(sector, block);
                return WriteToCard(text, gBlock, keyType, key);
            }
            catch (Exception ex)
            {
                throw new ReaderException("Not able to write to Card.", ex);
            }
        }

        /// <summary>
        /// writes to card and jumps blocks if overflow occurds
        /// </summary>
        /// <param name="text"></param>
        /// <param name="block"></param>
        /// <returns></returns>
        public bool WriteToCardWithOverflow(byte[] text, byte block, KeyType keyType, byte[] key)
        {
            try
            {
                // Data goes out 16 bytes per block, trailers are skipped, and the last chunk is
                // zero-padded. With four blocks per sector, 20 bytes from block 6 put 16 bytes in
                // block 6 and 4 bytes plus 12 zeros in block 8, skipping trailer 7. Empty input
                // writes nothing and returns true. Any exception returns false, possibly after
                // some blocks were written.
                byte inBlock = block;

                if (IsSectorTrailer(inBlock) || inBlock == 0x00) inBlock += 1;

                int index = 0;

                byte[] currentBlock = new byte[0x10];
                for (int i = 0; i < text.Length; i++)
                {
                    currentBlock[index] = text[i];
                    index++;
                    if (i == text.Length - 1 || index == 0x10)
                    {
                        if (inBlock >= 0x3f) return false;
                        this.WriteToCard(currentBlock, inBlock, keyType, key);
                        inBlock++;
                        if (this.IsSectorTrailer(inBlock))
                            inBlock++;
                        currentBlock = new byte[0x10];
                        index = 0;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// writes to card and jumps blocks if overflow occurds
        /// </summary>
        /// <param name="text"></param>
        /// <param name="block"></param>
        /// <returns></returns>
        public bool WriteToCardWithOverflow(String text, byte block, KeyType keyType, byte[] key)
        {
            try
            {
                // With four blocks per sector, 40 chars from block 5 land in blocks 5, 6 and 8
                // (16, 16 and 8 chars), skipping trailer 7. Returns false once the next block
                // would be 0x3F or beyond, with the earlier chunks already on the card.
                byte inBlock = block;

                if (IsSectorTrailer(inBlock) || inBlock == 0x00) inBlock += 1;

                while (text != string.Empty)
                {
                    if (inBlock >= 0x3f) return false;
                    string currentBlock = text;
                    if (currentBlock.Length > 0x10)
                        currentBlock = currentBlock.Remove(0x10, (currentBlock.Length - 0x10));
                    this.WriteToCard(currentBlock, inBlock, keyType, key);
                    inBlock++;
                    if (this.IsSectorTrailer(inBlock))
                        inBlock++;
                    if (text.Length > 0x10)
                        text = text.Remove(0, 0x10);
                    else
                        text = "";

                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion

        #region Card Comunication        

        private bool ReadBlock(byte block ,  KeyType keyType, byte[] key)
        {
            // Connects on first use. Every failure, including an exception, is reported as false
            // and nothing is thrown.
            try
            {
                if (this.connectedToCard == false)
                {
                    if (!this.ConnectToCard())
                    {
                        return false;
                    }
                }
                if (AuthenticateBlock(block, keyType, key))
                {
                    ClearBuffers();
                    this.SendBuff[0] = 0xFF;							// CLA
                    this.SendBuff[1] = 0xB0;							// INS
                    this.SendBuff[2] = 0x00;							// P1
                    this.SendBuff[3] = block;                           // P2: memory block
                    // Le 16 asks for one whole block. RecvLen leaves room for 16 data bytes plus
                    // SW1 SW2, 18 in all.
                    this.SendBuff[4] = (byte)int.Parse("16");			// Le
                    this.SendLen = 0x05;
                    this.RecvLen = (byte)(this.SendBuff[4] + 2); 		// Le + SW1 + SW2

                    string message;
                    this.retCode = this.SendAPDUandDisplay(0, out message);
                    if (this.retCode == -200)
                    {
                        return false;
                    }
                    if (this.retCode == -202)
                    {
                        return false;
                    }
                    if (this.retCode != 0)
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Submits text to block
        /// </summary>
        /// <param name="text">Text to be submitted</param>
        /// <param name="block">Block to place text</param>
        private void SubmitText(String text, byte block ,  KeyType keyType, byte[] key)
        {
            // A non-zero return code throws, so a write either reaches the card or raises
            // ReaderException.
            string data = text;
            if (this.AuthenticateBlock(block,keyType , key))
            {
                this.ClearBuffers();
                this.SendBuff[0] = 0xFF;
                this.SendBuff[1] = 0xD6;
                this.SendBuff[2] = 0x00;
                this.SendBuff[3] = block;
                // Lc is 16, so SendLen is 5 header bytes plus 16 data bytes, 21 in all.
                this.SendBuff[4] = (byte)int.Parse("16");

                for (int i = 0; i <= data.Length - 1; i++)
                {
                    // Each char is cast to byte, which keeps only its low 8 bits.
                    this.SendBuff[i + 5] = (byte)data[i];
                }
                this.SendLen = (byte)(this.SendBuff[4] + 5);
                this.RecvLen = 0x02;

                string message;
                this.retCode = this.SendAPDUandDisplay(0, out message);
                if (this.retCode != 0)
                {
                    throw new ReaderException("Write to card failed. " + message);
                }
            }
            else
            {
                throw new ReaderException("Fail Authentication");
            }
        }
        private void SubmitText(byte[] text, byte block, KeyType keyType, byte[] key)
        {
            // Same frame as the string overload, with the bytes copied as they are.
            byte[] data = text;
            if (this.AuthenticateBlock(block, keyType, key))
            {
                this.ClearBuffers();
                this.SendBuff[0] = 0xFF;
                this.SendBuff[1] = 0xD6;
                this.SendBuff[2] = 0x00;
                this.SendBuff[3] = block;
                this.SendBuff[4] = (byte)int.Parse("16");

                for (int i = 0; i < data.Length; i++)
                {
                    this.SendBuff[i + 5] = data[i];
                }
                this.SendLen = (byte)(this.SendBuff[4] + 5);
                this.RecvLen = 0x02;

                string message;
                this.retCode = this.SendAPDUandDisplay(0, out message);
                if (this.retCode != 0)
                {
                    throw new ReaderException("Write to card failed. " + message);
                }
            }
        }

        /// <summary>
        /// Transmits AP_DU command to connected card and displays its return value.
        /// If error return value is given as negative number.
        /// 1) -200 : Unable to communicate with card.
        /// 2) -202 : Card command error
        /// Return: return code value of the AP_DU or the negospective error code.
        /// </summary>
        /// <param name="reqType">
        ///		      0 : Display as ucCardStatus.
        ///			  1 : Display as return Code + ucCardStatus. 
        ///               Will not display if ucCardStatus = 0x90 + 0x00.
        ///           2 : Display received buffer.</param>
        /// <param name="message">
        ///           The message of retcode which comes from SCardStatic.GetScardErrMsg().
        /// </param>
        /// <returns>
        ///           Return retCode if transmit success, return negative if fail.
        /// </returns>
        public int SendAPDUandDisplay(int reqType, out string message)
        {
            int indx;
            string tmpStr = "";

            this.pioSendRequest.dwProtocol = this.Aprotocol;
            // 8 is the size of SCARD_IO_REQUEST, which has two 32-bit fields.
            this.pioSendRequest.cbPciLength = 8;

            for (indx = 0; indx <= this.SendLen - 1; indx++)
            {
                tmpStr += " " + string.Format("{0:X2}", this.SendBuff[indx]);
            }

            // Only a transport failure returns here. The status word is checked below only for
            // reqType 0, which reads and writes pass, so a non-9000 answer from the card returns
            // -202 for them.
            this.retCode = sCard.SCardTransmit(this.hCard, ref this.pioSendRequest, ref this.SendBuff[0], this.SendLen,
                                               ref this.pioSendRequest, ref this.RecvBuff[0], ref this.RecvLen);
            
            if (this.retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                message = SCardStatic.GetScardErrMsg(this.retCode);
                return this.retCode;
            }

            try
            {
                tmpStr = "";
                switch (reqType)
                {
                    case 0:
                        {
                            // With RecvLen 0 or 1 the start index is negative, and the
                            // IndexOutOfRangeException handler returns -200.
                            for (indx = this.RecvLen - 2; indx <= this.RecvLen - 1; indx++)
                            {
                                tmpStr = tmpStr + " " + string.Format("{0:X2}", this.RecvBuff[indx]);
                            }

                            // Any status word other than 90 00 turns into -202.
                            if (tmpStr.Trim() != "90 00")
                            {
                                message = this.readerError.GetErrorMessageByCode(tmpStr);
                                return -202;
                            }
                            break;
                        }
                    case 1:
                        {
                            for (indx = this.RecvLen - 2; indx <= this.RecvLen - 1; indx++)
                            {
                                tmpStr += string.Format("{0:X2}", this.RecvBuff[indx]);
                            }

                            if (tmpStr.Trim() != "90 00")
                            {
                                tmpStr = tmpStr + " " + string.Format("{0:X2}", this.RecvBuff[indx]);
                                message = this.readerError.GetErrorMessageByCode(tmpStr);
                            }
                            break;
                        }
                    case 2:
                        {
                            for (indx = 0; indx <= this.RecvLen - 1; indx++)
                            {
                                tmpStr = tmpStr + " " + string.Format("{0:X2}", this.RecvBuff[indx]);
                            }
                            break;
                        }
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                message = this.readerError.GetErrorMessageByCode(tmpStr);
                return -200;
            }
            message = this.readerError.GetErrorMessageByCode(tmpStr);
            return this.retCode;
        }

        #endregion

        #region MifareClassic Features 

        /// <summary>
        /// Loads card aith key.
        /// </summary>
        /// <param name="key">The card key</param>
        protected void LoadKey(byte[] key)
        {
            ClearBuffers();
            // reqType 0 makes any status other than 90 00 throw here, before authentication is
            // tried.
            SendLen = CopyToSendBuff(apduCommand.GetLoadKeyCommand(key));
            RecvLen = 0x02;

            string message;
            retCode = SendAPDUandDisplay(0, out message);
            if (retCode != 0)
            {
                throw new ReaderException("Loading key failed." + message);
            }
        }

        /// <summary>
        /// Authenticates a given block. 
        /// </summary>
        /// <param name="block">Block to authenticate, Global block number</param>
        /// <returns>true if success</returns>
        protected bool AuthenticateBlock(byte block, KeyType keyType, byte[] key)
        {
            // Every authentication reloads the key first, so each block read or write costs three
            // exchanges: load key, authenticate, then the command. A failure throws
            // ReaderException, so this method never returns false.
            LoadKey(key);
            ClearBuffers();
            SendLen = CopyToSendBuff(apduCommand.GetAuthenticationCommand(block, keyType));
            RecvLen = 0x02;

            string message;
            retCode = SendAPDUandDisplay(0, out message);
            if (retCode != 0)
            {
                throw new ReaderException();
            }
            return true;
        }
        #endregion

        #endregion
    }
}
