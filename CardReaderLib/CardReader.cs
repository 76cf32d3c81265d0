/*
 * Wraps one named smart-card reader. A background thread polls its state through
 * SCard.SCardGetStatusChange and turns transitions into CardInserted, CardRemoved and
 * ReaderRemoved events. On insertion it connects through the shared Card object and picks a card
 * subtype from the ATR via GetCardType. While no serial number is known yet, it also matches the
 * reader's attributes against the DevicesInfo list to fill DeviceInfo. The Card object holds the
 * context handle given to the constructor and the card handle that GetCardType and
 * GetReaderAttribute read back. StopCardListener clears checkCardState, which ends the polling
 * loop after its current pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Xml.Serialization;
using CardReaderLib.APDU;
using CardReaderLib.Cards;
using CardReaderLib.ReaderExceptions;
using SCardStatic = CardReaderLib.SCardStatic;

namespace CardReaderLib
{
    [Serializable]
    public class CardReader : ICardReader
    {
        /// <summary>
        /// Raised on the listener thread when a card appears and connecting succeeds; the argument
        /// is a new CardReader for the same name and context with CardIsInserted set, not this
        /// instance.
        /// </summary>
        public event EventHandler<CardReader> CardInserted;

        /// <summary>
        /// Raised only when a card was previously recorded as inserted; the argument is a fresh
        /// CardReader with CardIsRemoved set.
        /// </summary>
        public event EventHandler<CardReader> CardRemoved;

        /// <summary>
        /// Raised when the status call reports ErrNoReadersAvailable after a state change, just
        /// before the listener is stopped.
        /// </summary>
        public event EventHandler<CardReader> ReaderRemoved;

        #region Standard

        /// <summary>
        /// The context handle is stored on the plain Card only; the Mifare instances receive
        /// handles later, in GetCardType, when a matching card is inserted.
        /// </summary>
        public CardReader(string name, int hContext)
        {
            readername = name;
            card = new Card(name);
            mfClassicCard = new MifareClassic(name);
            mfDesfirecard = new MifareDesfire(name);
            card.hContext = hContext;
            RdrState = new SCardStatic.SCARD_READERSTATE();
            RdrState.szReader = readername;
            readerError = new ReaderExceptions.ReaderError();
            information = new HardwareInformation();
        }

        /// <summary>
        /// Only readerError is created here; card stays null, so members that go through card need
        /// the other constructor.
        /// </summary>
        public CardReader()
        {
            readerError = new ReaderExceptions.ReaderError();
        }
        #endregion

        #region member variables

        /// <summary>
        /// Bit masks tested against dwEventState and dwCurrentState of the reader state, followed
        /// by return codes of SCardGetStatusChange that the listener loop compares against.
        /// </summary>
        private const uint StateChanged = 0x00000002;
        private const uint StateEmpty = 0x00000010;
        private const uint StatePresent = 0x00000020;
        private const uint ErrCancelled = 0x80100002;
        private const uint ErrTimeout = 0x8010000A;
        private const uint ErrNoReadersAvailable = 0x8010002E;
        /// <summary>
        /// Attribute identifiers passed to SCardGetAttrib by GetReaderAttribute; the serial number
        /// one also changes how the returned bytes are trimmed.
        /// </summary>
        private const uint AttrVendorName = 0x00010100;
        private const uint AttrVendorIfdSerialNo = 0x00010103;
        private const uint AttrDeviceFriendlyName = 0x7FFF0003;

        protected string readername = "";
        /// <summary>
        /// Loop condition of the listener thread; StartCardListener sets it and StopCardListener
        /// clears it.
        /// </summary>
        protected bool checkCardState = true;
        protected int retCode;
        [XmlElementAttribute(IsNullable = true)]
        protected Thread cardStatusThread;
        protected APDUCommand apduCommand;
        protected Card card;
        protected MifareClassic mfClassicCard;
        protected MifareDesfire mfDesfirecard;
        protected SCardStatic.SCARD_READERSTATE RdrState;
        protected SCardStatic.SCARD_IO_REQUEST pioSendRequest;
        private HardwareInformation information;
        /// <summary>
        /// Single-element array handed to SCardGetStatusChange; the call writes dwEventState into
        /// it and the loop copies that back into dwCurrentState.
        /// </summary>
        protected SCardStatic.SCARD_READERSTATE[] states = new SCardStatic.SCARD_READERSTATE[1];
        /// <summary>
        /// Set by ConnectToCard and read by GetReaderAttribute to decide whether attributes can be
        /// queried.
        /// </summary>
        protected bool connectedToCard = false;
        protected ReaderError readerError;
        protected SCard sCard = new SCard(); //register for card events (changes/insertion...etc)
        protected USBDeviceInfo deviceInfo = new USBDeviceInfo();
        /// <summary>
        /// Candidate devices supplied through the DevicesInfo setter and searched by
        /// GetUsbDeviceInformation.
        /// </summary>
        protected List<USBDeviceInfo> devicesInfo = new List<USBDeviceInfo>();
        protected bool readerConnected;
        private bool readerRemovedException = false;

        #endregion

        #region Properties

        public bool CardIsInserted { get; set; }

        public bool CardIsRemoved { get; set; }

        public bool ReaderIsConnected { get; set; }

        public bool ReaderIsRemoved { get; set; }

        /// <summary>
        /// Reads from the current card object, which GetCardType replaces on each insertion.
        /// </summary>
        public virtual string UID
        {
            get { return card.GetcardUID(); }
        }

        public virtual string Name { get { return readername; } }

        public APDUCommand APDUCommand
        {
            get { return apduCommand; }
            set { apduCommand = value; }
        }

        public virtual Card Card
        {
            get { return card; }
            set { card = value; }
        }

        public virtual MifareClassic MifareClassic
        {
            get { return mfClassicCard; }
            set { mfClassicCard = value; }
        }

        public virtual MifareDesfire MifareDesfire
        {
            get { return mfDesfirecard; }
            set { mfDesfirecard = value; }
        }

        public virtual HardwareInformation HardwareInformation
        {
            get { return information; }
            set { information = value; }
        }

        public virtual USBDeviceInfo DeviceInfo
        {
            get { return deviceInfo; }
            set { deviceInfo = value; }
        }

        /// <summary>
        /// The getter is private, so callers can only supply the list and only this class reads it.
        /// </summary>
        public virtual List<USBDeviceInfo> DevicesInfo
        {
            private get { return devicesInfo; }
            set { devicesInfo = value; }
        }

        public string ReaderName
        {
            get { return readername; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Starts a new thread for the listener loop and returns true once it has started;
        /// exceptions escaping the loop are caught inside that thread, so it then ends without
        /// notice. Returns false only if creating or starting the thread throws. Each call starts
        /// another thread and overwrites cardStatusThread.
        /// </summary>
        public bool StartCardListener()
        {
            bool retVal;
            try
            {
                checkCardState = true;
                cardStatusThread = new Thread(() =>
                {
                    try
                    {
                        CheckCardInsertedOrRemoved();
                    }
                    catch (Exception)
                    {
                        if (readerRemovedException)
                        {
                        }
                    }
                });
                cardStatusThread.Start();
                retVal = true;
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Clears checkCardState, then aborts and joins the thread only if it is in the Running
        /// state. Returns true whenever a thread was created, and false if the listener was never
        /// started or an exception occurred.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool StopCardListener()
        {
            try
            {
                checkCardState = false;
                if (cardStatusThread != null)
                {
                    if (cardStatusThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        cardStatusThread.Abort();
                        cardStatusThread.Join();
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in StopCardReaderListener(): " + ex);
                return false;
            }
        }

        /// <summary>
        /// The outcome is also kept in connectedToCard for GetReaderAttribute.
        /// </summary>
        protected bool ConnectToCard()
        {
            connectedToCard = card.ConnectToCard();
            return connectedToCard;
        }

        /// <summary>
        /// Both context calls delegate to the current card object, which GetCardType may have
        /// replaced with a subtype.
        /// </summary>
        public bool EstablishContext()
        {
            return card.EstablishContext();
        }

        public bool ReleaseContext()
        {
            return card.ReleaseContext();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Polls with a 200 ms timeout. The first call seeds states[0], starting from StateEmpty; a
        /// pass calls again when dwEventState is zero, and on a StateChanged event calls once more
        /// before deciding. Insertion is the edge where StatePresent is set in the event state but
        /// not in the current state; removal is StateEmpty while CardIsInserted is true. At the end
        /// of each pass, the event state without StateChanged becomes the current state, so the
        /// same transition is not reported twice.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void CheckCardInsertedOrRemoved()
        {
            uint numberOfReaders = 1;
            states[0] = new SCardStatic.SCARD_READERSTATE
            {
                szReader = readername,
                pvUserData = IntPtr.Zero,
                dwCurrentState = StateEmpty,
                dwEventState = 0,
                cbAtr = 0,
                rgbAtr = null
            };
            // Milliseconds per SCardGetStatusChange call; it bounds how long a cleared
            // checkCardState can go unnoticed.
            int timeout = 200;
            uint ret = sCard.SCardGetStatusChange(card.hContext, timeout, states, numberOfReaders);
            while (checkCardState)
            {
                try
                {
                    // Zero means no event is pending; the call waits up to the timeout and fills
                    // dwEventState.
                    if (states[0].dwEventState == 0)
                    {
                        ret = sCard.SCardGetStatusChange(card.hContext, timeout, states, numberOfReaders);
                        var err = SCardStatic.GetScardErrMsg((int)ret);
                        if (ret == ErrNoReadersAvailable)
                        {
                            err = "No connection to reader";
                        }
                    }
                    if ((states[0].dwEventState & StateChanged) == StateChanged)
                    {
                        // Neues Event während noch nicht fertig mit Abarbeitung des letzten Events
                        ret = sCard.SCardGetStatusChange(card.hContext, timeout, states, numberOfReaders);

                        // Nachfolgendes Event abfangen
                        if (ret == ErrTimeout || ret == ErrCancelled)
                        {
                            // Timeout oder Abbruch: nichts zu tun
                        }
                        else if (ret == ErrNoReadersAvailable)
                        {
                            // The reader itself is gone: it is marked disconnected, subscribers
                            // are notified, and the loop is ended through StopCardListener.
                            ReaderIsConnected = false;
                            ReaderRemoved?.Invoke(this, new CardReader(readername, card.hContext) { CardIsRemoved = true });
                            StopCardListener();
                        }

                        // Card inserted, zuvor nicht verbunden
                        if ((states[0].dwEventState & StatePresent) == StatePresent && !((states[0].dwCurrentState & StatePresent) == StatePresent))
                        {
                            // Connecting first gives GetCardType a card handle to copy and
                            // GetReaderAttribute a connection to query; if it fails, no insertion
                            // is recorded and no event fires.
                            if (ConnectToCard())
                            {
                                // The ATR written into the status structure selects the subtype;
                                // the result replaces card, so later UID, context and connect
                                // calls go to that subtype.
                                card = GetCardType(states[0].rgbAtr);
                                card.GetcardUID();
                                CardIsRemoved = false;
                                CardIsInserted = true;
                                // Device lookup runs only while no serial number is known, so a
                                // reader whose lookup found nothing is queried again on the next
                                // insertion.
                                if (string.IsNullOrEmpty(deviceInfo.SerialNumber))
                                {
                                    GetUsbDeviceInformation();
                                }
                                CardInserted?.Invoke(this, new CardReader(readername, card.hContext) { CardIsInserted = true });
                            }
                        }
                        // Card Removed
                        else if ((states[0].dwEventState & StateEmpty) == StateEmpty)
                        {
                            // Without this guard, an empty reader at startup or a card whose
                            // connect failed would raise CardRemoved.
                            if (CardIsInserted)
                            {
                                CardIsInserted = false;
                                CardIsRemoved = true;
                                // uid removen
                                this.card.CardUid = "";
                                CardRemoved?.Invoke(this, new CardReader(readername, card.hContext) { CardIsRemoved = true });
                            }
                        }
                    }
                    // Zurücksetzen des Statuses
                    states[0].dwCurrentState = states[0].dwEventState & ~StateChanged;

                }
                catch (ReaderExceptions.ReaderRemovedException)
                {
                    // Rethrown out of the loop; the catch in StartCardListener then ends the
                    // thread.
                    throw new ReaderExceptions.ReaderRemovedException("Gerät wurde entfernt");
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception)
                {
                    // Any other error still advances the current state, so the loop does not treat
                    // the same event as new again.
                    states[0].dwCurrentState = states[0].dwEventState & ~StateChanged;
                }
            }
        }

        /// <summary>
        /// Reads serial, friendly name and vendor from the connected reader and searches
        /// devicesInfo for a matching entry. An exact serial match wins. Otherwise an entry whose
        /// serial contains the reader serial is taken if it is the only such entry. If several such
        /// entries exist, they are narrowed to those whose FriendlyName is contained in the
        /// reader's friendly name. When something is found, deviceInfo becomes that entry with
        /// Vendor and SCardFriendlyName filled in; otherwise deviceInfo is left unchanged.
        /// </summary>
        private void GetUsbDeviceInformation()
        {
            // serial from smartcard reader
            var serialnumber = GetReaderAttribute(AttrVendorIfdSerialNo);
            var deviceName = GetReaderAttribute(AttrDeviceFriendlyName);
            var vendor = GetReaderAttribute(AttrVendorName);
            bool found = false;
            USBDeviceInfo info = new USBDeviceInfo();
            //devicesinfo from wmi
            foreach (USBDeviceInfo item in devicesInfo)
            {
                if (item.SerialNumber == serialnumber)
                {
                    info = item;
                    found = true;
                    break;
                }

                // found same serialnumer multiple time so check the readername
                if (item.SerialNumber.Contains(serialnumber))
                {
                    // zugriff auf den selben selben reader: d.h sie haben alle die selben friendly namen und seriennummern!! Lösung die identifizierung anhnad der friendlyNameId!
                    if (!SerialsRepeated(serialnumber))
                    {
                        info = item;
                        found = true;
                        break;
                    }
                    else
                    {
                        // bei mehr als einem Geräte auserholb der secondaruy port gilt die nummer für die identifizierung
                        List<USBDeviceInfo> infos = new List<USBDeviceInfo>();
                        infos = GetSimilarSerialDeviceInfo(serialnumber);
                        int numberOfMatchedDeviceInfos = 0;
                        string foundnames = "";
                        List<USBDeviceInfo> similarSerialDeviceinfos = new List<USBDeviceInfo>();
                        foreach (var itemc in infos)
                        {
                            if (deviceName.Contains(itemc.FriendlyName))
                            {
                                numberOfMatchedDeviceInfos++;
                                foundnames = itemc.FriendlyName;
                                similarSerialDeviceinfos.Add(itemc);
                                info = itemc;
                            }

                        }

                        // With exactly one friendly-name match, info already holds that entry.
                        if (numberOfMatchedDeviceInfos == 1)
                        {
                            found = true;
                        }
                        else if (numberOfMatchedDeviceInfos > 1)
                        {
                            //reader in diesem fall gibt es mehrere gleiche Devices mit gleichem serialsnumber
                            // diese identifiziert man anhand der nummer am Ende des Namens

                            int numgleicheLetterSerial = 0;
                            // Ranks each matched entry by how many others have a smaller Id and
                            // stores it at that rank, giving an array sorted by Id; for Ids 7, 3
                            // and 5 the entries land at indexes 2, 0 and 1.
                            USBDeviceInfo[] similarsSerialInfos = new USBDeviceInfo[similarSerialDeviceinfos.Count];
                            USBDeviceInfo tempinfo = new USBDeviceInfo();
                            int similarSerialCounter = 0;
                            int counterroot = 0;

                            //das matched array beim berechne reihenfolge auffüllen
                            for (int i = 0; i < similarSerialDeviceinfos.Count; i++)
                            {
                                for (int j = 0; j < similarSerialDeviceinfos.Count; j++)
                                {
                                    if (similarSerialDeviceinfos[j].Id < similarSerialDeviceinfos[i].Id)
                                    {
                                        counterroot++;
                                    }
                                }
                                similarsSerialInfos[counterroot] = similarSerialDeviceinfos[i];
                                similarSerialCounter++;
                                counterroot = 0;
                            }


                            // und den letzten char des Friendluglabels([o] Online 1) auslesen und mit dem jewrankigen Device aus dem array holen
                            string secondPort = deviceName[deviceName.Length - 1].ToString();
                            //bilden des array indexes
                            numgleicheLetterSerial = Convert.ToInt32(secondPort);
                            // The last character of the reader's friendly name, read as a number,
                            // indexes the Id-sorted array; a name ending in 1 selects the entry
                            // with the second-smallest Id, and the break then ends the search.
                            info = similarsSerialInfos[numgleicheLetterSerial];
                            found = true;

                            break;
                        }
                    }
                }
            }
            if (found)
            {
                deviceInfo = info;
                deviceInfo.Vendor = vendor;
                deviceInfo.SCardFriendlyName = deviceName;
            }
        }

        /// <summary>
        /// Collects every entry whose serial contains the given one, in list order.
        /// </summary>
        private List<USBDeviceInfo> GetSimilarSerialDeviceInfo(String serialnumber)
        {

            List<USBDeviceInfo> similarsSerialInfos = new List<USBDeviceInfo>();
            foreach (USBDeviceInfo item in devicesInfo)
            {
                if (item.SerialNumber.Contains(serialnumber))
                {
                    similarsSerialInfos.Add(item);
                }
            }
            return similarsSerialInfos;
        }
        /// <summary>
        /// Returns true as soon as a second entry containing the serial is found, without scanning
        /// the rest.
        /// </summary>
        private Boolean SerialsRepeated(String serial)
        {
            int counter = 0;
            foreach (USBDeviceInfo item in devicesInfo)
            {

                if (item.SerialNumber.Contains(serial))
                {
                    counter++;
                    if (counter > 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string unless a card is connected and the call succeeds. pcbAttrLen
        /// carries the 1024-byte buffer size in and the returned length out. Zero bytes are dropped
        /// and each other byte becomes one character; for the serial number attribute, the last
        /// returned byte is also skipped.
        /// </summary>
        private string GetReaderAttribute(uint code)
        {
            string attr = "";
            // connectedToCard is set by ConnectToCard, which runs before each insertion's lookup.
            if (connectedToCard)
            {
                // After GetCardType this is the subtype's handle, copied from the card that made
                // the connection.
                IntPtr hCard = (IntPtr)card.HCard;
                byte[] pbAttr = new byte[1024];
                IntPtr pcbAttrLen = (IntPtr)pbAttr.Length;
                retCode = sCard.SCardGetAttrib(hCard, code, pbAttr, ref pcbAttrLen);
                if (retCode == SCardStatic.SCARD_S_SUCCESS)
                {
                    for (int i = 0; i < (int)pcbAttrLen; i++)
                    {
                        if (i == (int)pcbAttrLen - 1 && code == AttrVendorIfdSerialNo)
                        { break; }
                        if (pbAttr[i] != 0)
                            attr += Convert.ToChar(pbAttr[i]);
                    }
                }
            }
            Console.WriteLine("attr: " + attr);
            return attr;
        }

        /// <summary>
        /// Tried in order Classic 1k, Classic 4k, DESFire; returns a plain card when the ATR matches none.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private Card GetCardType(byte[] atr)
        {
            // Each candidate only tests the ATR; the matching branch gives its object the HCard,
            // hContext and IsConnected of the card that made the connection.
            MifareClassic1k mifareclassic = new MifareClassic1k(readername);
            MifareClassic4k mifareclassic4k = new MifareClassic4k(readername);
            MifareDesfire mifareDesfire = new MifareDesfire(readername);
            if (mifareclassic.IsTypeOfCard(atr))
            {
                // The new 1k instance becomes the reader's MifareClassic and is given the current
                // connection.
                MifareClassic = mifareclassic;
                MifareClassic.HCard = card.HCard;
                MifareClassic.hContext = card.hContext;
                MifareClassic.IsConnected = card.IsConnected;
                MifareClassic.APDUCommand = apduCommand;

                return MifareClassic;
            }
            else if (mifareclassic4k.IsTypeOfCard(atr))
            {
                // A 4k card is returned through the MifareClassic property too, as the 4k
                // instance, so its layout overrides apply.
                MifareClassic = mifareclassic4k;
                MifareClassic.HCard = card.HCard;
                MifareClassic.hContext = card.hContext;
                MifareClassic.IsConnected = card.IsConnected;
                MifareClassic.APDUCommand = apduCommand;

                return MifareClassic;
            }
            else if (mifareDesfire.IsTypeOfCard(atr))
            {
                // This branch configures the existing mfDesfirecard rather than the new instance,
                // and it does not copy APDUCommand.
                MifareDesfire.HCard = card.HCard;
                MifareDesfire.hContext = card.hContext;
                MifareDesfire.IsConnected = card.IsConnected;
                return MifareDesfire;
            }

            // An unknown card is handed back as a plain card with the current connection, so its
            // UID is still read.
            return new Card(readername) { HCard = card.HCard, hContext = card.hContext, IsConnected = card.IsConnected };
        }

        #endregion
    }
}
