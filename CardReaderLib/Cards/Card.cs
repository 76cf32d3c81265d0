/*
 * Base class for a card reached through the PC/SC smart-card calls that SCard wraps. It
 * establishes and releases a context, connects to the card in a named reader, reads the UID, and
 * keeps shared send and receive buffers for subclasses. EstablishContext must succeed before
 * ConnectToCard, because the connect call uses the context handle it fills in. GetcardUID
 * transmits only while IsConnected is true. Subclasses set cardAtr so that IsTypeOfCard can
 * compare an answer-to-reset against it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CardReaderLib.ReaderExceptions;

namespace CardReaderLib.Cards
{
    public class Card
    {
        //Fields
        protected byte[] cardAtr;
        /// <summary>
        /// SendLen and RecvLen track how much of each buffer is in use, and ClearBuffers relies on
        /// both values.
        /// </summary>
        protected byte[] SendBuff = new byte[263];
        protected int SendLen;
        protected byte[] RecvBuff = new byte[2048];
        protected int RecvLen;
        protected int nBytesRet;
        protected int reqType;
        protected int Aprotocol;
        protected int dwProtocol;
        protected int cbPciLength;
        protected int retCode;
        protected string readername = "";
        protected int hCard;
        /// <summary>
        /// This field is public, so a context handle can also be supplied from outside instead of
        /// through EstablishContext.
        /// </summary>
        public int hContext;
        protected int Protocol;
        protected SCard sCard = new SCard();
        protected bool connectedToCard = false;
        protected bool connActive = false;
        protected string cardUID = "";
        protected SCardStatic.SCARD_IO_REQUEST pioSendRequest;
        protected ReaderExceptions.ReaderError readerError;
        protected APDU.APDUCommand apduCommand;
        protected Card.CardTypes cardType;

        //Constructor
        public Card(string readername)
        {
            this.readername = readername;
            readerError = new CardReaderLib.ReaderExceptions.ReaderError();
        }


        /// <summary>
        /// Leaves readername empty and readerError null.
        /// </summary>
        public Card()
        {
        }

        //Properties

        public int HCard { get => hCard; set => hCard = value; }
        public string CardUid { get => cardUID; set => cardUID = value; }
        public bool IsConnected { get { return connectedToCard; } set { connectedToCard = value; } }

        //enums
        public enum CardTypes
        {
            MifareClassic = 1,
            MifareDesfire
        };

        //Methods

        public bool IsTypeOfCard(byte[] atr)
        {
            // Compares only the first cardAtr.Length bytes, so extra bytes in atr are ignored and
            // a shorter atr throws. A subclass must set cardAtr first.
            for (int i = 0; i < cardAtr.Length; i++)
            {

                if (atr[i] != cardAtr[i])
                {
                    return false;
                };
            };
            return true;
        }

        public string GetcardUID()
        {
            if (connectedToCard)
            {
                byte[] RecvUIDBuff = new byte[256];

                SCardStatic.SCARD_IO_REQUEST sendPci = new SCardStatic.SCARD_IO_REQUEST();

                sendPci.dwProtocol = 2;
                sendPci.cbPciLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SCardStatic.SCARD_IO_REQUEST));


                byte[] UIDCommand = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
                int RecvUIDLen = RecvUIDBuff.Length;


                // RecvUIDLen goes in as the buffer size and comes back as the number of bytes
                // received.
                int AnswerCode = sCard.SCardTransmit(hCard, ref sendPci, ref UIDCommand[0], UIDCommand.Length, ref sendPci, ref RecvUIDBuff[0], ref RecvUIDLen);

                if (AnswerCode != SCardStatic.SCARD_S_SUCCESS)
                {
                    string Statusmsg = SCardStatic.GetScardErrMsg(AnswerCode);
                    cardUID = "";
                    throw new ReaderException("Reading the card UID failed. " + Statusmsg);
                }
                else
                {
                    // The last two received bytes are the ISO 7816 status word and are dropped.
                    // The rest becomes lowercase hex with no separators; for example, six bytes 04
                    // A1 B2 C3 90 00 give "04a1b2c3".
                    cardUID = BitConverter.ToString(RecvUIDBuff.Take(RecvUIDLen - 2).ToArray()).Replace("-", string.Empty).ToLower();
                }
            }
            else
            {
                // Without a connection no command is sent, the stored UID is cleared, and an
                // exception is thrown.
                cardUID = "";
                throw new ReaderException("No connection to card.");
            }
            return cardUID;
        }


        public bool ConnectToCard()
        {
            // The flag is raised before the connect call and lowered again if the call fails, so
            // it ends true only on success.
            this.connectedToCard = true;
            retCode = sCard.SCardConnect(hContext, readername, 2, 3, ref hCard, ref Protocol);

            if (retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                this.connectedToCard = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zeroes the first SendLen bytes of SendBuff and, within that range, the first RecvLen
        /// bytes of RecvBuff. It then writes 144 into RecvBuff[0] if that index was in range. Bytes
        /// beyond the previous SendLen are left as they were.
        /// </summary>
        protected void ClearBuffers()
        {
            for (long Inx = 0; Inx <= SendLen - 1; Inx++)
            {
                if (Inx < RecvLen)
                {
                    RecvBuff[Inx] = 0;

                    if (Inx == 0)
                        RecvBuff[0] = 144;
                }
                SendBuff[Inx] = 0;
            }
        }

        /// <summary>
        /// Clears the buffers using the previous SendLen before copying, then records the new
        /// length. The returned length is cast to byte, so 260 would come back as 4. An array
        /// longer than SendBuff throws.
        /// </summary>
        protected byte CopyToSendBuff(byte[] array)
        {
            ClearBuffers();
            for (int i = 0; i < array.Length; i++)
            {
                SendBuff[i] = array[i];
            }
            SendLen = array.Length;

            return (byte)array.Length;
        }

        public bool EstablishContext()
        {
            // On success hContext holds the new context; on failure connActive is cleared.
            retCode = sCard.SCardEstablishContext((int)SCardStatic.SCardScope.SCARD_SCOPE_SYSTEM, 0, 0, ref hContext);

            if (retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                this.connActive = false;
                return false;
            }
            return true;
        }

        public bool ReleaseContext()
        {
            retCode = sCard.SCardReleaseContext(hContext);

            if (retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                this.connActive = true;
                return false;
            }
            return true;
        }
    }
}
