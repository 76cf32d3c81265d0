/*
 * Holds the fields of a command APDU (CLA, INS, P1, P2, Lc, data, Le) and serializes them into the
 * byte arrays sent to a card reader. Callers fill the fields through the constructor or
 * properties, then call one of two builders. GetLoadKeyCommand writes the five header bytes, then
 * all data bytes, then an optional Le byte. GetAuthenticationCommand places the block number and
 * key type among the first three data bytes. Both builders throw ReaderException when data is
 * null.
 */
using static CardReaderLib.Cards.MifareClassic;
using CardReaderLib.ReaderExceptions;

namespace CardReaderLib.APDU
{
    public class CommandBytes
    {
        private byte cla = 0x00;//CLA类
        private byte ins = 0x00;//INS类
        private byte p1 = 0x00; //P1类
        private byte p2 = 0x00;//P2类
        private byte lc = 0x00; //DataLength类
        /// <summary>
        /// Stays null until set; both builders need it non-null before they can size their output.
        /// </summary>
        private byte[] data = null;//Data类
        /// <summary>
        /// Zero means no Le byte is appended; any nonzero value adds one trailing byte.
        /// </summary>
        private byte le = 0x00;//Le类

        public CommandBytes()
        {

        }

        public CommandBytes(byte cla, byte ins, byte p1, byte p2, byte lc, byte[] data, byte le)
        {
            this.cla = cla;
            this.ins = ins;
            this.p1 = p1;
            this.p2 = p2;
            this.data = data;
            this.lc = lc;
            this.le = le;
        }

        public byte Cla
        {
            get
            {
                return cla;
            }

            set
            {
                cla = value;
            }
        }

        public byte Ins
        {
            get
            {
                return ins;
            }

            set
            {
                ins = value;
            }
        }

        public byte P1
        {
            get
            {
                return p1;
            }

            set
            {
                p1 = value;
            }
        }

        public byte P2
        {
            get
            {
                return p2;
            }

            set
            {
                p2 = value;
            }
        }

        public byte Lc
        {
            get
            {
                return lc;
            }

            set
            {
                lc = value;
            }
        }

        public byte[] Data
        {
            get
            {
                return data;
            }

            set
            {
                data = value;
            }
        }

        public byte Le
        {
            get
            {
                return le;
            }

            set
            {
                le = value;
            }
        }

        /// <summary>
        /// Output length is 5 plus the data length, plus 1 when Le is nonzero; for example, 6 data
        /// bytes with Le 0 give 11 bytes. Lc is copied as stored and is not derived from the data
        /// length.
        /// </summary>
        public byte[] GetLoadKeyCommand()
        {
            try
            {
                if (data == null)
                {
                    throw new ReaderException("Load key failed. Command Data is null.");
                }

                byte[] cmd;

                int dataLen = data.Length;
                int i_cmd = 5;
                if (Le > 0)
                {
                    //要求响应数据的预期长度
                    i_cmd = 6;
                }

                cmd = new byte[i_cmd + dataLen];
                cmd[0] = cla;
                cmd[1] = ins;
                cmd[2] = p1;
                cmd[3] = p2;
                cmd[4] = lc;

                int i_data = 5;
                // This local shadows the le field and holds the index just past the data, which is
                // where the field's Le byte goes.
                int le = i_data + dataLen;

                //装配data数据
                for (int i = i_data; i < le; i++)
                {
                    cmd[i] = data[i - i_data];
                }

                if (this.le > 0)
                {
                    //要求响应数据的预期长度
                    cmd[le] = this.le;
                }

                return cmd;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the header, then data[0], data[1], block, key type and data[2] at indexes 5 to 9,
        /// and Le at index 10 when it is nonzero. Data must hold at least three bytes, or indexing
        /// it fails.
        /// </summary>
        public virtual byte[] GetAuthenticationCommand(byte block, KeyType keyType)
        {
            if (data == null)
            {
                throw new ReaderException("Authentication failed. Command Data is null.");
            }
            byte[] cmd;
            int dataLen = data.Length;
            int i_cmd = 5;
            if (le > 0)
            {
                //要求响应数据的预期长度
                i_cmd = 6;
            }

            // The extra 2 slots hold the block and key type; with three data bytes this comes to
            // 10 bytes, or 11 when Le is nonzero.
            cmd = new byte[i_cmd + dataLen + 2];
            cmd[0] = cla;
            cmd[1] = ins;
            cmd[2] = p1;
            cmd[3] = p2;
            cmd[4] = lc;

            cmd[5] = data[0];
            cmd[6] = data[1];
            cmd[7] = block;
            // The key type is written as its underlying numeric value.
            cmd[8] = (byte)keyType;
            cmd[9] = data[2];
            if (this.le > 0)
            {
                //要求响应数据的预期长度
                cmd[10] = this.le;
            }

            return cmd;
        }
    }
}
