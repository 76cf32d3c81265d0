/*
 * Computes a 16-bit CRC-CCITT, polynomial 0x1021, over a hex string read two digits per byte,
 * starting from 0xFFFF.
 */
using System;

namespace ZALDETOR.Utilities
{
    public class Crc16Ccitt
    {
        /// <summary>
        /// Used as the 16-bit mask after each step; the start value is set separately below.
        /// </summary>
        ushort initialValue = 0xffff;

        public ulong ComputeChecksum(string hexstring)
        {
            ulong crc = 0xffff;

            // An odd-length string gets a leading zero, so "ABC" is read as the bytes 0x0A and
            // 0xBC.
            if (hexstring.Length % 2 == 1)
            {
                hexstring = "0" + hexstring;
            }

            for (var i = 0; i < hexstring.Length; i += 2)
            {
                string hex = hexstring[i].ToString() + hexstring[i + 1].ToString();

                ulong val = ((crc >> 8) ^ (Convert.ToUInt32(hex, 16) & 0xff));

                val ^= (val >> 4);
                crc = ((crc << 8) ^ (val << 12) ^ (val << 5) ^ (val)) & initialValue;
            }

            return crc;
        }
    }
}
