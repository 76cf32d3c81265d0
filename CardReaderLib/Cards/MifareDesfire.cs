/*
 * Drives a smart card through a PC/SC reader with native commands wrapped as 90 INS 00 00 Lc data
 * 00, built in the SendBuff inherited from Card and passed to TransmitToCard, which exchanges
 * them, fills RecvBuff and RecvLen, records returnState and judges success from the trailing
 * status. Replies are turned into hex text and read at fixed byte positions, and multi-byte
 * numbers are sent and read least significant first. Multi-frame replies are gathered by sending
 * 90 AF while the last status byte is 0xAF. Authentication runs a DES challenge exchange that
 * leaves RndB_enc, sessionKey and authenticatedKey in fields, and TransmitEnciphered later needs
 * that recorded key to decipher payloads for ChangeKey, ChangeKeySettings and SetConfiguration.
 * Every command reuses the same buffers, so a reply must be read before the next command is built;
 * several methods select an application or authenticate inside their own body first.
 */
namespace CardReaderLib.Cards
{
    using CardReaderLib.ReaderExceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.IO;

    /// <summary>
    /// Builds on Card and uses its connectedToCard flag, card handle and the shared SendBuff,
    /// SendLen, RecvBuff and RecvLen, which every command here writes and then reads back.
    /// </summary>
    public class MifareDesfire : Card
    {
        /// <summary>
        /// Copied into base.cardType by InitializeBase at construction.
        /// </summary>
        private Card.CardTypes cardType = Card.CardTypes.MifareDesfire;
        /// <summary>
        /// Answer-to-reset bytes assigned to the inherited cardAtr at construction.
        /// </summary>
        private byte[] baATR = new byte[] { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };
        /// <summary>
        /// Text for the status byte of the last one- or two-byte reply, set by TransmitToCard
        /// through GetErrorMessage; longer replies and reader-level failures leave the previous
        /// text in place.
        /// </summary>
        private string returnState = "";
        /// <summary>
        /// Encrypted challenge from the card, stored by Authentication after the two status bytes
        /// are stripped; Authentication_DES reads it from this field rather than from a parameter,
        /// so Authentication must fill it first.
        /// </summary>
        private byte[] RndB_enc = null;
        /// <summary>
        /// Sixteen bytes built by GenerateSessionKey from both challenges; TransmitEnciphered uses
        /// all of them for 3DES or only the first eight for DES.
        /// </summary>
        private byte[] sessionKey = null;
        /// <summary>
        /// Key of the last successful Authentication, or null. Every attempt clears it first,
        /// TransmitEnciphered refuses to send while it is null, and its length and halves decide
        /// between DES and 3DES.
        /// </summary>
        private byte[] authenticatedKey = null;
        private byte[] initVector;

        /// <summary>
        /// Values are matched against the hardware byte that GetVersion parses as hex: a byte 0x12
        /// reads as 18 and maps to EV2. A byte with no matching member still casts without error
        /// and gives an unnamed value.
        /// </summary>
        public enum DesfireType
        {
            MF3ICD40 = 0,
            EV1 = 1,
            EV2 = 18
        }

        #region variables
        /// <summary>
        /// Status bytes: either a lone reply byte or the byte after 0x91 in a two-byte status.
        /// GetErrorMessage turns each into text, and ST_ADDITIONAL_FRAME marks that more frames
        /// follow or opens a continuation frame.
        /// </summary>
        public const int ST_SUCCESS = 0x00;
        public const int ST_NO_CHANGES = 0x0C;
        public const int ST_OUT_OF_MEMORY = 0x0E;
        public const int ST_ILLEGAL_COMMAND = 0x1C;
        public const int ST_INTEGRITY_ERROR = 0x1E;
        public const int ST_KEY_NOT_EXIST = 0x40;
        public const int ST_WRONG_COMMAND_LEN = 0x7E;
        public const int ST_PERMISSION_DENIED = 0x9D;
        public const int ST_INCORRECT_PARAM = 0x9E;
        public const int ST_APP_NOT_FOUND = 0xA0;
        public const int ST_APPL_INTEGRITY_ERROR = 0xA1;
        public const int ST_AUTHENTICATION_ERROR = 0xAE;
        public const int ST_ADDITIONAL_FRAME = 0xAF;
        public const int ST_BOUNDARY_ERROR = 0xBE;
        public const int ST_PICC_INTEGRITY_ERROR = 0xC1;
        public const int ST_COMMAND_ABORTED = 0xCA;
        public const int ST_PICC_DISABLED_ERROR = 0xCD;
        public const int ST_COUNT_ERROR = 0xCE;
        public const int ST_DUPLICATE_ERROR = 0xDE;
        public const int ST_EEPROM_ERROR = 0xEE;
        public const int ST_FILE_NOT_FOUND = 0xF0;
        public const int ST_FILE_INTEGRITY_ERROR = 0xF1;
        #endregion

        /// <summary>
        /// Filled by GetVersion as hex text read at fixed reply offsets; each stays null until a
        /// GetVersion call gets that far.
        /// </summary>
        public string HardwareVersion { get; set; }
        public string SoftwareVersion { get; set; }
        public string BatchNumber { get; set; }
        public string ProductionWeek { get; set; }
        public string ProductionYear { get; set; }
        public DesfireType TypeOfDesfire { get; set; }
        /// <summary>
        /// The internal setter lets other classes in the same assembly overwrite the text as well
        /// as TransmitToCard.
        /// </summary>
        public string ReturnState { get { return returnState; } internal set { returnState = value; } }

        /// <summary>
        /// Stays 0 until SetSize receives one of its three known codes.
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="readername"></param>
        public MifareDesfire(string readername) : base(readername)
        {
            InitializeBase();
        }

        /// <summary>
        /// Runs once from the constructor, after the base constructor has taken the reader name,
        /// and pushes this class's ATR and card type into the inherited fields.
        /// </summary>
        private void InitializeBase()
        {
            this.cardAtr = this.baATR;
            base.cardType = this.cardType;
        }

        /// <summary>
        /// Sets the memory size from the storage size code of the card.
        /// </summary>
        /// <param name="size"></param>
        public void SetSize(string size)
        {
            // Codes arrive as uppercase two-digit hex from BitConverter.ToString, so the exact
            // comparisons match that case. Any other code leaves Size unchanged. Example: a
            // storage byte 0x18 becomes the text 18 and sets Size to 4096.
            if (size == "16" /*0x16*/)
            {
                Size = 2048;
            }
            else if (size == "18" /*0x18*/)
            {
                Size = 4096;
            }
            else if (size == "1A" /*0x1A*/)
            {
                Size = 8192;
            }
        }

        /// <summary>
        /// get all Desfire info
        /// </summary>
        public void GetVersion()
        {
            // Three frames are read in a row: the version command and then two continuation
            // commands, each sent only if the exchange before it succeeded. Any exception, such as
            // a reply too short for the fixed offsets, is swallowed and keeps the properties set
            // so far.
            try
            {
                byte[] b = new byte[] { 0x90, 0x60, 0x00, 0x00, 0x00 };
                SendLen = 5;
                CopyToSendBuff(b);
                bool res = TransmitToCard();
                if (res)
                {
                    // Reply bytes 3 and 4 become a dotted pair of hex texts; for example 01 and 00
                    // give 01.00.
                    HardwareVersion = BitConverter.ToString(RecvBuff, 3, 1) + "." + BitConverter.ToString(RecvBuff, 4, 1);
                    // Byte 5 is handed to SetSize as uppercase hex.
                    SetSize(BitConverter.ToString(RecvBuff, 5, 1));
                    try
                    {
                        // The same byte 3 is parsed back as hexadecimal, so the text 12 yields 18
                        // and TypeOfDesfire becomes EV2.
                        int version = Convert.ToInt32(BitConverter.ToString(RecvBuff, 3, 1), 16);
                        TypeOfDesfire = (DesfireType)version;
                    }
                    catch
                    {
                    }

                    // The first reply ends in the 0xAF status, which TransmitToCard counts as
                    // success, so the next frame is fetched with the continuation command.
                    b = new byte[] { 0x90, 0xaf, 0x00, 0x00, 0x00 };
                    SendLen = 5;
                    CopyToSendBuff(b);
                    res = TransmitToCard();
                    if (res)
                    {
                        // The second frame gives the software version in the same form as the
                        // hardware version.
                        SoftwareVersion = BitConverter.ToString(RecvBuff, 3, 1) + "." + BitConverter.ToString(RecvBuff, 4, 1);

                        b = new byte[] { 0x90, 0xaf, 0x00, 0x00, 0x00 };
                        CopyToSendBuff(b);
                        SendLen = 5;
                        res = TransmitToCard();
                        if (res)
                        {
                            string state = BitConverter.ToString(RecvBuff.Take(RecvLen - 2).ToArray()).Replace("-", " ").ToLower();
                            string cardInfo = BitConverter.ToString(RecvBuff, 0, 7);
                            // The third frame is read by fixed offset: the five bytes from offset
                            // 7 form BatchNumber as dash-separated hex, byte 12 gives the week and
                            // byte 13 the year, each still as hex text.
                            BatchNumber = BitConverter.ToString(RecvBuff, 7, 5);
                            ProductionWeek = BitConverter.ToString(RecvBuff, 12, 1);
                            ProductionYear = BitConverter.ToString(RecvBuff, 13, 1);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the version of a key.
        /// </summary>
        /// <param name="keyNo"></param>
        /// <returns></returns>
        public string GetKeyVersion(byte keyNo)
        {
            // The key number is the single data byte. The reply is returned without its two status
            // bytes as lowercase hex with no separators, so a reply 05 91 00 gives 05.
            byte[] b = new byte[] { 0x90, 0x64, 0x00, 0x00, 0x01, keyNo, 0x00 };
            CopyToSendBuff(b);
            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff.Take(RecvLen - 2).ToArray()).Replace("-", string.Empty).ToLower();

            return state;
        }
        public bool ChangeKeySettings(byte keySettings)
        {
            byte[] b = new byte[] { keySettings };

            // The settings byte is followed by its CRC16 and five zero bytes and then sent through
            // TransmitEnciphered. A successful Authentication is therefore needed first; without
            // one the method returns false and nothing is sent.
            return TransmitEnciphered(0x54, new byte[0], AddToArray(AddToArray(b, CRC16.ComputeChecksumBytes(b)), new byte[5]));
        }
        public string GetKeySettings()
        {
            // Returns the reply data without the status bytes as lowercase hex with no separators,
            // in the same form as GetKeyVersion.
            byte[] b = new byte[] { 0x90, 0x45, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff.Take(RecvLen - 2).ToArray()).Replace("-", string.Empty).ToLower();

            return state;
        }
        public bool SetConfiguration(byte option, byte[] data)
        {
            // The CRC16 of the data is appended before padding, so the checksum is inside the
            // deciphered part.
            byte[] c = AddToArray(data, CRC16.ComputeChecksumBytes(data));
            // Zero padding brings the length to a multiple of eight, because DecipherInSendMode
            // works in whole eight-byte blocks. Example: 9 data bytes plus a two-byte checksum are
            // 11 long, 11 % 8 is 3, so 5 zeros make 16. A length already divisible by eight adds
            // (8 - 0) % 8 = 0 bytes. The option byte travels unenciphered in front.
            return TransmitEnciphered(0x5c, new byte[] { option }, AddToArray(c, new byte[(8 - c.Length % 8) % 8]));
        }
        public int FreeMemory()
        {
            byte[] b = new byte[] { 0x90, 0x6e, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            // The first three reply bytes are read least significant first, so 00 10 00 gives
            // 0x001000 = 4096. A failed exchange also returns 0, so 0 on its own does not tell a
            // failure from a reported zero.
            if (TransmitToCard())
                return RecvBuff[0] | RecvBuff[1] << 8 | RecvBuff[2] << 16;
            return 0;
        }
        public string GetDFNames()
        {
            string names = "";
            byte[] b = new byte[] { 0x90, 0x6d, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            // Each pass appends one frame's data, without the two status bytes, as lowercase hex
            // and a space. The loop ends when an exchange fails, when a reply carries only status,
            // or when the last byte is anything but 0xAF; otherwise the continuation command is
            // queued for the next pass.
            while (TransmitToCard() && RecvLen > 2)
            {
                names += BitConverter.ToString(RecvBuff.Take(RecvLen - 2).ToArray()).Replace("-", string.Empty).ToLower() + " ";
                if (RecvBuff[RecvLen - 1] != ST_ADDITIONAL_FRAME)
                    break;
                CopyToSendBuff(new byte[] { 0x90, 0xaf, 0x00, 0x00, 0x00 });
            }
            // Trim drops the trailing space; with no data frames the result is an empty string.
            return names.Trim();
        }
        public bool SelectPiccApplication()
        {
            ClearBuffers();

            // Selects the identifier 00 00 00, given as three data bytes after Lc 03, and returns
            // TransmitToCard's verdict. CreateApplication, DeleteApplication and FormatPicc call
            // it before their own command.
            this.SendBuff[0] = 0x90;
            this.SendBuff[1] = 0x5A;
            this.SendBuff[2] = 0x00;
            this.SendBuff[3] = 0x00;
            this.SendBuff[4] = 0x03;
            this.SendBuff[5] = 0x00;
            this.SendBuff[6] = 0x00;
            this.SendBuff[7] = 0x00;
            this.SendBuff[8] = 0x00;
            this.SendLen = 9;

            return TransmitToCard();
        }
        private bool TransmitToCard()
        {
            // With no open connection this throws ReaderException instead of returning false, so
            // callers without their own connectedToCard check see an exception.
            if (connectedToCard == true)
            {

                SCardStatic.SCARD_IO_REQUEST scardPci;
                scardPci = new SCardStatic.SCARD_IO_REQUEST();
                scardPci.dwProtocol = 2;
                scardPci.cbPciLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SCardStatic.SCARD_IO_REQUEST));
                // RecvLen is reset to the full buffer size before each exchange because it is
                // passed by reference as the receive capacity and read afterwards as the reply
                // length.
                this.RecvLen = this.RecvBuff.Length;
                int res = sCard.SCardTransmit(hCard, ref scardPci, ref this.SendBuff[0], this.SendLen, ref scardPci, ref this.RecvBuff[0], ref this.RecvLen);
                // A reader-level failure returns false before returnState is touched.
                if (SCardStatic.SCARD_S_SUCCESS != res)
                {
                    string Info = SCardStatic.GetScardErrMsg(res);
                    return false;
                }
                // The reply is rendered as lowercase space-separated hex so that the status can be
                // matched as text. Replies longer than two bytes count as success whatever status
                // they end with, so callers that need the status must read it from RecvBuff
                // themselves.
                string returnCodes = BitConverter.ToString(this.RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                // A one-byte reply is treated as a bare status: 00 and af are success, anything
                // else is failure.
                if (RecvLen == 1)
                {
                    returnState = GetErrorMessage(RecvBuff[0]);
                    if (returnCodes == "00")
                    {
                        return true;
                    }
                    else if (returnCodes == "af")
                    {
                        return true;
                    }
                    return false;
                }
                else if (RecvLen == 2)
                {
                    // A two-byte reply is a wrapped status 91 xx. Only 91 00 and 91 af count as
                    // success, so the continuation status passes too, and callers must look at the
                    // last byte to know whether more frames wait.
                    returnState = GetErrorMessage(RecvBuff[1]);
                    if (returnCodes == "91 00")
                    {
                        return true;
                    }
                    else if (returnCodes == "91 af")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                    return true;
            }
            else
                throw new ReaderException("No connection to card.");
        }

        public bool SelectApplication(byte[] id)
        {
            //90 5A 00 00 03 AID_LSB(1 byte) AID(2 bytes) 00
            try
            {
                ClearBuffers();

                this.SendBuff[0] = 0x90;
                this.SendBuff[1] = 0x5A;
                this.SendBuff[2] = 0x00;
                this.SendBuff[3] = 0x00;
                this.SendBuff[4] = 0x03;
                // The identifier is given most significant byte first and sent reversed, so {0x01,
                // 0x02, 0x03} goes out as 03 02 01. An id shorter than three bytes throws here,
                // and the catch turns that into false.
                this.SendBuff[5] = id[2];
                this.SendBuff[6] = id[1];
                this.SendBuff[7] = id[0];
                this.SendBuff[8] = 0x00;
                this.SendLen = 9;
                bool res = TransmitToCard();
                // Success depends only on the first two reply bytes being 91 00.
                string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
                if (state == "91 00")
                {
                    return true;
                }
                else
                {
                    string stmes = GetErrorMessage(RecvBuff[1]);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool CreateApplication(byte[] appId, byte keySettings, byte numberOfKeys, byte[] fileId, byte[] dfName)
        {
            // If the selection fails, nothing else is sent and the method returns false.
            if (SelectPiccApplication())
            {
                ClearBuffers();
                SendBuff[0] = 0x90;
                SendBuff[1] = 0xCA;
                SendBuff[2] = 0x00;
                SendBuff[3] = 0x00;

                // Lc counts seven fixed bytes (three identifier bytes, settings, key count and two
                // file identifier bytes) plus the optional name; a 5-byte name gives Lc 12.
                if (dfName != null)
                    SendBuff[4] = (byte)(7 + dfName.Length);
                else
                    SendBuff[4] = 7;

                SendBuff[5] = appId[2];
                SendBuff[6] = appId[1];
                SendBuff[7] = appId[0];
                SendBuff[8] = keySettings;
                SendBuff[9] = numberOfKeys;
                SendBuff[10] = fileId[0];
                SendBuff[11] = fileId[1];
                // 13 is five header bytes, seven data bytes and a trailing zero. SendBuff[12] is
                // not written here, so that zero depends on ClearBuffers having emptied the
                // buffer.
                SendLen = 13;

                if (dfName != null)
                {
                    // The name starts at index 12 and SendLen grows by its length, so a 5-byte
                    // name gives SendLen 18; the closing byte at the end is again left as
                    // ClearBuffers set it.
                    for (int i = 0; i < dfName.Length; i++)
                    {
                        SendBuff[12 + i] = dfName[i];

                    }
                    SendLen = 13 + dfName.Length;
                }



                bool res = TransmitToCard();
                string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
                // Only 91 00 is success; a duplicate status 91 de and every other status return
                // false alike.
                if (state == "91 00")
                {
                    return true;
                }
                else if (state == "91 de")
                {
                    string stmes = "ID or name alreadey used.";
                    return false;
                }
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// deletes the entire content of an application including all content stored in there.
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public bool DeleteApplication(byte[] appId, byte[] key, byte keyno)
        {
            // The delete is built only after the selection and a DES Authentication with the given
            // key and key number both succeed. Either failure returns false before anything else
            // is sent.
            if (SelectPiccApplication())
            {
                // authentication mit Masterkey
                if (Authentication(key, keyno, false))
                {
                    ClearBuffers();

                    this.SendBuff[0] = 0x90;
                    this.SendBuff[1] = 0xDA;
                    this.SendBuff[2] = 0x00;
                    this.SendBuff[3] = 0x00;
                    this.SendBuff[4] = 0x03;
                    // The identifier is reversed on the wire, in the same order as
                    // SelectApplication.
                    this.SendBuff[5] = appId[2];
                    this.SendBuff[6] = appId[1];
                    this.SendBuff[7] = appId[0];
                    this.SendBuff[8] = 0x00;

                    SendLen = 9;
                    bool res = TransmitToCard();
                    string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
                    if (state == "91 00")
                    {
                        return true;
                    }
                    else
                    {
                        string stmes = GetErrorMessage(RecvBuff[1]);
                        return false;
                    }
                }
                else
                    return false;
            }
            else
                return false;
        }

        public bool Authentication(byte[] key, byte keyno, bool aes = false)
        {
            bool res = false;
            string _RecvBuff = "";
            // Because the stored key is cleared first, a failed attempt also disables
            // TransmitEnciphered until the next success.
            authenticatedKey = null;

            // The challenge request uses INS 0xAA when aes is true and 0x0A otherwise. An empty
            // reply text means the exchange failed.
            if (aes)
                _RecvBuff = GetRandomB(0xaa, keyno);
            else
                _RecvBuff = GetRandomB(0xa, keyno);

            if (_RecvBuff == "")
                return false;

            // The reply text is split into two-digit groups and the last two groups, the status,
            // are dropped. Example: 8 data bytes followed by 91 af give an 8-byte RndB_enc.
            string[] words = SplitInGroups(_RecvBuff, 2);
            RndB_enc = new byte[words.Length - 2];
            for (int i = 0; i < words.Length - 2; i++)
            {
                RndB_enc[i] = HexConverter.ConvertHexToByte(words[i]);
            }

            if (aes)
            {
                Authentication_AES(key, keyno, RndB_enc);
            }
            else
            {
                // The DES exchange reads RndB_enc from the field that was just set.
                res = Authentication_DES(key, keyno);
            }
            // The key is stored by reference only on success; TransmitEnciphered later reads its
            // length and its halves.
            if (res)
                authenticatedKey = key;
            return res;
        }

        #region AES
        private bool Authentication_AES(byte[] key, byte keyno, byte[] RndB_enc)
        {
            return false;
        }

        /// <summary>
        /// Encrypts text with AES-CBC under a freshly generated random IV, using the default PKCS7
        /// padding and the StreamWriter's default UTF-8 encoding, and returns the IV followed by
        /// the ciphertext. Example: 5 ASCII characters pad to one 16-byte block, so the result is
        /// 16 IV bytes plus 16 ciphertext bytes, 32 in all.
        /// </summary>
        private byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key)
        {
            byte[] encrypted;
            byte[] iv;

            using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.GenerateIV();
                iv = aesAlg.IV;
                aesAlg.Mode = CipherMode.CBC;

                System.Security.Cryptography.ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // The array is read after the writer's using block ends, because disposing
                        // the writer closes the CryptoStream and flushes the final padded block;
                        // MemoryStream.ToArray still works on a closed stream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // The IV is prefixed so that DecryptStringFromBytes_Aes can recover it from the first
            // block.
            byte[] writeData = new byte[iv.Length + encrypted.Length];
            Array.Copy(iv, 0, writeData, 0, iv.Length);
            Array.Copy(encrypted, 0, writeData, iv.Length, encrypted.Length);

            // Return the encrypted bytes from the memory stream.
            return writeData;
        }
        /// <summary>
        /// Splits off the first BlockSize / 8 = 16 bytes as the IV, decrypts the rest in CBC mode
        /// and reads it back as text. The input must be at least 16 bytes long, and the rest must
        /// be a whole number of blocks with valid padding.
        /// </summary>
        private string DecryptStringFromBytes_Aes(byte[] cipherTextCombined, byte[] Key)
        {
            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create an Aes object
            // with the specified key and IV.
            using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
            {
                aesAlg.Key = Key;

                // initialization vector (iv) is always prefixed to the cipher text
                byte[] iv = new byte[aesAlg.BlockSize / 8];

                byte[] cipherTextOnly = new byte[cipherTextCombined.Length - iv.Length];

                Array.Copy(cipherTextCombined, iv, iv.Length);
                Array.Copy(cipherTextCombined, iv.Length, cipherTextOnly, 0, cipherTextOnly.Length);

                aesAlg.IV = iv;
                aesAlg.Mode = CipherMode.CBC;

                // Create a decrytor to perform the stream transform.
                System.Security.Cryptography.ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(cipherTextOnly))
                {
                    using (System.Security.Cryptography.CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
        #endregion
        private string GetRandomB(byte INS, byte keyno)
        {
            // The key number is the only data byte. The whole reply, status included, comes back
            // as lowercase space-separated hex, or an empty string when TransmitToCard reports
            // failure. A two-byte reply can only be 91 00 or 91 af at this point and comes back as
            // just that status.
            byte[] b = new byte[] { 0x90, INS, 0x00, 0x00, 0x01, keyno, 0x00 };
            CopyToSendBuff(b);
            bool res = TransmitToCard();
            if (res)
            {
                string state = "";
                if (RecvLen == 2)
                {
                    state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();

                    string errm = GetErrorMessage(RecvBuff[1]);
                    return state;

                }
                else
                {
                    state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                    return state;
                }
            }
            return "";
        }
        /// <summary>
        /// Compares the first half of the key with the second half byte by byte and returns true at
        /// the first difference. A 16-byte key whose bytes 0-7 equal bytes 8-15 gives false, so
        /// TransmitEnciphered treats it as single DES; with an odd length the middle byte is never
        /// compared.
        /// </summary>
        private bool IsTypeOfTripleDES(byte[] key)
        {
            for (int i = 0; i < key.Length / 2; i++)
            {
                byte b1 = key[i];
                byte b2 = key[key.Length / 2 + i];
                if (b1 != b2)
                {
                    return true;
                }
            }
            return false;
        }
        private bool Authentication_TripleDES(byte[] key, byte keyno, byte[] RndB_enc)
        {
            try
            {
                byte[] iv = StringToByte("00 00 00 00 00 00 00 00");
                TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider();
                des3.Mode = CipherMode.CBC;
                des3.Padding = PaddingMode.None;
                des3.BlockSize = 0x40;
                des3.IV = iv;

                ICryptoTransform ct = DESCryptoExtensions.CreateWeakDecryptor(des3, key, iv);
                if (ct == null)
                {
                    return false;
                }
                byte[] RndA = GenerateRandomA(true);
                byte[] encRndA = ct.TransformFinalBlock(RndA, 0, RndA.Length);

                byte[] rndB_dec = ct.TransformFinalBlock(RndB_enc, 0, RndB_enc.Length);

                byte[] RndB_rot = RotateLeft(rndB_dec);
                byte[] RndAxorRndB = XorBlocks(encRndA, RndB_rot);
                byte[] RndABRndB_enc = ct.TransformFinalBlock(RndAxorRndB, 0, RndAxorRndB.Length);

                byte[] allparam = encRndA.Concat(RndABRndB_enc).ToArray();
                byte[] sendparam = new byte[1 + allparam.Length];
                sendparam[0] = ST_ADDITIONAL_FRAME;
                for (int i = 0; i < allparam.Length; i++)
                {
                    sendparam[1 + i] = allparam[i];
                }

                CopyToSendBuff(sendparam);
                SendLen = 1 + allparam.Length;
                bool res = TransmitToCard();

                des3.Clear();

                return true;
            }
            catch (Exception ex)
            {
                string r = ex.ToString();
                return false;
            }
        }
        /// <summary>
        /// Returns eight bytes from the cryptographic random generator. The flag does not change
        /// the length, and each loop pass refills the whole array, so the result is the last fill.
        /// </summary>
        private byte[] GenerateRandomA(bool isTripleDes)
        {
            byte[] ByteRndA = new byte[8];

            System.Security.Cryptography.RNGCryptoServiceProvider rngCsp = new System.Security.Cryptography.RNGCryptoServiceProvider();
            // Fill the array with a random value.
            for (int n = 0; n < ByteRndA.Length; n++)
            {
                rngCsp.GetBytes(ByteRndA);
            }
            return ByteRndA;
        }
        private bool Authentication_DES(byte[] key, byte keyno)
        {
            try
            {
                byte[] iv = StringToByte("00 00 00 00 00 00 00 00");

                byte[] deskey = new byte[8];
                if (key.Length > 8)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        deskey[i] = key[i];
                    }
                }
                else
                    deskey = key;

                // Every step below runs the decrypt transform, both on the card's challenge and on
                // the bytes sent back, which matches the send mode that DecipherInSendMode applies
                // later. Padding is off, so every input must be a whole number of eight-byte
                // blocks.
                TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider();
                des3.Mode = CipherMode.CBC;
                des3.Padding = PaddingMode.None;
                des3.IV = iv;

                // A null transform ends the attempt with false before anything is sent.
                ICryptoTransform ct = DESCryptoExtensions.CreateWeakDecryptor(des3, key, iv);
                ICryptoTransform encryptor = DESCryptoExtensions.CreateWeakEncryptor(des3, key, iv);
                if (ct == null)
                {
                    return false;
                }
                byte[] RndA = GenerateRandomA(false);
                // TransformFinalBlock starts each call from the zero IV, so each block is handled
                // alone and the chaining is done by hand below.
                byte[] encRndA = ct.TransformFinalBlock(RndA, 0, RndA.Length);

                // RndB is encrypted
                byte[] rndB_dec = ct.TransformFinalBlock(RndB_enc, 0, RndB_enc.Length);

                // RndB is rotated left one byte (B0 B1 .. B7 becomes B1 .. B7 B0) and XORed with
                // the first block sent before it is deciphered, which gives the second block y2 =
                // D(x2 XOR y1).
                byte[] RndB_rot = RotateLeft(rndB_dec);
                byte[] RndAxorRndB = XorBlocks(encRndA, RndB_rot);
                byte[] RndABRndB_enc = ct.TransformFinalBlock(RndAxorRndB, 0, RndAxorRndB.Length);

                // The answer to the card is 0xAF followed by the two 8-byte blocks, 17 bytes in
                // all.
                byte[] allparam = encRndA.Concat(RndABRndB_enc).ToArray();
                byte[] sendparam = new byte[1 + allparam.Length];
                sendparam[0] = ST_ADDITIONAL_FRAME;
                for (int i = 0; i < allparam.Length; i++)
                {
                    sendparam[1 + i] = allparam[i];
                }

                CopyToSendBuff(sendparam);
                SendLen = 1 + allparam.Length;
                bool res = TransmitToCard();
                // A failed exchange returns false before any reply parsing.
                if (res == false)
                    return res;

                string state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();

                // Keeps the last eight bytes of the reply text, because eight two-digit groups and
                // seven spaces make 23 characters.
                if (state.Length > 23)
                    state = state.Substring(state.Length - 23, 23);

                string[] words = SplitInGroups(state, 2);
                byte[] b = new byte[words.Length];
                for (int i = 0; i < b.Length; i++)
                {
                    b[i] = HexConverter.ConvertHexToByte(words[i]);
                }

                // Deciphering that block must give RndA rotated left one byte: for RndA 01 02 03
                // 04 05 06 07 08 the answer must decipher to 02 03 04 05 06 07 08 01. Byte 7 is
                // checked against RndA[0] first, then bytes 0-6 against RndA[1] to RndA[7].
                byte[] decode_RndA = ct.TransformFinalBlock(b, 0, b.Length);
                int index = 1;
                res = true;
                if (RndA[0] == decode_RndA[7])
                {
                    for (int i = 0; i < decode_RndA.Length - 1; i++, index++)
                    {
                        if (RndA[index] != decode_RndA[i])
                        {
                            res = false;
                            break;
                        }
                    }
                }
                else
                {
                    res = false;
                }

                // The session key is built whatever the comparison gave; Authentication stores the
                // key, and so enables TransmitEnciphered, only when res is true.
                GenerateSessionKey(RndA, rndB_dec);

                des3.Clear();
                return res;
            }
            catch (Exception ex)
            {
                // Any exception, such as a challenge whose length is not a multiple of eight, ends
                // the attempt with false.
                string s = ex.ToString();
                return false;
            }

        }
        private void GenerateSessionKey(byte[] rndA, byte[] rndB)
        {
            // DES and 3DES: RndA[0..3] + RndB[0..3] + RndA[4..7] + RndB[4..7]
            sessionKey = new byte[16];
            // Example: RndA A0..A7 and RndB B0..B7 give A0 A1 A2 A3 B0 B1 B2 B3 A4 A5 A6 A7 B4 B5
            // B6 B7, and a DES session uses only the first eight of these. Both inputs need at
            // least eight bytes.
            for (int i = 0; i < 4; i++)
                sessionKey[i] = rndA[i];

            for (int i = 0; i < 4; i++)
                sessionKey[i + 4] = rndB[i];

            for (int i = 4; i < 8; i++)
                sessionKey[i + 4] = rndA[i];

            for (int i = 4; i < 8; i++)
                sessionKey[i + 8] = rndB[i];
        }

        /// <summary>
        /// change key with old key or new key, the new key is the master key.
        /// </summary>
        /// <param name="keyNo">Key Number of the new key.</param>
        /// <param name="oldKey">String of the old key</param>
        /// <param name="newKey">String of the new key</param>
        /// <param name="samekey">Flag, if keys are the same</param>
        /// <returns></returns>
        public bool ChangeKey(byte keyNo, string oldKey, string newKey, bool samekey = false)
        {
            byte[] xor = null;
            // When samekey is true, the payload is built from the new key alone: the key, its
            // CRC16 and six zeros. Otherwise the old and new keys are XORed and both checksums
            // follow. Both key strings are hex text, and spaces are allowed.
            if (samekey)
            {
                xor = GenerateXorFromKeysAndAddCrcFromSameKey(oldKey, newKey);
            }
            else
            {
                xor = GenerateXorFromKeysAndAddCrc(oldKey, newKey);
            }


            // A null payload means a hex string could not be parsed or the keys did not line up,
            // and nothing is sent.
            if (xor == null)
            {
                return false;
            }
            // The key number travels unenciphered ahead of the deciphered payload under INS 0xC4.
            return TransmitEnciphered(0xc4, new byte[] { keyNo }, xor);
        }

        /// <summary>
        /// Sends 90 INS 00 00 Lc, the plain bytes and the data deciphered with the session key in
        /// legacy send mode, DES or 3DES as the session was authenticated.
        /// </summary>
        private bool TransmitEnciphered(byte ins, byte[] plain, byte[] data)
        {
            // Returns false without sending unless an Authentication has succeeded since the last
            // attempt.
            if (authenticatedKey == null)
            {
                return false;
            }
            byte[] deciphered = null;
            // 3DES is chosen only for a key longer than eight bytes whose two halves differ.
            // Otherwise, including a 16-byte key made of one repeated half, the session runs as
            // single DES.
            bool isTripleDES = authenticatedKey.Length > 8 && IsTypeOfTripleDES(authenticatedKey);
            if (isTripleDES)
            {
                byte[] iv = StringToByte("00 00 00 00 00 00 00 00");
                TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider();
                des3.Mode = CipherMode.CBC;
                des3.Padding = PaddingMode.None;
                des3.BlockSize = 0x40;
                des3.IV = iv;

                // The full 16-byte session key drives 3DES.
                ICryptoTransform ct = DESCryptoExtensions.CreateWeakDecryptor(des3, sessionKey, iv);
                if (ct == null)
                {
                    return false;
                }
                deciphered = DecipherInSendMode(ct, data);
            }
            else
            {
                byte[] iv = StringToByte("00 00 00 00 00 00 00 00");
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.None;
                des.BlockSize = 0x40;
                des.IV = iv;

                // Single DES takes the first eight session-key bytes, which are RndA[0..3]
                // followed by RndB[0..3].
                byte[] desKey = new byte[8];
                desKey[0] = sessionKey[0];
                desKey[1] = sessionKey[1];
                desKey[2] = sessionKey[2];
                desKey[3] = sessionKey[3];
                desKey[4] = sessionKey[4];
                desKey[5] = sessionKey[5];
                desKey[6] = sessionKey[6];
                desKey[7] = sessionKey[7];

                ICryptoTransform ct = DESCryptoExtensions.CreateWeakDESDecryptor(des, desKey, iv);
                if (ct == null)
                {
                    return false;
                }
                deciphered = DecipherInSendMode(ct, data);
            }
            if (deciphered == null)
            {
                return false;
            }

            // The layout is 90 INS 00 00 Lc, then the plain bytes, the deciphered bytes and a
            // trailing 00, so the array is six bytes longer than the payload, and Lc is the
            // payload length. Example: ChangeKey with 24 data bytes and one plain key number gives
            // a 31-byte command with Lc 25. The byte cast wraps above 255.
            byte[] command = new byte[deciphered.Length + plain.Length + 6];
            command[0] = 0x90;
            command[1] = ins;
            command[2] = 0x00;
            command[3] = 0x00;
            command[4] = (byte)(deciphered.Length + plain.Length);
            plain.CopyTo(command, 5);
            for (int i = 0; i < deciphered.Length; i++)
            {
                command[i + 5 + plain.Length] = deciphered[i];
            }
            command[command.Length - 1] = 0x00;
            CopyToSendBuff(command);
            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
            return res;
        }

        /// <summary>
        /// Legacy send mode, as Authentication_DES does by hand: each block is XORed with the block
        /// deciphered before it, then deciphered alone (y1 = D(x1), yi = D(xi XOR yi-1)).
        /// </summary>
        private byte[] DecipherInSendMode(ICryptoTransform ct, byte[] data)
        {
            // data must be a whole number of eight-byte blocks. A shorter last piece makes
            // XorBlocks index past its end and throw, and TransmitEnciphered has no handler for
            // that.
            byte[] result = new byte[data.Length];
            // Starting from eight zero bytes makes the first XOR leave x1 unchanged, so y1 =
            // D(x1).
            byte[] previous = new byte[8];
            for (int i = 0; i < data.Length; i += 8)
            {
                // Each deciphered block is kept as previous, so 16 bytes of input take two
                // TransformFinalBlock calls, and the second one works on x2 XOR y1.
                previous = ct.TransformFinalBlock(XorBlocks(data.Skip(i).Take(8).ToArray(), previous), 0, 8);
                previous.CopyTo(result, i);
            }
            return result;
        }

        /// <summary>
        /// used for Authentication key and ChangeKey (ChangeKey uses same decription) 
        /// </summary>
        /// <param name="oldKey"></param>
        /// <param name="newKey"></param>
        /// <returns></returns>
        private byte[] GenerateXorFromKeysAndAddCrcFromSameKey(string oldKey, string newKey)
        {
            try
            {
                // Only newKey is used: its hex text is parsed, then its CRC16 and six zero bytes
                // are appended. With a 16-byte key and a two-byte checksum that is 24 bytes, three
                // blocks. A parse error returns null.
                byte[] b2 = GetByteArrayFromString(newKey, 2);

                byte[] c2 = CRC16.ComputeChecksumBytes(b2);
                byte[] c3 = AddToArray(b2, c2);
                byte[] padd = new byte[6];
                return AddToArray(c3, padd);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// used for Authentication key and ChangeKey (ChangeKey uses same decription) 
        /// </summary>
        /// <param name="oldKey"></param>
        /// <param name="newKey"></param>
        /// <returns></returns>
        private byte[] GenerateXorFromKeysAndAddCrc(string oldKey, string newKey)
        {
            try
            {
                byte[] b1 = GetByteArrayFromString(oldKey, 2);
                byte[] b2 = GetByteArrayFromString(newKey, 2);


                // The XOR runs over newKey's length, so oldKey must be at least as long; otherwise
                // the indexing throws and null is returned.
                byte[] xorKey = new byte[b2.Length];
                for (int i = 0; i < xorKey.Length; i++)
                {
                    xorKey[i] = Convert.ToByte(b1[i] ^ b2[i]);
                }

                // The layout is the XOR of the keys, the CRC16 of that XOR, the CRC16 of the new
                // key, and four zero bytes. A 16-byte key with two-byte checksums gives 16 + 2 + 2
                // + 4 = 24 bytes.
                byte[] c1 = CRC16.ComputeChecksumBytes(xorKey);
                byte[] c2 = AddToArray(xorKey, c1);
                byte[] c3 = CRC16.ComputeChecksumBytes(b2);
                byte[] c4 = AddToArray(c2, c3);
                byte[] padd = new byte[4];
                return AddToArray(c4, padd);
            }
            catch
            {
                return null;
            }
        }
        private byte[] GetByteArrayFromString(string str, int splitLength)
        {
            // Spaces are dropped and the text is parsed in groups of splitLength characters, so 0A
            // 1B gives {0x0A, 0x1B}; a trailing odd character is ignored.
            string[] words = SplitInGroups(str, splitLength);
            byte[] b = new byte[words.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = HexConverter.ConvertHexToByte(words[i]);
            }
            return b;
        }
        private byte[] AddToArray(byte[] arr1, byte[] arr2)
        {
            try
            {
                // arr1 comes first and arr2 after it, so {1, 2} and {3} give {1, 2, 3}. A null
                // argument throws inside the try, and the method returns null instead of raising.
                int length = arr1.Length + arr2.Length;
                byte[] b = new byte[length];

                var i2 = 0;
                for (int i = 0; i < length; i++)
                {
                    if (i < arr1.Length)
                        b[i] = arr1[i];
                    else
                    {
                        b[i] = arr2[i2];
                        i2++;
                    }
                }
                return b;
            }
            catch
            {
                return null;
            }
        }

        public List<string> GetApplicationsIDs()
        {
            ClearBuffers();

            byte[] b = new byte[] { 0x90, 0x6a, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            SendLen = 5;
            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
            List<string> lst = new List<string>();
            // A reply whose first two bytes are 91 00 returns null rather than an empty list.
            if (state == "91 00")
                return null;
            // state == "91 0c : no change"
            // state == "91 de : duplication error - id with akready used"
            // state == "91 9d : permission denied"
            // state == "91 e2 : Access to the request has been denied because the allocated working memory is not sufficient for executing the command"

            string str = "";

            // Bytes are grouped three at a time in the order received into uppercase
            // space-separated strings. With 3n data bytes and a two-byte status, the status forms
            // an incomplete group and is dropped. Example: 01 02 03 04 05 06 91 00 yields 01 02 03
            // and 04 05 06.
            for (int i = 0; i < RecvLen; i++)
            {
                if ((i % 3) != 2)
                    str += BitConverter.ToString(RecvBuff, i, 1) + " ";
                else
                {
                    str += BitConverter.ToString(RecvBuff, i, 1);
                    lst.Add(str);
                    str = "";
                }
            }

            // When the last byte is 0xAF, one more frame is fetched; only this single continuation
            // is read.
            if (RecvBuff[RecvLen - 1] == ST_ADDITIONAL_FRAME)
            {
                ClearBuffers();
                b = new byte[] { 0x90, 0xaf, 0x00, 0x00, 0x00 };
                CopyToSendBuff(b);
                SendLen = 5;
                res = TransmitToCard();
                state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();

                str = "";

                for (int i = 0; i < RecvLen; i++)
                {
                    // Reading of this frame stops at the first 0x91 byte, which is taken as the
                    // start of the status.
                    if (RecvBuff[i] == 0x91)
                        break;

                    if ((i % 3) != 2)
                        str += BitConverter.ToString(RecvBuff, i, 1) + " ";
                    else
                    {
                        str += BitConverter.ToString(RecvBuff, i, 1);
                        lst.Add(str);
                        str = "";
                    }
                }
            }
            return lst;

        }
        public List<string> GetApplicationsFIDs()
        {
            ClearBuffers();

            byte[] b = new byte[] { 0x90, 0x6f, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            SendLen = 5;
            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
            List<string> lst = new List<string>();
            // A status-only reply gives null unless it is 91 00, which gives an empty list.
            if (RecvLen == 2)
            {
                if (state != "91 00")
                {
                    return null;
                }
                // state == "91 9d : permission denied"
                // state == "91 e2 : Access to the request has been denied because the allocated working memory is not sufficient for executing the command"
            }
            else
            {
                string str = "";

                // Each 0x91 byte closes the text gathered so far and adds it to the list, and a
                // space goes before every byte whose index is not a multiple of four. Example: 01
                // 02 03 91 00 adds 01 02 03, and the 00 after the 0x91 stays in str and is never
                // added.
                for (int i = 0; i < RecvLen; i++)
                {
                    if (RecvBuff[i] == 0x91)
                    {
                        lst.Add(str);
                        str = "";
                        continue;
                    }

                    if ((i % 4) != 0)
                        str += " ";
                    str += BitConverter.ToString(RecvBuff, i, 1);
                }
            }
            return lst;

        }
        public List<DesfireApplication> GetApplicationsInformation()
        {
            List<DesfireApplication> lst = new List<DesfireApplication>();

            string state = "";
            string oldState = "";
            // isFirstCall switches the request from the list command to the continuation command
            // after the first frame that carried data.
            bool isFirstCall = true;
            do
            {
                // Get an iterative list of Application IDs (AID), File IDs (FID)
                //      and names. The first request is 90 6D 00 00 00,
                //      each following block is requested with 90 AF 00 00 00.

                byte[] b = new byte[] { 0x90, 0x6d, 0x00, 0x00, 0x00 };
                if (!isFirstCall)
                    b = new byte[] { 0x90, 0xaf, 0x00, 0x00, 0x00 };

                CopyToSendBuff(b);
                // Now get the next response block from the card...
                bool res = TransmitToCard();
                // state holds the whole reply as text, and the loop repeats while it ends in 91
                // af.
                state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();

                if (res)
                {
                    // A successful status-only reply ends the listing and returns the entries
                    // collected so far.
                    if (RecvLen == 2)
                    {
                        string errm = GetErrorMessage(RecvBuff[1]);
                        return lst;
                    }
                    // Bytes 0-2 are reversed into the identifier text, so received 01 02 03
                    // becomes 03 02 01.
                    string stAppAid = BitConverter.ToString(RecvBuff, 0, 3).Replace("-", " ").ToLower();
                    string da = stAppAid.Substring(0, 2);
                    string ap = stAppAid.Substring(3, 2);
                    string pp = stAppAid.Substring(6, 2);
                    stAppAid = pp + " " + ap + " " + da;

                    // Bytes 3-4 are the file identifier as received. The name runs from byte 5 to
                    // just before the two status bytes, RecvLen - 7 bytes, so a 12-byte reply
                    // carries a 5-byte name.
                    string fid = BitConverter.ToString(RecvBuff, 3, 2).Replace("-", " ").ToLower();
                    string name = BitConverter.ToString(RecvBuff, 5, RecvLen - 7).Replace("-", " ").ToLower();
                    lst.Add(new DesfireApplication(stAppAid, fid, name));

                    isFirstCall = false;
                }
                else
                    if (oldState == state)
                    break;

                // On a failed exchange the loop breaks when the reply text equals the previous
                // one; otherwise the while condition decides as usual.
                oldState = state;
            } while (state.EndsWith("91 af"));
            return lst;
        }
        public List<DesfireFile> GetFileIds(byte[] appId)
        {
            try
            {
                string state = "";
                // The application is selected first, and a failed selection returns null.
                if (!SelectApplication(appId))
                    return null;
                byte[] b = new byte[] { 0x90, 0x6F, 0x00, 0x00, 0x00 };
                CopyToSendBuff(b);
                List<DesfireFile> fileids = new List<DesfireFile>();
                bool res = TransmitToCard();
                state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                // A reply of exactly 91 00, which carries no file numbers, returns null rather
                // than an empty list; any exception also gives null.
                if (state == "91 00")
                    return null;
                // state == "91 9d : permission denied"
                // state == "91 e2 : Access to the request has been denied because the allocated working memory is not sufficient for executing the command"

                for (int i = 0; i < RecvLen - 2; i++)
                {
                    // Every byte before the two status bytes becomes one DesfireFile named by its
                    // lowercase hex, so 01 02 91 00 gives files 01 and 02.
                    string res1 = BitConverter.ToString(RecvBuff, i, 1).Replace("-", " ").ToLower();

                    DesfireFile file = new DesfireFile(res1);
                    fileids.Add(file);
                }
                return fileids;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public string GetFileIDs()
        {
            byte[] b = new byte[] { 0x90, 0x6f, 0x00, 0x00, 0x00 };
            CopyToSendBuff(b);
            bool res = TransmitToCard();
            // Returns the data bytes as one lowercase hex string without separators, or the fixed
            // text permission denied! for a two-byte reply ending in 0x9D.
            string state = BitConverter.ToString(RecvBuff.Take(RecvLen - 2).ToArray()).Replace("-", string.Empty).ToLower();
            if (RecvLen == 2 && RecvBuff[1] == ST_PERMISSION_DENIED)
                return "permission denied!";
            return state;
        }

        public DesfireFile GetFileSettings(byte fileno)
        {
            byte[] b = new byte[] { 0x90, 0xf5, 0x00, 0x00, 0x01, fileno, 0x00 };
            CopyToSendBuff(b);
            bool res = TransmitToCard();
            // The whole reply, status included, is matched as lowercase space-separated text. An
            // exact 91 9d reply and any reply that does not end in 91 00 return null.
            string state = BitConverter.ToString(RecvBuff.Take(RecvLen).ToArray()).Replace("-", " ").ToLower();
            if (state == "91 9d")
            {
                string stmes = "permission denied!";
            }
            else if (state.EndsWith("91 00"))
            {
                // Fields are cut by character position, three characters per byte: byte 0 is the
                // file type, byte 1 the communication setting, bytes 3 and 2 go swapped into
                // AccessBits, and bytes 4-6 go reversed into FileSize. Example: 00 03 e0 ee 20 00
                // 00 91 00 gives type 00, mode 03, access ee e0 and size 00 00 20. Fewer than
                // seven data bytes make Substring throw.
                string filetype = state.Substring(0, 2);
                string fcommset = state.Substring(3, 2);
                string faceesset = state.Substring(9, 2) + " " + state.Substring(6, 2);
                string ffsize = state.Substring(12, 8);
                string sfsize = ffsize.Substring(6, 2) + " " + ffsize.Substring(3, 2) + " " + ffsize.Substring(0, 2);
                DesfireFile dfinfile = new DesfireFile(HexConverter.ConvertByteToHex(fileno));
                dfinfile.FileType = filetype;
                dfinfile.CommunicationMode = fcommset;
                dfinfile.AccessBits = faceesset;
                dfinfile.FileSize = sfsize;
                return dfinfile;
            }
            return null;
        }
        public bool ChangeFileSettings(byte fileno, byte commSet, byte access1, byte access2)
        {
            // Sent unenciphered; the access bytes go out as access2 then access1, the same order
            // the create methods use.
            byte[] b = new byte[] { 0x90, 0x5f, 0x00, 0x00, 0x04, fileno, commSet, access2, access1, 0x00 };
            CopyToSendBuff(b);
            return TransmitToCard();
        }

        public bool CreateStdDataFile(byte fileno, byte commSet, byte access1, byte access2, int filesize, bool backup = false)
        {
            ClearBuffers();

            this.SendBuff[0] = 0x90;
            // INS 0xCB is used when backup is true and 0xCD otherwise; CreateBackupDataFile relies
            // on this flag.
            if (backup)
                this.SendBuff[1] = 0xCB;
            else
                this.SendBuff[1] = 0xCD;
            this.SendBuff[2] = 0x00;
            this.SendBuff[3] = 0x00;
            this.SendBuff[4] = 0x07;
            this.SendBuff[5] = fileno;
            this.SendBuff[6] = commSet;
            this.SendBuff[7] = access2;
            this.SendBuff[8] = access1;

            // The size is written as three bytes, least significant first, read from the end of
            // the six-digit hex text: 288 as 000120 becomes 20 01 00.
            string s = HexConverter.ConvertIntToHex6(filesize);
            this.SendBuff[9] = Convert.ToByte(s.Substring(4, 2), 16);
            this.SendBuff[10] = Convert.ToByte(s.Substring(2, 2), 16);
            this.SendBuff[11] = Convert.ToByte(s.Substring(0, 2), 16);

            this.SendBuff[12] = 0x00;
            // SendLen 13 is five header bytes, seven data bytes and the trailing zero.
            this.SendLen = 13;

            bool res = TransmitToCard();

            string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
            // Only 91 00 in the first two reply bytes counts as success.
            if (state == "91 00")
            {
                return true;
            }
            else
            {
                string stmes = GetErrorMessage(RecvBuff[1]);
                return false;
            }

        }

        public bool CreateBackupDataFile(byte fileno, byte commSet, byte access1, byte access2, int filesize)
        {
            byte[] b = new byte[] { 0x90, 0xcb };

            // Sends the same command as CreateStdDataFile with the backup flag set.
            return CreateStdDataFile(fileno, commSet, access1, access2, filesize, true);
        }

        public bool CreateValueFile(byte fileno, byte comset, byte access1, byte access2, int lowerLimit, int upperLimit, int value, byte limitedCredit)
        {

            // Each 32-bit value is rendered as eight hex digits, split into four bytes and sent in
            // reverse, least significant first: 1000 is 000003E8 and goes out as E8 03 00 00.
            string[] lowword = SplitInGroups(HexConverter.ConvertIntToHex8(lowerLimit), 2);
            string[] upword = SplitInGroups(HexConverter.ConvertIntToHex8(upperLimit), 2);
            string[] valword = SplitInGroups(HexConverter.ConvertIntToHex8(value), 2);

            // Lc 0x11 = 17 counts four bytes for file number, setting and access, twelve for the
            // three values, and one for the limited-credit byte.
            byte[] ValueParam = new byte[]	{0x90,	0xCC,	0x00,	0x00,	0x11,	fileno, comset, access2, access1,  // fileno,comset access
												HexConverter.ConvertHexToByte(lowword[3]),
												HexConverter.ConvertHexToByte(lowword[2]),      // Lower limit 
												HexConverter.ConvertHexToByte(lowword[1]),
												HexConverter.ConvertHexToByte(lowword[0]),
												HexConverter.ConvertHexToByte(upword[3]),
												HexConverter.ConvertHexToByte(upword[2]),       // Upper limit
												HexConverter.ConvertHexToByte(upword[1]),
												HexConverter.ConvertHexToByte(upword[0]),
												HexConverter.ConvertHexToByte(valword[3]),
												HexConverter.ConvertHexToByte(valword[2]),      // Initial Value
												HexConverter.ConvertHexToByte(valword[1]),
												HexConverter.ConvertHexToByte(valword[0]),
												limitedCredit,	// limited Credit enable byte
												0x00
											};

            CopyToSendBuff(ValueParam);
            return TransmitToCard();
        }


        public bool CreateRecordFile(byte fileno, byte commSet, byte access1, byte access2, int recordSize, int maxRecords, bool cyclic = false)
        {
            byte[] b = new byte[] { 0x90, 0xc1 };

            ClearBuffers();

            this.SendBuff[0] = 0x90;
            // INS 0xC0 is used when cyclic is true and 0xC1 otherwise.
            if (cyclic)
                this.SendBuff[1] = 0xC0;
            else
                this.SendBuff[1] = 0xC1;
            this.SendBuff[2] = 0x00;
            this.SendBuff[3] = 0x00;
            this.SendBuff[4] = 0x0a;
            this.SendBuff[5] = fileno;
            this.SendBuff[6] = commSet;
            this.SendBuff[7] = access2;
            this.SendBuff[8] = access1;

            // Record size and maximum record count each go out as three bytes, least significant
            // first, like the data file size. Lc 0x0A is the four leading data bytes plus these
            // six, and SendLen 16 adds the five-byte header and the trailing zero.
            string s = HexConverter.ConvertIntToHex6(recordSize);
            this.SendBuff[9] = Convert.ToByte(s.Substring(4, 2), 16);
            this.SendBuff[10] = Convert.ToByte(s.Substring(2, 2), 16);
            this.SendBuff[11] = Convert.ToByte(s.Substring(0, 2), 16);

            s = HexConverter.ConvertIntToHex6(maxRecords);
            this.SendBuff[12] = Convert.ToByte(s.Substring(4, 2), 16);
            this.SendBuff[13] = Convert.ToByte(s.Substring(2, 2), 16);
            this.SendBuff[14] = Convert.ToByte(s.Substring(0, 2), 16);
            this.SendBuff[15] = 0x00;
            this.SendLen = 16;

            bool res = TransmitToCard();
            string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
            if (state == "91 00")
            {
                return true;
            }
            else
            {
                string stmes = GetErrorMessage(RecvBuff[1]);
                return false;
            }
        }

        public bool DeleteFile(byte fileno)
        {
            // The file number is the single data byte, and success is TransmitToCard's verdict on
            // the reply.
            byte[] b = new byte[] { 0x90, 0xdf, 0x00, 0x00, 0x01, fileno, 0x00 };
            CopyToSendBuff(b);
            return TransmitToCard();
        }

        /// <summary>
        /// To read a value from a value file
        /// </summary>
        /// <param name="fileno"></param>
        public int GetValue(byte fileno)
        {
            try
            {
                byte[] b = new byte[] { 0x90, 0x6c, 0x00, 0x00, 0x01, fileno, 0x00 };
                CopyToSendBuff(b);
                bool res = TransmitToCard();
                if (res)
                {
                    // The status text 91 00 (five characters) is cut off, and the remaining four
                    // bytes are reversed into one hex number: e8 03 00 00 91 00 gives 000003e8,
                    // that is 0x3E8 = 1000.
                    string state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                    if (state.EndsWith("91 00"))
                    {
                        state = state.Substring(0, state.Length - 5);
                        string[] sword = SplitInGroups(state, 2);
                        string sword2 = sword[3] + sword[2] + sword[1] + sword[0];
                        return HexConverter.HexToInt(sword2);
                    }
                }
                // Failure and exceptions both return 0, the same as a stored value of zero.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// To increase the content in a value file.
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="creditValue"></param>
        /// <returns></returns>
        public bool Credit(byte fileno, int creditValue)
        {
            // Negative amounts return false without sending anything.
            if (creditValue >= 0)
            {
                // The round trip through text gives back the same integer. ConvertIntToHex8's
                // eight digits are then split into four bytes and sent in reverse, so 000003E8 for
                // 1000 goes out as E8 03 00 00; Lc 5 is the file number plus these four.
                string s = creditValue.ToString();
                int stf = Convert.ToInt32(s);
                s = HexConverter.ConvertIntToHex8(stf);
                string[] sword = SplitInGroups(s, 2);
                byte[] credit = new byte[4];

                for (int i = 0; i < 4; i++)
                {
                    credit[i] = HexConverter.ConvertHexToByte(sword[i]);
                }
                byte[] Param = new byte[] { 0x90, 0x0c, 0x00, 0x00, 0x05, fileno, credit[3], credit[2], credit[1], credit[0], 0x00 };
                CopyToSendBuff(Param);
                return TransmitToCard();
            }
            else
                return false;
        }

        /// <summary>
        /// To decrease the content  in a value file
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="debitValue"></param>
        /// <returns></returns>
        public bool Debit(byte fileno, int debitValue)
        {
            if (debitValue >= 0)
            {
                string s = debitValue.ToString();
                int stf = Convert.ToInt32(s);
                s = HexConverter.ConvertIntToHex8(stf);
                string[] sword = SplitInGroups(s, 2);
                byte[] credit = new byte[4];

                for (int i = 0; i < 4; i++)
                {
                    credit[i] = HexConverter.ConvertHexToByte(sword[i]);
                }
                // Same layout as Credit under INS 0xDC: the file number, then the amount least
                // significant first.
                byte[] Param = new byte[] { 0x90, 0xdc, 0x00, 0x00, 0x05, fileno, credit[3], credit[2], credit[1], credit[0], 0x00 };

                CopyToSendBuff(Param);
                return TransmitToCard();
            }
            else
                return false;
        }

        /// <summary>
        /// To increase the content in a value file by a limited credit.
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="limitedCredit"></param>
        /// <returns></returns>
        public bool LimitedCredit(byte fileno, int limitedCredit)
        {
            if (limitedCredit >= 0)
            {
                string s = limitedCredit.ToString();
                int stf = Convert.ToInt32(s);
                s = HexConverter.ConvertIntToHex8(stf);
                string[] sword = SplitInGroups(s, 2);
                byte[] credit = new byte[4];

                for (int i = 0; i < 4; i++)
                {
                    credit[i] = HexConverter.ConvertHexToByte(sword[i]);
                }
                // Same layout as Credit under INS 0x1C.
                byte[] Param = new byte[] { 0x90, 0x1c, 0x00, 0x00, 0x05, fileno, credit[3], credit[2], credit[1], credit[0], 0x00 };
                CopyToSendBuff(Param);
                return TransmitToCard();
            }
            return false;
        }

        /// <summary>
        /// To write data to a record file
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="offset"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool WriteRecord(byte fileno, byte offset, string text)
        {
            // Throws ReaderException when no connection is open.
            if (connectedToCard == true)
            {
                ClearBuffers();
                // The first frame holds at most 47 text bytes and each continuation frame 58, so a
                // 150-character text goes out as 47, then 58, then 45.
                byte minlenGBT = 47;
                byte maxlenGBT = 58;

                SendBuff[0] = 0x90;
                SendBuff[1] = 0x3B;
                SendBuff[2] = 0x00;
                SendBuff[3] = 0x00;

                byte apduLength;
                //define inputtext length .
                if (text.Length > minlenGBT)
                {
                    apduLength = (byte)(7 + minlenGBT);
                }
                else
                {
                    apduLength = (byte)(7 + text.Length);
                }

                // Lc is the seven parameter bytes plus the first frame's text length, 54 at most.
                SendBuff[4] = apduLength;
                SendBuff[5] = fileno;

                // Offset and total text length each go out as three bytes, least significant
                // first. The length is that of the whole text even when it spans several frames.
                string ss2 = HexConverter.ConvertIntToHex6(offset);
                string[] sword = SplitInGroups(ss2, 2);
                SendBuff[6] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[7] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[8] = HexConverter.ConvertHexToByte(sword[0]);

                int iSize = text.Length;
                string ss1 = HexConverter.ConvertIntToHex6(iSize);
                sword = SplitInGroups(ss1, 2);
                SendBuff[9] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[10] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[11] = HexConverter.ConvertHexToByte(sword[0]);

                for (int i = 0; i < text.Length; i++)
                {
                    if (i > minlenGBT - 1)
                    {
                        break;
                    }

                    // Each character is cast to a byte, which keeps only its low eight bits.
                    SendBuff[12 + i] = (byte)text[i];
                }

                if (text.Length > minlenGBT)
                {
                    // 13 + n counts five header bytes, seven parameter bytes, n text bytes and one
                    // final byte that is not written here.
                    SendLen = 13 + minlenGBT;
                }
                else
                {
                    SendLen = 13 + text.Length;
                }

                RecvLen = 2;
                bool res = TransmitToCard();

                if (res == true)
                {
                    byte MoreThanCommand = maxlenGBT;
                    string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
                    if (text.Length > minlenGBT)
                    {
                        string textdata = text.Substring((int)minlenGBT, text.Length - minlenGBT);
                        // loop is the ceiling of the remaining length over 58: 103 remaining
                        // characters give (103 + 57) / 58 = 2 frames.
                        int loop = (textdata.Length + MoreThanCommand - 1) / MoreThanCommand;

                        for (int j = 0; j < loop; j++)
                        {
                            ClearBuffers();
                            // A continuation frame is the byte 0xAF followed by up to 58 text
                            // bytes, without the 90 command wrapper.
                            SendBuff[0] = ST_ADDITIONAL_FRAME;
                            for (int i = 0; i < textdata.Length; i++)
                            {
                                // Indexes 0-58 are copied, but SendLen stops at 1 + 58, so the
                                // 59th byte is not sent. textdata is then shortened by 58, so that
                                // byte opens the next frame.
                                if (i > MoreThanCommand)
                                {
                                    this.SendLen = 1 + MoreThanCommand;
                                    break;
                                }
                                this.SendBuff[1 + i] = (byte)textdata[i];
                                this.SendLen = 1 + textdata.Length;
                            }

                            res = TransmitToCard();

                            if (res == true)
                            {
                                state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                                // A one-byte 00 reply ends the continuation early.
                                if (state == "00") break;
                            }

                            if (textdata.Length > MoreThanCommand)
                            {
                                textdata = textdata.Substring((int)MoreThanCommand, textdata.Length - MoreThanCommand);
                            }

                        }
                    }
                    // true is returned once the first frame has succeeded, whatever the
                    // continuation frames reported.
                    return true;
                }
                return false;
            }
            else
                throw new ReaderException("Fail Authentication");
        }

        /// <summary>
        /// To read data from a record file
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public string ReadRecord(byte fileno, byte offset, byte length, bool ascii)
        {
            // Throws ReaderException when no connection is open.
            if (connectedToCard == true)
            {
                ClearBuffers();

                SendBuff[0] = 0x90;
                SendBuff[1] = 0xBB;
                SendBuff[2] = 0x00;
                SendBuff[3] = 0x00;
                SendBuff[4] = 0x07;
                SendBuff[5] = fileno;

                // Offset and length go out as three bytes, least significant first; as both are
                // bytes, only values up to 255 can be asked for.
                string ss2 = HexConverter.ConvertIntToHex6(offset);
                string[] sword = SplitInGroups(ss2, 2);
                SendBuff[6] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[7] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[8] = HexConverter.ConvertHexToByte(sword[0]);

                string ss1 = HexConverter.ConvertIntToHex6(length);
                sword = SplitInGroups(ss1, 2);
                SendBuff[9] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[10] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[11] = HexConverter.ConvertHexToByte(sword[0]);

                SendBuff[12] = 0x00;
                SendLen = 13;
                RecvLen = 2;
                bool res = TransmitToCard();

                // The data text is every reply byte but the last two, lowercase and
                // space-separated, and state is those last two bytes.
                string result = BitConverter.ToString(RecvBuff, 0, RecvLen - 2).Replace("-", " ").ToLower();
                string state = BitConverter.ToString(RecvBuff, RecvLen - 2, 2).Replace("-", " ").ToLower();

                string res_ = result;

                if (res == true)
                {
                    if (RecvLen > 2)
                    {
                        // On 91 af the continuation command is sent for as long as the reply's
                        // last byte is 0xAF, and each further frame's data is appended unless it
                        // begins with 91.
                        if (state == "91 af")
                        {
                            while (RecvBuff[RecvLen - 1] == ST_ADDITIONAL_FRAME)
                            {

                                ClearBuffers();

                                SendBuff[0] = 0x90;
                                SendBuff[1] = 0xAF;
                                SendBuff[2] = 0x00;
                                SendBuff[3] = 0x00;
                                SendBuff[4] = 0x00;
                                SendLen = 5;

                                res = TransmitToCard();

                                if (res == true)
                                {
                                    string test = BitConverter.ToString(RecvBuff, 0, RecvLen - 2).Replace("-", " ").ToLower();

                                    if (!test.StartsWith("91"))
                                    {
                                        result = result + " " + test;
                                    }
                                }
                            }
                        }
                        // The collected data is returned as hex text; the ascii flag does not
                        // change it.
                        return result;
                    }
                    else
                    {
                        // (0x91: 0x1c) IllegalCommand_Error; 
                        // (0x91: 0x9d) Permaission_Denied; 
                        // (0x91: 0x7e) CommandLen_Error; 
                        // (0x91: 0xbe) Length_Error; 
                        string stmes = GetErrorMessage(RecvBuff[1]);
                        // A status-only reply returns GetErrorMessage's text in place of data, so
                        // a bare 91 00 gives the text held for 0x00 rather than an empty string.
                        return stmes;
                    }
                }
                // A failed first exchange returns the four-character text null, not a null
                // reference.
                return "null";
            }
            else
                throw new ReaderException("Fail Authentication");
        }

        public bool ClearRecordFile(byte fileno)
        {
            // The file number is the only data byte, and the result is TransmitToCard's verdict.
            byte[] b = new byte[] { 0x90, 0xeb, 0x00, 0x00, 0x01, fileno, 0x00 };
            CopyToSendBuff(b);
            return TransmitToCard();
        }

        /// <summary>
        /// Commit Transaction
        /// Detail: Command  is  used  only  if  in  thepreceding cground cCredit cor  cLimitedCredit  command  the optional   byte   <EnableTMC>   was   set   for   the cTransaction  cMAC  functionality.
        /// Command structure:
        ///     1) Command code: "90 C7 00 00 00"
        /// </summary>
        /// <returns></returns>
        public bool CommitTransaction()
        {
            try
            {
                // Unlike WriteData or ReadData, a missing connection returns false instead of
                // throwing, and any exception also becomes false.
                if (connectedToCard)
                {
                    ClearBuffers();
                    SendBuff[0] = 0x90;
                    SendBuff[1] = 0xC7;
                    SendBuff[2] = 0x00;
                    SendBuff[3] = 0x00;
                    SendBuff[4] = 0x00;
                    SendLen = 5;
                    return TransmitToCard();
                }
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// To abort  all  preceding  (errored)  value file manipulations since the last validate transaction.
        /// Command structure:
        ///     1) Command code: "90 A7 00 00 00"
        /// </summary>
        /// <returns></returns>
        public bool AbortTransaction()
        {
            try
            {
                // Uses the same guard and error handling as CommitTransaction, with INS 0xA7.
                if (connectedToCard)
                {
                    ClearBuffers();
                    SendBuff[0] = 0x90;
                    SendBuff[1] = 0xA7;
                    SendBuff[2] = 0x00;
                    SendBuff[3] = 0x00;
                    SendBuff[4] = 0x00;
                    SendLen = 5;
                    return TransmitToCard();
                }
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// To write data to a standard file or backup file.
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="offset"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool WriteData(byte fileno, int offset, string text)
        {
            // Uses the same framing as WriteRecord, with INS 0x3D and an int offset: 47 text bytes
            // in the first frame and 58 in each continuation frame.
            if (connectedToCard == true)
            {
                ClearBuffers();
                byte minlenGBT = 47;
                byte maxlenGBT = 58;

                SendBuff[0] = 0x90;
                SendBuff[1] = 0x3D;
                SendBuff[2] = 0x00;
                SendBuff[3] = 0x00;

                byte apduLength;
                //define inputtext length .
                if (text.Length > minlenGBT)
                {
                    apduLength = (byte)(7 + minlenGBT);
                }
                else
                {
                    apduLength = (byte)(7 + text.Length);
                }

                SendBuff[4] = apduLength;
                SendBuff[5] = fileno;

                // The offset is read from the end of the six-digit hex text and sent least
                // significant first, so 300 as 00012C becomes 2C 01 00.
                string ss2 = HexConverter.ConvertIntToHex6(offset);
                string[] sword = SplitInGroups(ss2, 2);
                SendBuff[6] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[7] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[8] = HexConverter.ConvertHexToByte(sword[0]);

                int iSize = text.Length;
                string ss1 = HexConverter.ConvertIntToHex6(iSize);
                sword = SplitInGroups(ss1, 2);
                SendBuff[9] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[10] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[11] = HexConverter.ConvertHexToByte(sword[0]);

                for (int i = 0; i < text.Length; i++)
                {
                    if (i > minlenGBT - 1)
                    {
                        break;
                    }

                    SendBuff[12 + i] = (byte)text[i];
                }

                if (text.Length > minlenGBT)
                {
                    SendLen = 13 + minlenGBT;
                }
                else
                {
                    SendLen = 13 + text.Length;
                }

                RecvLen = 2;
                bool res = TransmitToCard();

                if (res == true)
                {
                    byte MoreThanCommand = maxlenGBT;
                    string state = BitConverter.ToString(RecvBuff, 0, 2).Replace("-", " ").ToLower();
                    if (text.Length > minlenGBT)
                    {
                        string textdata = text.Substring((int)minlenGBT, text.Length - minlenGBT);
                        int loop = (textdata.Length + MoreThanCommand - 1) / MoreThanCommand;

                        for (int j = 0; j < loop; j++)
                        {
                            ClearBuffers();
                            SendBuff[0] = ST_ADDITIONAL_FRAME;
                            for (int i = 0; i < textdata.Length; i++)
                            {
                                if (i > MoreThanCommand)
                                {
                                    this.SendLen = 1 + MoreThanCommand;
                                    break;
                                }
                                this.SendBuff[1 + i] = (byte)textdata[i];
                                this.SendLen = 1 + textdata.Length;
                            }

                            res = TransmitToCard();

                            if (res == true)
                            {
                                state = BitConverter.ToString(RecvBuff, 0, RecvLen).Replace("-", " ").ToLower();
                                if (state == "00") break;
                            }

                            if (textdata.Length > MoreThanCommand)
                            {
                                textdata = textdata.Substring((int)MoreThanCommand, textdata.Length - MoreThanCommand);
                            }

                        }
                    }
                    // As in WriteRecord, true only means that the first frame succeeded.
                    return true;
                }
                return false;
            }
            else
                throw new ReaderException("Fail Authentication");
        }

        /// <summary>
        /// To read data from a standard file or a backup file.
        /// </summary>
        /// <param name="fileno"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public string ReadData(byte fileno, byte offset, byte length, bool ascii)
        {
            // Same exchange as ReadRecord with INS 0xBD, except that data and state are derived
            // only after a successful first exchange.
            if (connectedToCard == true)
            {
                ClearBuffers();

                SendBuff[0] = 0x90;
                SendBuff[1] = 0xBD;
                SendBuff[2] = 0x00;
                SendBuff[3] = 0x00;
                SendBuff[4] = 0x07;
                SendBuff[5] = fileno;

                string ss2 = HexConverter.ConvertIntToHex6(offset);
                string[] sword = SplitInGroups(ss2, 2);
                SendBuff[6] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[7] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[8] = HexConverter.ConvertHexToByte(sword[0]);

                string ss1 = HexConverter.ConvertIntToHex6(length);
                sword = SplitInGroups(ss1, 2);
                SendBuff[9] = HexConverter.ConvertHexToByte(sword[2]);
                SendBuff[10] = HexConverter.ConvertHexToByte(sword[1]);
                SendBuff[11] = HexConverter.ConvertHexToByte(sword[0]);
                SendBuff[12] = 0x00;
                SendLen = 13;
                RecvLen = 2;


                bool res = TransmitToCard();

                if (res == true)
                {
                    string result = BitConverter.ToString(RecvBuff, 0, RecvLen - 2).Replace("-", " ").ToLower();
                    string state = BitConverter.ToString(RecvBuff, RecvLen - 2, 2).Replace("-", " ").ToLower();

                    string res_ = result;

                    if (RecvLen > 2)
                    {
                        if (state == "91 af")
                        {
                            while (RecvBuff[RecvLen - 1] == ST_ADDITIONAL_FRAME)
                            {

                                ClearBuffers();

                                SendBuff[0] = 0x90;
                                SendBuff[1] = 0xAF;
                                SendBuff[2] = 0x00;
                                SendBuff[3] = 0x00;
                                SendBuff[4] = 0x00;
                                SendLen = 5;

                                res = TransmitToCard();

                                if (res == true)
                                {
                                    string test = BitConverter.ToString(RecvBuff, 0, RecvLen - 2).Replace("-", " ").ToLower();
                                    if (!test.StartsWith("91"))
                                    {
                                        result = result + " " + test;
                                    }
                                }
                            }
                        }
                        return result;
                    }
                    else
                    {
                        // (0x91: 0x1c) IllegalCommand_Error; 
                        // (0x91: 0x9d) Permaission_Denied; 
                        // (0x91: 0x7e) CommandLen_Error; 
                        // (0x91: 0xbe) Length_Error; 
                        string stmes = GetErrorMessage(RecvBuff[1]);
                        return stmes;
                    }
                }
                // A failed first exchange gives the text null, as in ReadRecord.
                return "null";
            }
            else
                throw new ReaderException("Fail Authentication");
        }

        /// <summary>
        /// Authenticates with the PICC master key and formats the card.
        /// </summary>
        public bool FormatPicc(byte[] piccMasterKey)
        {
            // && short-circuits, so authentication runs only after the selection succeeds. It uses
            // key number 0 on the DES path, and the format command goes out only if both steps
            // pass.
            bool res = SelectPiccApplication() && Authentication(piccMasterKey, 0x00, false);
            if (res)
            {
                byte[] b = new byte[] { 0x90, 0xfc, 0x00, 0x00, 0x00 };
                CopyToSendBuff(b);
                res = TransmitToCard();
                return res;
            }
            return false;
        }

        public string[] SplitInGroups(string original, int size)
        {
            // Spaces are removed first, so 12 34 5 and 12345 both give [12, 34] for size 2. A
            // trailing group shorter than size is dropped, and size 0 throws on the division.
            original = original.Replace(" ", "");
            var parts = new string[original.Length / size];
            var j = 0;
            var len = original.Length;
            var l = 0;
            while (len - j >= size)
            {

                parts[l] = original.Substring(j, size);
                j += size;
                l++;
            }
            return parts;
        }

        private byte[] XorBlocks(byte[] b1, byte[] b2)
        {
            // Always produces eight bytes from the first eight bytes of each input; an input
            // shorter than eight makes the indexing throw.
            byte[] result = new byte[8];
            for (int i = 0; i <= 7; i++)
            {

                result[i] = (byte)(b1[i] ^ b2[i]);
            }
            return result;
        }

        public byte[] StringToByte(string hexWithSpaces)
        {
            string hex = hexWithSpaces.Replace(" ", "");
            // Parses two hex digits at every even index, so 0A FF gives {0x0A, 0xFF}; text with an
            // odd digit count throws on the last Substring.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        public byte[] RotateLeft(byte[] source)
        {
            // Moves the first byte to the end, so 01 02 03 becomes 02 03 01; an empty array stays
            // empty.
            return source.Skip(1).Concat(source.Take(1)).ToArray();
        }

        /// <summary>
        /// Request /Response Processing
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private string GetErrorMessage(int code)
        {
            // Maps a status byte to the text kept in returnState and in callers' messages; codes
            // without a case give an empty string.
            switch (code)
            {
                case ST_SUCCESS:;           //0x00
                    return "Status code returned by DESFire";
                case ST_NO_CHANGES:;        //0x0C
                    return "ST_NO_CHANGES";
                case ST_OUT_OF_MEMORY:;     //0x0E
                    return "Insufficient NV-Memory to complete command";
                case ST_ILLEGAL_COMMAND:;   //0x1C
                    return "Command code not supported";
                case ST_INTEGRITY_ERROR:;   //0x1E
                    return "CRC or MAC does not match data";
                case ST_KEY_NOT_EXIST:;     //0x40
                    return "Invalid key number specified";
                case ST_WRONG_COMMAND_LEN:;  //0x7E
                    return "Length of command string invalid";
                case ST_PERMISSION_DENIED:;  //0x9D
                    return "Not allow the requested command";
                case ST_INCORRECT_PARAM:;   //0x9E
                    return "Value of the parameter invalid";
                case ST_APP_NOT_FOUND:;     //0xA0
                    return "Requested AID not present on PICC";
                case ST_APPL_INTEGRITY_ERROR:;  //0xA1
                    return "Unrecoverable error within application";
                case ST_AUTHENTICATION_ERROR:;  //0xAE
                    return "Authentication status does not allow the requested command";
                case ST_ADDITIONAL_FRAME:;   //0xAF
                    return "Additional data frame is expected to be sent";
                case ST_BOUNDARY_ERROR:;     //0xBE
                    return "Out of boundary";
                case ST_PICC_INTEGRITY_ERROR:;  //0xC1
                    return "Unrecoverable error within PICC";
                case ST_COMMAND_ABORTED:;    //0xCA
                    return "Previous Command was not fully completed";
                case ST_PICC_DISABLED_ERROR: //0xCD
                    return "PICC was disabled by an unrecoverable error";
                case ST_COUNT_ERROR:         //0xCE
                    return "Number of Applications limited to 28";
                case ST_DUPLICATE_ERROR:     //0xDE
                    return "File or application already exists";
                case ST_EEPROM_ERROR:        //0xEE
                    return "Could not complete NV-write operation due to loss of power";
                case ST_FILE_NOT_FOUND:      //0xF0
                    return "Specified file number does not exist";
                case ST_FILE_INTEGRITY_ERROR://0xF1
                    return "Unrecoverable error within file";

                default:
                    return "";
            }
        }
    }
}
