/*
 * Holds one application's identifiers as strings and decodes its name from hex.
 */
using System;

namespace CardReaderLib.Cards
{
    public class DesfireApplication
    {
        public DesfireApplication(String id, String fid, String names)
        {
            DesfireId = id;
            FID = fid;
            AID = names;
            string _dfName = "";

            // Reads names as two hex digits every three characters, one character per byte, so "41
            // 42 43" becomes "ABC". A trailing single digit is skipped, and an empty string gives
            // an empty DFName.
            for (int i = 0; i < names.Length - 1; i += 3)
            {
                String output = "" + names[i] + names[i + 1];//ein komplettes byte
                _dfName += Convert.ToChar(HexConverter.ConvertHexToByte(output));
            }

            DFName = _dfName;
        }

        public String DesfireId { get; set; }

        public String FID { get; set; }

        public String AID { get; set; }

        public String DFName { get; set; }

    }
}
