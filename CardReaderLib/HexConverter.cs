/*
 * Static helpers convert between hex text and numbers. The parsers strip an optional lowercase
 * "0x" prefix and add up each digit times its power of 16, one character at a time. The formatters
 * produce uppercase, zero-padded text.
 */
using System;

namespace CardReaderLib
{
    public static class HexConverter
    {
        #region Publik Methods

        /// <summary>
        /// Any failure is rethrown as FormatException with one fixed message, including a bad
        /// digit, null input, or a digit weight too large for Convert.ToByte. For "0x1F" the sum is
        /// 1×16 + 15 = 31.
        /// </summary>
        public static byte ConvertHexToByte(string input)
        {
            try
            {
                if (input.StartsWith("0x"))
                {
                    input = input.Substring(2);
                }
                byte outByte = 0;
                for (int i = 0; i < input.Length; i++)
                {
                    int currentHex = HexToInt(input[i]);    // convert hex char to int.
                    outByte += Convert.ToByte(currentHex * Math.Pow(16, input.Length - (i + 1)));
                }
                return outByte;
            }
            catch (Exception)
            {
                throw new FormatException("Not acceptable input. Can not convert hex string to byte.");
            }
        }

        /// <summary>
        /// Two uppercase digits, so 10 becomes "0A".
        /// </summary>
        public static string ConvertByteToHex(byte b)
        {
            return string.Format("{0:X2}", b);
        }

        /// <summary>
        /// The X4, X6 and X8 forms pad to at least that many uppercase digits and never truncate;
        /// negative ints print in two's-complement form, so -1 gives "FFFFFFFF".
        /// </summary>
        public static string ConvertIntToHex4(int b)
        {
            return string.Format("{0:X4}", b);
        }

        public static string ConvertIntToHex6(int b)
        {
            return string.Format("{0:X6}", b);
        }

        public static string ConvertIntToHex8(int b)
        {
            return string.Format("{0:X8}", b);
        }

        /// <summary>
        /// Accepts 0–9 and both letter cases; any other character, including a space, throws
        /// FormatException naming it.
        /// </summary>
        public static byte HexToInt(char c)
        {
            switch (c)
            {
                case '0':
                    return 0;
                case '1':
                    return 1;
                case '2':
                    return 2;
                case '3':
                    return 3;
                case '4':
                    return 4;
                case '5':
                    return 5;
                case '6':
                    return 6;
                case '7':
                    return 7;
                case '8':
                    return 8;
                case '9':
                    return 9;
                case 'A':
                case 'a':
                    return 10;
                case 'B':
                case 'b':
                    return 11;
                case 'C':
                case 'c':
                    return 12;
                case 'D':
                case 'd':
                    return 13;
                case 'E':
                case 'e':
                    return 14;
                case 'F':
                case 'f':
                    return 15;
                default:
                    throw new FormatException("Unrecognized hex char " + c);
            }
        }

        /// <summary>
        /// Unlike the byte form, spaces anywhere are removed first, so "0A 0B" parses as 0x0A0B =
        /// 2571. A leading digit whose weight exceeds int range, such as in "80000000", surfaces as
        /// FormatException too.
        /// </summary>
        public static int HexToInt(string s)
        {
            s = s.Replace(" ", "");
            try
            {
                if (s.StartsWith("0x"))
                {
                    s = s.Substring(2);
                }
                int outByte = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    int currentHex = HexToInt(s[i]);    // convert hex char to int.
                    outByte += Convert.ToInt32(currentHex * Math.Pow(16, s.Length - (i + 1)));
                }
                return outByte;
            }
            catch (Exception)
            {
                throw new FormatException("Not acceptable input. Can not convert hex string to byte.");
            }
        }
        #endregion
    }
}
