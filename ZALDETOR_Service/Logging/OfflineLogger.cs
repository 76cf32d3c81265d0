/*
 * Keeps offline check-in records in one XML file per month and tests the last parsed record
 * against check-in rules. The constructor takes the folder from the registry value CSPath, loads
 * the current month's list and builds a 72-entry character table. GetNewOfflineAuthorization
 * parses a field string into LastAuthorization, which CheckPackagesFromUser and the Is methods
 * test. GetNewID and GetCurrentID give it an ID from the loaded list, and RefreshOfflineCheckins
 * writes the list back. EncryptOfflineData and DecryptOfflineData pack text into a length-prefixed
 * byte record and back through that table. File reads and writes hold the named mutex
 * offlineCheckInData.
 */
using PelbeLia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZALDETOR_Service.Logging
{
    public class OfflineLogger
    {
        /// <summary>
        /// Maps each allowed character to an index from 1 to 72 in rising code order. Both
        /// encryption directions use its Count as the base of their arithmetic, so changing the set
        /// changes the record format.
        /// </summary>
        private Dictionary<char, int> charSet;
        /// <summary>
        /// Starts empty and stays empty if the month's file cannot be read. GetNewID and
        /// GetCurrentID work on it, and RefreshOfflineCheckins writes all of it.
        /// </summary>
        private List<OfflineAuthorization> authorizations = new List<OfflineAuthorization>();
        private OfflineAuthorization lastAuthorization = new OfflineAuthorization();
        private string filepath = "";
        private ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();

        /// <summary>
        /// Folder of the monthly files, ending in a backslash so that file names are appended to it
        /// directly.
        /// </summary>
        private string path = "";

        public OfflineLogger()
        {
            RegistrySetter reg = new RegistrySetter();
            filepath = reg.GetStringValueFromRegistry("CSPath");

            serializer.SerializeObject(lastAuthorization);
            path = Path.Combine(filepath + @"\OfflineData\");
            ReadAuthorizations();
            InitEncryption();
        }

        private void InitEncryption()
        {
            charSet = new Dictionary<char, int>();
            int index = 1;

            for (var i = 0; i < 255; i++)
            {
                // An index is given only to codes 44 to 59 except 47, 65 to 90, 97 to 122, and 32,
                // 228, 246, 252 and 254. That is 15 + 26 + 26 + 5 = 72 entries, numbered 1 to 72
                // with 32 first. Since 254 is in the set, the field separator used by
                // GetNewOfflineAuthorization survives encryption.
                if ((i < 44 || i > 59 || i == 47)
                    && (i < 65 || i > 90)
                    && (i < 97 || i > 122)
                    && (i != 32 && i != 228 && i != 246 && i != 252 && i != 254))
                {
                    continue;
                }
                var key = Convert.ToChar(i);
                this.charSet.Add(key, index);
                index++;
            }
        }

        private void ReadAuthorizations()
        {
            try
            {
                // A named mutex is seen by every process opening the same name, so this read is
                // serialized with RefreshOfflineCheckins. Any exception, including a missing file,
                // is swallowed by the outer catch and leaves the list as it was.
                using (var mtx = new Mutex(false, "offlineCheckInData"))
                {
                    mtx.WaitOne();

                    // Released also when the month's file does not exist yet.
                    try
                    {
                        // The file name is taken from DateTime.Now at each access, as MM.yyyy.xml.
                        var xml = File.ReadAllText(path + DateTime.Now.ToString("MM.yyyy") + ".xml");
                        this.authorizations = serializer.DeserializeAuthorizes(xml);
                    }
                    finally
                    {
                        mtx.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public List<OfflineAuthorization> Authorizations
        {
            get
            {
                return authorizations;
            }
            set
            {
                authorizations = value;
            }
        }

        public OfflineAuthorization LastAuthorization
        {
            get
            {
                return this.lastAuthorization;
            }
            set
            {
                this.lastAuthorization = value;
            }
        }

        /// <summary>
        /// Splits data on character 254 and expects at least seven fields: last name, first name,
        /// ';'-separated packages, expiry as month.year with a two-digit year, checked-in studio,
        /// last check-in and last check-out. LastAuthorization is replaced before parsing. If a
        /// field is missing or malformed, the method therefore returns null and leaves
        /// LastAuthorization as a partly filled new record.
        /// </summary>
        public OfflineAuthorization GetNewOfflineAuthorization(string data, Authorize auth)
        {
            try
            {
                string[] userdata = data.Split(Convert.ToChar(254));
                lastAuthorization = new OfflineAuthorization();
                User user = new User();
                user.Lastname = userdata[0];
                user.Firstname = userdata[1];
                lastAuthorization.Authorize = auth;
                lastAuthorization.Authorize.User = user;
                lastAuthorization.Authorize.User.Company = new Company {name = "" };
                lastAuthorization.Packages = userdata[2].Split(';');
                string[] date = userdata[3].Split('.');
                // The expiry is the first day of the given month, with 2000 added to the year.
                // CheckPackagesFromUser thus counts the card as expired from the start of that
                // month.
                lastAuthorization.ExpireDate = new DateTime(Convert.ToInt32(date[1]) + 2000, Convert.ToInt32(date[0]), 1);
                lastAuthorization.CheckedInStudio = userdata[4];
                DateTime lastCheckIn = Convert.ToDateTime(userdata[5]);
                DateTime lastCheckOut = Convert.ToDateTime(userdata[6]);
                lastAuthorization.LastCheckIn = lastCheckIn;
                lastAuthorization.LastCheckOut = lastCheckOut;
                // The record itself is always marked explicit and denied. The check methods below
                // only return booleans and do not change it.
                lastAuthorization.Authorize.Mode = "explicit";
                lastAuthorization.Authorize.Message = "Dies ist ein offline gewerteter Check-In.";
                lastAuthorization.Authorize.State = "denied";
                return lastAuthorization;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the first of the user's packages found in studioPackages decides: true if now is
        /// before ExpireDate, otherwise false, and later matches are not looked at. No match, or
        /// any exception such as a null Packages array, gives false.
        /// </summary>
        public bool CheckPackagesFromUser(string[] studioPackages)
        {
            try
            {
                for (int i = 0; i < LastAuthorization.Packages.Length; i++)
                {
                    if (studioPackages.Contains(LastAuthorization.Packages[i]))
                    {
                        if (DateTime.Now < LastAuthorization.ExpireDate)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsCheckInAllowed()
        {
            try
            {
                DateTime tenHoursAgo = DateTime.Now.AddHours(-10);

                if (LastAuthorization.LastCheckIn < tenHoursAgo)
                {
                    return true;
                }

                // True also for any check-out earlier than the check-in, since the span is then
                // negative. For example, check-in 9:00 and check-out 8:00 give -60 minutes.
                if ((LastAuthorization.LastCheckOut - LastAuthorization.LastCheckIn).TotalMinutes < 5)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only when all three hold: the studio equals CheckedInStudio, the last
        /// check-in is not before the last check-out, and that check-in lies within the last four
        /// hours. There is no catch here, so exceptions reach the caller.
        /// </summary>
        public bool IsCheckIn(string studioid)
        {
            if (studioid != LastAuthorization.CheckedInStudio)
            {
                return true;
            }

            if (LastAuthorization.LastCheckIn < LastAuthorization.LastCheckOut)
            {
                return true;
            }

            if (LastAuthorization.LastCheckIn < DateTime.Now.AddHours(-4))
            {
                return true;
            }

            return false;
        }

        public bool IsCheckinValid()
        {
            // False during the five minutes after the last check-in and true afterwards; a
            // check-in at 10:00 is valid again just after 10:05.
            if (LastAuthorization.LastCheckIn.AddMinutes(5) > DateTime.Now)
            {
                return false;
            }
            return true;
        }

        public void RefreshOfflineCheckins()
        {
            // Creates the folder if needed, then overwrites the current month's file with the
            // whole list under the same named mutex as ReadAuthorizations.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            using (var mtx = new Mutex(false, "offlineCheckInData"))
            {
                mtx.WaitOne();

                string completefilename = @path + DateTime.Now.ToString("MM.yyyy") + ".xml";
                string data = serializer.SerializeObject(authorizations);

                File.WriteAllText(completefilename, data);

                mtx.ReleaseMutex();
            }
        }


        /// <summary>
        /// Gives LastAuthorization the ID of the list's last entry plus one, or 1 for an empty
        /// list; IDs 1, 2, 5 give 6. It does not add LastAuthorization to the list.
        /// </summary>
        public void GetNewID()
        {
            try
            {
                if (authorizations.Count > 0)
                {
                    lastAuthorization.ID = authorizations[authorizations.Count - 1].ID + 1;
                }
                else
                {
                    lastAuthorization.ID = 1;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds entries with the same card ID, last name and first name whose last check-in has
        /// the same hour, minute and second, without comparing dates. Each such entry is replaced
        /// by LastAuthorization carrying that entry's ID. An exception, such as a null User, ends
        /// the loop silently and keeps earlier replacements.
        /// </summary>
        public void GetCurrentID()
        {
            try
            {
                for (int i = 0; i < authorizations.Count; i++)
                {
                    if (authorizations[i].Authorize.CardId == lastAuthorization.Authorize.CardId
                    && authorizations[i].Authorize.User.Lastname == lastAuthorization.Authorize.User.Lastname
                    && authorizations[i].Authorize.User.Firstname == lastAuthorization.Authorize.User.Firstname)
                    {
                        if (authorizations[i].LastCheckIn.Hour == lastAuthorization.LastCheckIn.Hour)
                        {
                            if (authorizations[i].LastCheckIn.Minute == lastAuthorization.LastCheckIn.Minute)
                            {
                                if (authorizations[i].LastCheckIn.Second == lastAuthorization.LastCheckIn.Second)
                                {
                                    lastAuthorization.ID = authorizations[i].ID;
                                    authorizations[i] = lastAuthorization;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns each character into its table index and drops unknown characters. It packs index
        /// pairs into single numbers, writes each number as 13 bits, cuts the bit string into bytes
        /// and then prepends the two-byte length. Any exception gives null.
        /// </summary>
        public byte[] EncryptOfflineData(string data)
        {
            try
            {
                List<int> values = new List<int>();

                // convert data to int-array
                char[] charArray = data.ToCharArray();
                for (int i = 0; i < charArray.Length; i++)
                {
                    // Characters outside the set are left out.
                    if (!charSet.ContainsKey(charArray[i])) continue;
                    var value = charSet[charArray[i]];
                    values.Add(value);
                }

                List<int> encryptedValues = new List<int>();

                // encrypt data
                for (int i = 0; i < values.Count; i++)
                {
                    int index = i;

                    if (index != values.Count - 1)
                    {
                        // A pair a, b becomes a * 72 + b; indices 3 and 5 give 221. The largest,
                        // 72 * 72 + 72 = 5256, still fits in 13 bits (at most 8191). An odd last
                        // index stays alone.
                        int value = values[index] * charSet.Count + values[index + 1];
                        encryptedValues.Add(value);
                        i = i + 1;
                    }
                    else
                    {
                        encryptedValues.Add(values[i]);
                    }
                }

                // convert encrypted data to bit-string
                string byteString = "";
                for (int i = 0; i < encryptedValues.Count; i++)
                {
                    string value = Convert.ToString(encryptedValues[i], 2);
                    // No value exceeds 13 bits and PadLeft never shortens, so each number takes
                    // exactly 13 bits.
                    if (value.Length < 13)
                    {
                        value = value.PadLeft(13, '0');
                    }
                    byteString += value;
                }

                // convert bit-string to byte-array
                var bytes = new List<byte>();
                while (byteString.Length > 0)
                {
                    string buffer = byteString;
                    if (buffer.Length >= 8)
                    {
                        buffer = buffer.Substring(0, 8);
                        byteString = byteString.Remove(0, 8);
                    }
                    else
                    {
                        // A final group under 8 bits is padded with zeros on its left, so its bits
                        // become the byte's low bits. 221 as 13 bits is 0000011011101, which gives
                        // byte 6 and the tail 11101 stored as 29; with the length the record is 0,
                        // 4, 6, 29.
                        buffer = buffer.PadLeft(8, '0');
                        byteString = "";
                    }
                    var value = Convert.ToByte(buffer, 2);
                    bytes.Add(value);
                }

                // The record starts with its length in two bytes, high byte first and the two
                // included, as ReadBytesFromCardWithOverflow reads it.
                int length = bytes.Count + 2;
                bytes.InsertRange(0, new[] { (byte)(length / 256), (byte)(length % 256) });

                var encryptedData = new byte[bytes.Count];
                for (int i = 0; i < bytes.Count; i++)
                {
                    encryptedData[i] = bytes[i];
                }

                return encryptedData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses EncryptOfflineData. It reads the length from the first two bytes, rebuilds the
        /// bit string, reads 13-bit numbers, splits each back into indices and maps these to
        /// characters. Any exception, such as a record under two bytes, gives an empty string.
        /// </summary>
        public string DecryptOfflineData(byte[] data)
        {
            try
            {
                string byteString = "";

                // Only the record's data, without its length and the rest of the last block.
                data = data.Skip(2).Take(data[0] * 256 + data[1] - 2).ToArray();

                // convert data to bit-string
                for (int i = 0; i < data.Length; i++)
                {
                    string value = Convert.ToString(data[i], 2);

                    if (i != data.Length - 1)
                    {
                        value = value.PadLeft(8, '0');
                    }
                    else
                    {
                        // The last byte is padded only up to the next multiple of 13, restoring
                        // the short tail. For the record 6, 29, the first byte gives 8 bits, so 29
                        // is padded to 13 - 8 = 5 bits, 11101, and the total is 13.
                        int temp = 13 - byteString.Length % 13;
                        value = value.PadLeft(temp, '0');
                    }

                    byteString += value;
                }

                // convert bit-string to values
                List<int> values = new List<int>();
                while (byteString.Length > 0)
                {
                    string buffer = byteString;
                    if (buffer.Length >= 13)
                    {
                        buffer = buffer.Substring(0, 13);
                        byteString = byteString.Remove(0, 13);
                    }
                    else
                    {
                        // A tail shorter than 13 bits is still read as one number.
                        byteString = "";
                    }

                    int value = Convert.ToInt32(buffer, 2);
                    values.Add(value);
                }

                // split encrypted values to single values
                List<int> decryptedValues = new List<int>();
                for (int i = 0; i < values.Count; i++)
                {
                    // Indices start at 1, so a zero value carries none and is skipped.
                    if (values[i] != 0)
                    {
                        int simpleValue = values[i] % charSet.Count;
                        // A remainder of 0 means the second index was 72, the table's last.
                        if (simpleValue == 0)
                        {
                            simpleValue = 72;
                        }
                        // For 221: 221 % 72 = 5 and (221 - 5) / 72 = 3, giving 3 then 5. A lone
                        // index such as 5 gives a first part of 0 and is added alone.
                        int multipleValue = (values[i] - simpleValue) / charSet.Count;

                        if (multipleValue > 0)
                        {
                            decryptedValues.Add(multipleValue);
                        }
                        decryptedValues.Add(simpleValue);
                    }
                }

                // decrypt values
                string decryptedData = "";
                for (int i = 0; i < decryptedValues.Count; i++)
                {
                    // An index not in the table yields the default char '\0'.
                    char key = charSet.FirstOrDefault(x => x.Value == decryptedValues[i]).Key;
                    decryptedData += key.ToString();
                }

                return decryptedData;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
