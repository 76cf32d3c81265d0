/*
 * Holds two CommandBytes templates, one for loading a key and one for authenticating. It fills
 * their header fields either from separate bytes or from a comma-separated hex string, and gets
 * the final byte sequence back from CommandBytes. A caller sets a template first and then calls
 * GetLoadKeyCommand or GetAuthenticationCommand. Both read whatever the template holds at that
 * moment, so a later Set call changes every command built after it.
 */
using System;
using CardReaderLib;
using CardReaderLib.Cards;

namespace CardReaderLib.APDU
{
    public class APDUCommand
    {
        /// <summary>
        /// Both templates start as fresh CommandBytes, so the setters can write into them without
        /// any constructor argument. The two-argument constructor replaces them by reference.
        /// </summary>
        private CommandBytes loadKey = new CommandBytes();
        private CommandBytes authentication = new CommandBytes();

        public APDUCommand()
        {

        }
        public APDUCommand(CommandBytes loadkey, CommandBytes authentication)
        {
            this.loadKey = loadkey;
            this.authentication = authentication;
        }

        public void SetLoadKeyCommand(byte cla, byte ins, byte p1, byte p2, byte lc, byte le)
        {
            loadKey.Cla = cla;
            loadKey.Ins = ins;
            loadKey.P1 = p1;
            loadKey.P2 = p2;
            loadKey.Le = le;
            loadKey.Lc = lc;
        }

        public CommandBytes LoadKey
        {
            get { return loadKey; }
            set { loadKey = value;}
        }

        public CommandBytes Authentication
        {
            get { return authentication;}
            set { authentication = value;}
        } 

        /// <summary>
        /// Expects at least five comma-separated hex fields (Cla, Ins, P1, P2, Lc) and an optional
        /// sixth for Le. Fewer fields throw an index exception; otherwise the result is always
        /// true. For example, "0x0A, 0x0B, 0x0C, 0x0D, 0x06" sets Cla to 0x0A through Lc to 0x06
        /// and leaves Le as it was.
        /// </summary>
        public Boolean SetLoadKeyCommand(String sCommand)
        {
            sCommand = sCommand.Replace(" ", "");
            // Only the lowercase prefix is removed, so a field written as 0X1F reaches the
            // converter unchanged.
            sCommand = sCommand.Replace("0x", "");

            String[] bytes = sCommand.Split(',');

            loadKey.Cla = HexConverter.ConvertHexToByte(bytes[0]);
            loadKey.Ins = HexConverter.ConvertHexToByte(bytes[1]);
            loadKey.P1 = HexConverter.ConvertHexToByte(bytes[2]);
            loadKey.P2 = HexConverter.ConvertHexToByte(bytes[3]);
            loadKey.Lc = HexConverter.ConvertHexToByte(bytes[4]);
            if (bytes.Length > 5)
            {
                loadKey.Le = HexConverter.ConvertHexToByte(bytes[5]);
            }
            return true;
        }

        public virtual byte[] GetLoadKeyCommand(byte[] key)
        {
            // The key is stored on the shared template, so it stays in loadKey.Data after the call
            // returns.
            loadKey.Data = key;
            return loadKey.GetLoadKeyCommand();
        }

        /// <summary>
        /// Needs at least eight fields: the five header bytes, then exactly three data bytes, with
        /// an optional ninth field for Le. The Data array is replaced on every call, and Le keeps
        /// its old value when the ninth field is absent.
        /// </summary>
        public Boolean SetAuthenticationCommand(String sCommand)
        {
            sCommand = sCommand.Replace(" ", "");
            sCommand = sCommand.Replace("0x", "");


            String[] bytes = sCommand.Split(',');

            authentication.Cla = HexConverter.ConvertHexToByte(bytes[0]);
            authentication.Ins = HexConverter.ConvertHexToByte(bytes[1]);
            authentication.P1 = HexConverter.ConvertHexToByte(bytes[2]);
            authentication.P2 = HexConverter.ConvertHexToByte(bytes[3]);
            authentication.Lc = HexConverter.ConvertHexToByte(bytes[4]);
            authentication.Data = new byte[3];
            authentication.Data[0] = HexConverter.ConvertHexToByte(bytes[5]);
            authentication.Data[1] = HexConverter.ConvertHexToByte(bytes[6]);
            authentication.Data[2] = HexConverter.ConvertHexToByte(bytes[7]);
            if (bytes.Length > 8)
            {
                authentication.Le = HexConverter.ConvertHexToByte(bytes[8]);
            }
            return true;
        }

        public virtual byte[] GetAuthenticationCommand(byte block, MifareClassic.KeyType keyType)
        {
            return authentication.GetAuthenticationCommand(block, keyType);
        }
    }
}
