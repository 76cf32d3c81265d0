/*
 * Computes two 16-bit CRCs over polynomial 0x1021 using lookup tables that the static constructor
 * builds once. ComputeChecksum shifts right over a table of the reflected polynomial, starts at 0
 * and returns the register as a number. ComputeChecksumBytes and compute reflect each input byte,
 * shift left over crcTable from 0xC6C6, reflect the result and return it as two bytes. The Reflect
 * helpers supply the bit reversals.
 */
using System;
using System.Text;

namespace CardReaderLib.Cards
{
    public static class CRC16
    {

        #region Fields

        private const ushort polynomial = 0x1021;
        private static readonly ushort[] table = new ushort[256];
        private static int[] crcTable;
        private static int castMask;
        private static int msbMask;
        #endregion
        /// <summary>
        /// castMask and msbMask must be set before calcCrcTable runs, because it reads both; in the
        /// other order each entry would mask to 0.
        /// </summary>
        static CRC16()
        {
            castMask = 0xffff;
            msbMask = 0x8000;
            calcCrcTable(); 
            // Table of the reflected polynomial for ComputeChecksum, which shifts right.
            ushort reflected = (ushort)ReflectGeneric(polynomial, 16);
            for (int i = 0; i < table.Length; i++)
            {
                ushort value = (ushort)i;
                for (int j = 0; j < 8; j++)
                {
                    // Shifts right and XORs in the reflected polynomial when the low bit falls
                    // out; entry 1 ends as 0x1189.
                    value = (value & 1) != 0 ? (ushort)((value >> 1) ^ reflected) : (ushort)(value >> 1);
                }
                table[i] = value;
            }
        }
        /// <summary>
        /// Each byte indexes the table with the low byte of crc XOR data. There is no final XOR, so
        /// empty input returns 0.
        /// </summary>
        public static ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        public static byte[] ComputeChecksumBytes(byte[] bytes)
        {
            return compute(bytes);
        }

        public static byte[] compute(byte[] bytes)
        {
            int crc = 0xC6C6;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte b1;
                b1 = (byte)(bytes[i] & 0xFF);
                b1 = Reflect8(b1);
                // Working on reflected bytes in a left-shifting register matches a right-shifting
                // register started at 0x6363, the reflection of 0xC6C6.
                crc = (crc ^ (int)b1 << 8) & castMask;

                int pos = (crc >> 8) & 0xFF;
                crc = (crc << 8) & 0xFFFF;
                crc = (crc ^ crcTable[pos]) & castMask;
            }
            // Empty input skips the loop, so 0xC6C6 reflects to 0x6363.
            crc = ReflectGeneric(crc, 16);
            int val = (crc ^ 0x00);
            int mask = val & castMask;
            // GetBytes uses the machine's byte order, low byte first on little-endian hosts.
            return BitConverter.GetBytes((ushort)mask);
        }

        /// <summary>
        /// Reverses the low width bits and drops the rest, e.g. 0x1021 with width 16 gives 0x8408.
        /// </summary>
        private static int ReflectGeneric(int val, int width)
        {
            int result = 0;
            int i;

            for (i = 0; i < width; i++)
            {
                if ((val & (1 << i)) != 0)
                {
                    result |= 1 << (width - 1 - i);
                }
            }

            return result;
        }

        private static byte Reflect8(byte val)
        {
            byte result = 0;
            int i;

            for (i = 0; i < 8; i++)
            {
                if ((val & (1 << i)) != 0)
                {
                    result |= (byte)((1 << (7 - i)) & 0xFF);
                }
            }

            return result;
        }

        private static byte Reflect16(byte val)
        {
            byte result = 0;
            int i;

            for (i = 0; i < 16; i++)
            {
                if ((val & (1 << i)) != 0)
                {
                    result |= (byte)((1 << (15 - i)) & 0xFFFF);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the left-shifting table, whose entry 1 is 0x1021. Bits shifted past bit 15 are
        /// ignored by the msbMask test and cut off by the final mask.
        /// </summary>
        private static void calcCrcTable()
        {
            crcTable = new int[256];
            for (int i = 0; i < 256; i++)
            {
                int crc = (i << 8) & castMask;
                for (int j = 0; j < 8; ++j)
                {
                    if ((crc & msbMask) != 0)
                    {
                        crc = crc << 1;
                        crc = crc ^ polynomial;
                    }
                    else
                    {
                        crc = crc << 1;
                    }
                }
                crcTable[i] = crc & castMask;

            }
        }

    }
}
