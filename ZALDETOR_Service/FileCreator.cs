/*
 * Builds a file path from a pattern with time tokens such as %Y or %H, creates any missing folder,
 * and writes a fixed short text into the file, overwriting any file already there. Callers set
 * FilePath and CreateFile, then call SetNewFile. GetFormattedPath stores its result in a field
 * that CreateFileOnSystem reads, so the two must run in that order.
 */
using ZALDETOR_Service.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ZALDETOR_Service
{
    public class FileCreator
    {
        private bool createFile = false;
        private string filePath = "";
        private string folderDir = "";
        private string formattedPath = "";

        private string content = "Karte;;122";

        private Dictionary<string, string> formatter = new Dictionary<string, string>();
        private EventLogger _eventLogger = new EventLogger();

        public FileCreator() {
            InitFormats();
        }


        private void InitFormats() {
            // Tokens are matched case-sensitively, so %m is the month and %M is the minute; each
            // maps to a .NET date format string.
            formatter.Add("%Y", "yyyy");
            formatter.Add("%m", "MM");
            formatter.Add("%d", "dd");
            formatter.Add("%H", "HH");
            formatter.Add("%M", "mm");
            formatter.Add("%S", "ss");
        }

        public bool CreateFile
        {
            get => createFile;
            set => createFile = value;
        }

        public string FilePath
        {
            get => filePath;
            set => filePath = value;
        }

        public bool SetNewFile() {
            if(CreateFile) {
                // The returned path is not used; CreateFileOnSystem reads the formattedPath field
                // that this call sets.
                GetFormattedPath();
                return CreateFileOnSystem();
            } else {
                return false;
            }
        }

        private bool CreateFileOnSystem() {
            try {
                folderDir = "";
                // The last backslash-separated part is the file name; everything before it becomes
                // the folder to create. With no backslash there is no folder to create.
                String[] parts = formattedPath.Split('\\');

                for(int i = 0; i < parts.Length - 1; i++) {
                    // Example: C:\out\x.txt splits into C:, out and x.txt, which gives the folder
                    // C:\out\ .
                    folderDir += parts[i] + @"\";
                }

                if(folderDir != "" && !Directory.Exists(folderDir)) {
                    Directory.CreateDirectory(folderDir);
                }

                using(FileStream fs = File.Create(formattedPath)) {
                    // Write to the file         
                    byte[] info = new UTF8Encoding(true).GetBytes(this.content);
                    fs.Write(info, 0, info.Length);
                }
                return true;
            }
            catch(Exception e) {
                _eventLogger.Log("CreateFileOnSystem: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        private string GetFormattedPath() {
            try {
                DateTime now = DateTime.Now;
                formattedPath = filePath;

                foreach(KeyValuePair<string, string> pair in this.formatter) {
                    // Example: with FilePath log_%H%M.txt at 09:05 local time, this gives
                    // log_0905.txt.
                    formattedPath = formattedPath.Replace(pair.Key, now.ToString(pair.Value));
                }

                if(formattedPath.Contains('%')) {

                    // Any token still left after the known ones, together with the character after
                    // the %, is replaced by an underscore everywhere it occurs: a%xb becomes a_b.
                    for(int i = 0; i < formattedPath.Length; i++) {
                        if(formattedPath[i] == '%') {
                            // A trailing single "%" is replaced on its own.
                            String setting = formattedPath.Substring(i, Math.Min(2, formattedPath.Length - i));
                            formattedPath = formattedPath.Replace(setting, "_");
                        }
                    }
                }
                return formattedPath;
            }
            catch(Exception) {
                // On failure the method returns null, but the field keeps whatever value it held
                // when the exception occurred, and CreateFileOnSystem then uses that value.
                return null;
            }
        }
    }
}
