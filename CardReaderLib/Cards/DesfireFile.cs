/*
 * Plain holder for one file's properties, all kept as the strings they were given.
 */
using System;

namespace CardReaderLib.Cards
{
    public class DesfireFile
    {
        /// <summary>
        /// Sets only the id and an empty IsoFileId; the other properties stay null.
        /// </summary>
        public DesfireFile(String id)
        {
            ID = id;
            IsoFileId = "";
        }

        public DesfireFile(String id, String filetype, String communicationmode, String accessbits, String filesize)
        {
            ID = id;
            IsoFileId = "";
            FileType = filetype;
            AccessBits = accessbits;
            FileSize = filesize;
            CommunicationMode = communicationmode;
        }

        public String ID { get; set; }

        public String IsoFileId { get; set; }

        public String FileType { get; set; }

        public String CommunicationMode { get; set; }

        public String AccessBits { get; set; }

        public String FileSize { get; set; }
    }
}
