/*
 * Builds and parses the three access-condition bytes of a MIFARE Classic sector trailer. Each of
 * the four blocks of a sector (data blocks 0 to 2 and the trailer) holds a C1, C2, C3 triple of 0
 * or 1 values. A triple is set either directly or from Access permissions through fixed lookup
 * tables. GenerateAccessBitsAsString packs the twelve bits and their inverses into three hex
 * strings, and GenerateAccessBitsAsByte converts those strings to bytes; both need all four
 * triples set first. ReverseAccessBitsConditions works the other way and overwrites all four
 * triples from bytes read off a card.
 */
using System;
using CardReaderLib.ReaderExceptions;
using CardReaderLib.Cards.Memory;
using CardReaderLib.APDU;

namespace CardReaderLib.Cards
{
    public class AccessBitsConfiguration
    {

        /// <summary>
        /// The lookups compare enum members only and never use these numeric values.
        /// </summary>
        public enum Access
        {
            Never = 0,
            KeyA = 1,
            KeyB = 2,
            KeyAorKeyB = 3
        };

        /// <summary>
        /// Each of these four fields holds a C1, C2, C3 triple at indexes 0, 1 and 2; null means
        /// the triple has not been set yet.
        /// </summary>
        private byte[] sectorTrailer = null;
        private byte[] dataBlock2 = null;
        private byte[] dataBlock1 = null;
        private byte[] dataBlock0 = null;
        /// <summary>
        /// Holds the last result of GenerateAccessBitsAsByte.
        /// </summary>
        private byte[] accessBits = null;


        public AccessBitsConfiguration()
        {

        }

        /// <summary>
        /// If any triple is unset, the string step returns null and indexing it throws. The catch
        /// then logs the error and returns null instead of throwing.
        /// </summary>
        public byte[] GenerateAccessBitsAsByte()
        {
            try
            {
                


                String[] accessBitsAsString = this.GenerateAccessBitsAsString();


                byte pos0 = HexConverter.ConvertHexToByte(accessBitsAsString[0]);
                byte pos1 = HexConverter.ConvertHexToByte(accessBitsAsString[1]);
                byte pos2 = HexConverter.ConvertHexToByte(accessBitsAsString[2]);

                accessBits = new byte[3];

                accessBits[0] = pos0;
                accessBits[1] = pos1;
                accessBits[2] = pos2;

                
                return accessBits;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in Method: GenerateAccessBitsAsByte. " + e);
                return null;
            }
        }


        public String[] GenerateAccessBitsAsString()
        {
            // All four triples must be set; if any is missing, null is returned rather than an
            // exception.
            if (sectorTrailer == null || dataBlock2 == null || dataBlock1 == null || dataBlock0 == null)
            {
                return null;
            }
            else
            {

                // Each array gathers one bit position across the four blocks, in the order block
                // 0, 1, 2, trailer. Its inverse flips each value, so one nibble per bit position
                // can be built with block 0 as the lowest bit.
                byte[] byteInversTrailer = { dataBlock0[0],  dataBlock1[0], dataBlock2[0], sectorTrailer[0]};
                byte[] arrInversTrailer = this.InvertArray(byteInversTrailer);

                byte[] secoundInverse = { dataBlock0[1],  dataBlock1[1], dataBlock2[1], sectorTrailer[1], };
                byte[] arrSecInverse = this.InvertArray(secoundInverse);


                byte[] threeInverse = { dataBlock0[2], dataBlock1[2], dataBlock2[2], sectorTrailer[2]};
                byte[] arrThreeInvers = this.InvertArray(threeInverse);


                // The weights 1, 2, 4 and 8 turn the four values into a nibble; for example, C1
                // values 0, 1, 0, 1 give 0 + 2 + 0 + 8 = 10.
                int dataBlock0Finish = byteInversTrailer[0] + byteInversTrailer[1] * 2 + byteInversTrailer[2] * 4 + byteInversTrailer[3] * 8;
                int dataBlock0FinishInvers = arrInversTrailer[0] + arrInversTrailer[1] * 2 + arrInversTrailer[2] * 4 + arrInversTrailer[3] * 8;


                int dataBlock1Finish = secoundInverse[0] + secoundInverse[1] * 2 + secoundInverse[2] * 4 + secoundInverse[3] * 8;
                int dataBlock1FinishInvers = arrSecInverse[0] + arrSecInverse[1] * 2 + arrSecInverse[2] * 4 + arrSecInverse[3] * 8;


                int dataBlock2Finish = threeInverse[0] + threeInverse[1] * 2 + threeInverse[2] * 4 + threeInverse[3] * 8;
                int dataBlock2FinishInvers = arrThreeInvers[0] + arrThreeInvers[1] * 2 + arrThreeInvers[2] * 4 + arrThreeInvers[3] * 8;


                // Byte 0 is the inverted C2 nibble high and the inverted C1 nibble low. Byte 1 is
                // C1 high and inverted C3 low, and byte 2 is C3 high and C2 low. With all data
                // blocks at 000 and the trailer at 001, C1 and C2 are 0 (inverted F) and C3 is 8
                // (inverted 7), giving FF, 07, 80.
                int byte0 = dataBlock1FinishInvers * (int)Math.Pow(16, 1) + dataBlock0FinishInvers * (int)Math.Pow(16, 0);
                int byte1 = dataBlock0Finish * (int)Math.Pow(16, 1) + dataBlock2FinishInvers * (int)Math.Pow(16, 0);
                int byte2 = dataBlock2Finish * (int)Math.Pow(16, 1) + dataBlock1Finish * (int)Math.Pow(16, 0);

                String[] accessBitsSet = new string[3];
                // Each value is 0 to 255, and X2 pads it to two uppercase digits, so every entry
                // is exactly two characters long.
                accessBitsSet[0] = string.Format("{0:X2}", byte0);
                accessBitsSet[1] = string.Format("{0:X2}", byte1);
                accessBitsSet[2] = string.Format("{0:X2}", byte2);

                return accessBitsSet;
            }
        }

        /// <summary>
        /// Accepts only 0 or 1 for each bit. Any larger value returns false and leaves the previous
        /// triple in place.
        /// </summary>
        public bool SetSectorTrailerAccess( byte c1, byte c2, byte c3)
        {
            if(!(c1 <= 1 && c2 <= 1 && c3 <=1))
            {
                return false;
            }
            try
            {
                sectorTrailer = new byte[3];
                sectorTrailer[0] = c1;
                sectorTrailer[1] = c2;
                sectorTrailer[2] = c3;
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Maps a permission set for the trailer to a C1, C2, C3 triple by testing the listed
        /// combinations in order. Any combination that is not listed returns false and keeps the
        /// previous triple.
        /// </summary>
        public bool SetSectorTrailerAccess(Access eKeyAWrite, Access eAccessBitsRead, Access eAccessBitsWrite, Access eKeyBRead, Access eKeyBWrite)
        {

            if(eKeyAWrite == Access.KeyA && eAccessBitsRead == Access.KeyA && eAccessBitsWrite == Access.Never && eKeyBRead == Access.KeyA && eKeyBWrite == Access.KeyA)
            {
                // A new byte array is all zeros, which gives the triple 000.
                sectorTrailer = new byte[3];
            }
            else if(eKeyAWrite == Access.KeyA && eAccessBitsRead == Access.KeyA && eAccessBitsWrite == Access.KeyA && eKeyBRead == Access.KeyA && eKeyBWrite == Access.KeyA)
            {
                byte[] sectorTrailer1  = {0,0,1};
                sectorTrailer = sectorTrailer1;
            }
            else if (eKeyAWrite == Access.Never && eAccessBitsRead == Access.KeyA && eAccessBitsWrite == Access.Never && eKeyBRead == Access.KeyA && eKeyBWrite == Access.Never)
            {
                byte[] sectorTrailer1 = { 0, 1, 0 };
                sectorTrailer = sectorTrailer1;
            }
            else if (eKeyAWrite == Access.KeyB && eAccessBitsRead == Access.KeyAorKeyB && eAccessBitsWrite == Access.Never && eKeyBRead == Access.Never && eKeyBWrite == Access.KeyB)
            {
                byte[] sectorTrailer1 = { 1, 0, 0 };
                sectorTrailer = sectorTrailer1;
            }
            else if (eKeyAWrite == Access.Never && eAccessBitsRead == Access.KeyAorKeyB && eAccessBitsWrite == Access.KeyB && eKeyBRead == Access.Never && eKeyBWrite == Access.Never)
            {
                byte[] sectorTrailer1 = { 1, 0, 1 };
                sectorTrailer = sectorTrailer1;
            }
            else if (eKeyAWrite == Access.Never && eAccessBitsRead == Access.KeyAorKeyB && eAccessBitsWrite == Access.Never && eKeyBRead == Access.Never && eKeyBWrite == Access.Never)
            {
                byte[] sectorTrailer1 = { 1, 1, 0 };
                sectorTrailer = sectorTrailer1;
            }
            else if (eKeyAWrite == Access.Never && eAccessBitsRead == Access.KeyAorKeyB && eAccessBitsWrite == Access.Never && eKeyBRead == Access.Never && eKeyBWrite == Access.Never)
            {
                byte[] sectorTrailer1 = { 1, 1, 1 };
                sectorTrailer = sectorTrailer1;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same 0-or-1 rule as the trailer setter; rejected input keeps the old triple.
        /// </summary>
        public bool SetDataBlock2Access(byte c1, byte c2, byte c3)
        {
            if (!(c1 <= 1 && c2 <= 1 && c3 <= 1))
            {
                return false;
            }
            try
            {
                dataBlock2 = new byte[3];
                dataBlock2[0] = c1;
                dataBlock2[1] = c2;
                dataBlock2[2] = c3;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the byte overload, a combination the lookup does not list sets dataBlock2 to null
        /// before returning false. The generate methods then return null until the triple is set
        /// again.
        /// </summary>
        public bool SetDataBlock2Access(Access read, Access write, Access increment, Access decrementTransferRestor)
        {
            dataBlock2 = SetDataBlockAcces(read, write,increment,decrementTransferRestor);
            if (dataBlock2 == null)
            {
                return false;
            }
            return true;
        }

        public bool SetDataBlock1Access(byte c1, byte c2, byte c3)
        {
            if (!(c1 <= 1 && c2 <= 1 && c3 <= 1))
            {
                return false;
            }
            try
            {
                dataBlock1 = new byte[3];
                dataBlock1[0] = c1;
                dataBlock1[1] = c2;
                dataBlock1[2] = c3;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same behaviour as for block 2: a rejected combination leaves dataBlock1 null.
        /// </summary>
        public bool SetDataBlock1Access(Access read, Access write, Access increment, Access decrementTransferRestor)
        {
            dataBlock1 = SetDataBlockAcces(read, write, increment, decrementTransferRestor);
            if(dataBlock1 == null)
            {
                return false;
            }
            return true;
        }

        public bool SetDataBlock0Access(byte c1, byte c2, byte c3)
        {
            if (!(c1 <= 1 && c2 <= 1 && c3 <= 1))
            {
                return false;
            }
            try
            {
                dataBlock0 = new byte[3];
                dataBlock0[0] = c1;
                dataBlock0[1] = c2;
                dataBlock0[2] = c3;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same behaviour as for block 2: a rejected combination leaves dataBlock0 null.
        /// </summary>
        public bool SetDataBlock0Access(Access read, Access write, Access increment, Access decrementTransferRestor)
        {
            dataBlock0 = SetDataBlockAcces(read, write, increment, decrementTransferRestor);
            if (dataBlock0 == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts 3 or 4 bytes and reads only the high nibble of byte 1 (the C1 bits) and both
        /// nibbles of byte 2 (low nibble C2, high nibble C3); byte 0 and the inverted nibbles are
        /// not checked. All four triples are overwritten. The returned arrays are the same
        /// instances as the fields, in the order block 0, 1, 2, trailer.
        /// </summary>
        public byte[][] ReverseAccessBitsConditions(byte[] accessBits)
        {

            try
            {
                if (accessBits.Length > 4 || accessBits.Length < 3)
                {
                    throw new ReaderException("Length of Access Bits is not correct.");
                }

                String accessBit1 = HexConverter.ConvertByteToHex(accessBits[0]);
                String accessBit2 = HexConverter.ConvertByteToHex(accessBits[1]);
                String accessBit3 = HexConverter.ConvertByteToHex(accessBits[2]);

                // The first hex digit is taken as the high nibble, so this relies on
                // ConvertByteToHex returning two digits. For bytes FF 07 80, byte 1's high digit 0
                // gives C1 bits 0000 and byte 2's low digit 0 gives C2 bits 0000. Byte 2's high
                // digit 8 gives 0001, so only the trailer's C3 is 1.
                byte accessBitAsByteToBits = HexConverter.ConvertHexToByte(accessBit2.Substring(0, 1));
                byte accessBitAsByteToBits2 = HexConverter.ConvertHexToByte(accessBit3.Substring(1, 1));
                byte accessBitAsByteToBits3 = HexConverter.ConvertHexToByte(accessBit3.Substring(0, 1));

                byte[] accessBitAsBitArray = GetByteAsBit(accessBitAsByteToBits);
                byte[] accessBitAsBitArray2 = GetByteAsBit(accessBitAsByteToBits2);
                byte[] accessBitAsBitArray3 = GetByteAsBit(accessBitAsByteToBits3);

                //Initialize Byte Arrays, max number of bytes = 3 bits one byte    
                dataBlock0 = new byte[3];
                dataBlock1 = new byte[3];
                dataBlock2 = new byte[3];
                sectorTrailer = new byte[3];

                // Bit i of each nibble belongs to block i, with index 3 for the trailer, which
                // matches the weights used when packing.
                dataBlock0[0] = accessBitAsBitArray[0];
                dataBlock0[1] = accessBitAsBitArray2[0];
                dataBlock0[2] = accessBitAsBitArray3[0];

                dataBlock1[0] = accessBitAsBitArray[1];
                dataBlock1[1] = accessBitAsBitArray2[1];
                dataBlock1[2] = accessBitAsBitArray3[1];

                dataBlock2[0] = accessBitAsBitArray[2];
                dataBlock2[1] = accessBitAsBitArray2[2];
                dataBlock2[2] = accessBitAsBitArray3[2];

                sectorTrailer[0] = accessBitAsBitArray[3];
                sectorTrailer[1] = accessBitAsBitArray2[3];
                sectorTrailer[2] = accessBitAsBitArray3[3];

                byte[][] reverseReadAccessBits = new byte[4][];
                reverseReadAccessBits[0] = dataBlock0;
                reverseReadAccessBits[1] = dataBlock1;
                reverseReadAccessBits[2] = dataBlock2;
                reverseReadAccessBits[3] = sectorTrailer;

                return reverseReadAccessBits;

            }
            catch
            {
                // Any failure, including the length check above or a null argument, surfaces as
                // this one generic exception.
                throw new ReaderException("Error in GetAccessBitsconditions.");
            }
        }

        /// <summary>
        /// Returns a new triple for one of seven fixed permission sets for a data block, or null
        /// for any other combination.
        /// </summary>
        private byte[] SetDataBlockAcces(Access read, Access write, Access increment, Access decrementTransferRestor)
        {

            if(read == Access.KeyAorKeyB && write == Access.KeyAorKeyB && increment == Access.KeyAorKeyB && decrementTransferRestor == Access.KeyAorKeyB)
            {
                byte[] block  = new byte[3];
                return block;
            }
            else if (read == Access.KeyAorKeyB && write == Access.Never && increment == Access.Never && decrementTransferRestor == Access.KeyAorKeyB)
            {
                byte[] block = { 0, 0, 1 };
                return block;
            }
            else if (read == Access.KeyAorKeyB && write == Access.Never && increment == Access.Never && decrementTransferRestor == Access.Never)
            {
                byte[] block = { 0, 1, 0 };
                return block;
            }
            else if(read == Access.KeyAorKeyB && write == Access.KeyB && increment == Access.Never && decrementTransferRestor == Access.Never)
            {
                byte[] block = { 1, 0, 0 };
                return block;
            }
            else if(read == Access.KeyB && write == Access.Never && increment == Access.Never && decrementTransferRestor == Access.Never)
            {
                byte[] block = { 1, 0, 1 };
                return block;
            }
            else if (read == Access.KeyAorKeyB && write == Access.KeyB && increment == Access.KeyB && decrementTransferRestor == Access.KeyAorKeyB)
            {
                byte[] block = { 1, 1, 0 };
                return block;
            }
            else if (read == Access.Never && write == Access.Never && increment == Access.Never && decrementTransferRestor == Access.Never)
            {
                byte[] block = { 1, 1, 1 };
                return block;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Needs at least four elements and looks only at the first four: 0 becomes 1 and any other
        /// value becomes 0. A shorter array is caught and logged, and the method returns null.
        /// </summary>
        private byte[] InvertArray(byte[] array)
        {
            try
            {
                byte[] inverted = new byte[array.Length];
                inverted[0] = array[0] == 0 ? (byte)1 : (byte)0;
                inverted[1] = array[1] == 0 ? (byte)1 : (byte)0;
                inverted[2] = array[2] == 0 ? (byte)1 : (byte)0;
                inverted[3] = array[3] == 0 ? (byte)1 : (byte)0;

                return inverted;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in Method: invertArray. " + e);
                return null;
            }
        }

        /// <summary>
        /// Splits the low four bits of a value into an array, lowest bit first: 8 gives 0, 0, 0, 1
        /// and 6 gives 0, 1, 1, 0. Higher bits are dropped, and 0 returns the zeroed array at once.
        /// </summary>
        private byte[] GetByteAsBit(byte bByte)
        {
            byte[] bBit = new byte[4];

            if(bByte == 0)
            {
                return bBit;
            }
            for (int i = 0; i < bBit.Length; i++)
            {
                bBit[i] = 0;
                int remainder = bByte % 2;
                if (remainder > 0)
                {
                    bBit[i] = 1;
                }

                bByte = (byte)(bByte / (byte)2);
            }

            return bBit;
        }

    }
}
