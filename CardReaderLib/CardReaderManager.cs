using CardReaderLib.APDU;
using CardReaderLib.ReaderExceptions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

namespace CardReaderLib
{
    /// <summary>
    /// Used to asyncr event handler on specific events to manage the interaction between
    /// client applications and the reader library
    /// </summary>
    [Serializable]
    public class CardReaderManager : ICardReaderManager
    {
        private int retCode;  // Return code for calls to the API.
        private int hContext;  // Gets the resource manager handle.        
        private ICardReader selectedCardReader;
        private List<ICardReader> cardReaders = new List<ICardReader>();
        private SCard scard = new SCard();
        private Thread readerStatusThread; // checks readerstate and updates cardstate
        private bool checkReaderState; // bool to terminate thread

        private string confPath = @"Configuration\ReaderConfig.xml"; // relative path to config file

        /// <summary>
        /// These are one-element arrays because SCardGetStatusChange takes an array of reader
        /// states. states holds the PnP notification entry.
        /// </summary>
        private SCardStatic.SCARD_READERSTATE[] states = new SCardStatic.SCARD_READERSTATE[1]; // States of the card reader readers.
        /// <summary>
        /// states2 is a probe template. Its szReader is overwritten before each single-reader
        /// check.
        /// </summary>
        private SCardStatic.SCARD_READERSTATE[] states2 = new SCardStatic.SCARD_READERSTATE[1]; 
        List<USBDeviceInfo> usbDeviceInfo = new List<USBDeviceInfo>();

        /// <summary>
        /// Returns version of CardReaderManager.dll version from solution properties.
        /// </summary>
		public virtual string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The currently selected card reader.
        /// </summary>
        public virtual ICardReader SelectedCardReader
        {
            get { return selectedCardReader; }
            set { selectedCardReader = value; }
        }


        /// <summary>
        /// Card Reader Manager constructor
        /// </summary>
        public CardReaderManager()
        {
            // With the current state UNAWARE, a probe returns at once instead of waiting for a
            // change.
            states2[0] = new SCardStatic.SCARD_READERSTATE()
            {
                szReader = "",
                pvUserData = IntPtr.Zero,
                dwCurrentState = (uint)SCardStatic.SCardState.UNAWARE,
                dwEventState = (uint)SCardStatic.SCardState.INUSE ,
                cbAtr = 0,
                rgbAtr = null,

            };
            // The constructor already searches for readers. It throws ReaderException if none are
            // found and the search fails.
            ConnectToReaders();
        }

        /// <summary>
        /// Event is fired when a newly connected card reader that is listed in the
        /// configuration has been added to the reader list.
        /// </summary>
        public event EventHandler<CardReader> ReaderConnected;

        /// <summary>
        /// Event is fired when a card reader has been removed from the system.
        /// </summary>
        public event EventHandler<CardReader> ReaderRemoved;

        public bool ReaderIsConnected { get; set; }

        public bool ReaderIsRemoved { get; set; }

        /// <summary>
        /// Search for connected readers and adds them to the ReaderList. Returns true if one reader connected else false
        /// </summary>
        /// <returns is one reader is connected></returns>
        public bool ConnectToReaders()
        {
            try
            {

                // Readers are added before the commands and USB details are loaded, because both
                // of those steps only change readers already in the list. The configuration they
                // are checked against is written first when missing.
                CheckAndCreateConfig();
                AddConnectedReader();
                LoadApduCommands();
                GetUsbInformation();
                return true;
            }
            catch(Exception ex)
            {
                // Errors are only raised to the caller when no reader was found. With at least one
                // reader, a failure in loading commands or USB details just returns false.
                if (cardReaders.Count == 0)
                { 
                    throw new ReaderException("No Reader available. " + ex);
                }
                return false;
            }
        }

        private void GetUsbInformation()
        {
            try
            {
                usbDeviceInfo = GetUSBDevices();
                foreach (ICardReader reader in cardReaders)
                {
                    reader.DevicesInfo = usbDeviceInfo;
                }
                SetUsbInfoToSpecificReader();
                RetrieveHardwareInformation();
            }
            catch (Exception ex)
            {
                throw new ReaderException("Error in collecting Usb information. " + ex);
            }
        }



        /// <summary>
        /// starts a thread which continously checks reader status
        /// </summary>
        /// <returns> bool </returns>
        public bool StartReaderListener()
        {
            bool isStarted = false;
            try
            {
                // The flag must be set before the thread starts, or the loop in
                // CheckConnectedReaders would exit at once.
                checkReaderState = true;
                readerStatusThread = new Thread(() =>
                {
                    try
                    {
                        // This runs with the default onlyContactless value. Exceptions end the
                        // thread and are only written to the console.
                        CheckConnectedReaders();
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex);                        
                    }
                });
                readerStatusThread.Start();
                isStarted = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                isStarted = false;                
            }
            return isStarted;
        }

        /// <summary>
        /// stops reader listener thread
        /// </summary>
        /// <returns> bool </returns>
		[ExcludeFromCodeCoverage]
		public bool StopReaderListener()
        {
            try
            {
                // Clearing the flag lets the loop end by itself within about one wait timeout.
                checkReaderState = false;
                if (readerStatusThread != null)
                {
                    // Abort is only used when the thread reports Running. In any other state the
                    // method returns true without waiting for the thread.
                    if (readerStatusThread.ThreadState == ThreadState.Running)
                    {
                        readerStatusThread.Abort();
                        readerStatusThread.Join();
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

        private bool DetectVirtualMachine()
        {
            var vmDetect = false;
            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");

                foreach (var managementBaseObject in searcher.Get())
                {
                    // Each baseboard overwrites the result, so the last one reported decides it.
                    // The manufacturer is compared in lower case.
                    vmDetect = managementBaseObject["Manufacturer"].ToString().ToLower() == "microsoft corporation";
                }

                return vmDetect;
            }
            catch (ManagementException)
            {
                return vmDetect;
            }
        }

        private void SetUsbInfoToSpecificReader()
        {
            USBDeviceInfo info = new USBDeviceInfo();
            foreach (var reader in cardReaders)
            {
                List<USBDeviceInfo> _foundDevices = new List<USBDeviceInfo>();
               
                // For contact- less reader only (FEELIO and Virtual Machines): Set device info
                if (reader.DeviceInfo.SerialNumber == null) 
                {
                    int foundSpecificReaders = 0;
                    foreach (var usbInfo in usbDeviceInfo)
                    {
                        // A USB entry matches a reader if the reader's PC/SC name contains the
                        // entry's configured name, or its non-empty displayed identifier, or if
                        // both names mention ACR122.
                        if (reader.Name.Contains(usbInfo.ConfiguredName) ||
                           (usbInfo.DisplayedIdentifier.Length > 0 && reader.Name.Contains(usbInfo.DisplayedIdentifier)) ||
                           (reader.Name.Contains("ACR122") && usbInfo.ConfiguredName.Contains("ACR122")))
                        {
                            // info keeps the last match. When exactly one entry matches, that
                            // entry is the one assigned.
                            info = usbInfo;
                            info.SCardFriendlyName = reader.Name;
                            _foundDevices.Add(usbInfo);
                            foundSpecificReaders++;
                        }
                    }

                    // If there is no match, the reader's DeviceInfo is left unchanged.
                    if (foundSpecificReaders == 1)
                    {
                        reader.DeviceInfo = info;
                    }
                    else if (foundSpecificReaders > 1)
                    {
                        // This branch handles several USB entries matching one PC/SC name. It
                        // collects every reader whose name holds the matched configured name and
                        // also contains "CL".
                        List<ICardReader> _listOfMultipleReaders = new List<ICardReader>();

                        for (int i = 0; i < cardReaders.Count; i++)
                        {
                            if (cardReaders[i].Name.Contains(info.ConfiguredName))
                            {
                                if (cardReaders[i].Name.Contains("CL"))
                                {
                                    _listOfMultipleReaders.Add(cardReaders[i]);
                                }
                            }
                        }                        
                        // This is a rank sort by Id. Each device goes to the slot equal to the
                        // number of devices with a smaller Id. For example, Ids 5, 2, 9 go to
                        // slots 1, 0, 2. Ids are taken to be distinct; devices with equal Ids fall
                        // into the same slot.
                        var _sortedReadersBySortingId = new USBDeviceInfo[_foundDevices.Count];
                        for (int i = 0; i < _foundDevices.Count; i++)
                        {
                            int _numbersOfValuesSmallerThanCurrentValue = 0;
                            for (int j = 0; j < _foundDevices.Count; j++)
                            {
                                if (_foundDevices[i].Id > _foundDevices[j].Id)
                                {
                                    _numbersOfValuesSmallerThanCurrentValue++;
                                }
                            }
                            _sortedReadersBySortingId[_numbersOfValuesSmallerThanCurrentValue] = _foundDevices[i];
                        }

                        // The i-th collected reader, in list order, gets the USB entry with the
                        // i-th lowest Id. This pairing assumes both lists describe the same
                        // devices in the same order.
                        for (int i = 0; i < _listOfMultipleReaders.Count; i++)
                        {
                            _listOfMultipleReaders[i].DeviceInfo = _sortedReadersBySortingId[i];
                        }
                    }
                }
            }
        }


        public List<USBDeviceInfo> GetDevicesInfo => usbDeviceInfo;
        

        /// <summary>
        /// Checks for a status change on the connected card readers. Is called in a Thread which runs constantly
        /// Fires an event in case one of the readers status has changed. 
        /// </summary>
        public bool CheckConnectedReaders(bool onlyContactless = true)
        {
            // Only one entry is passed to SCardGetStatusChange, so the count is 1 and always
            // matches the length of states.
            uint PnP_event = 1; // Checks device changement

            // The special reader name "\\?PnP?\Notification" asks PC/SC to report readers being
            // added or removed rather than card events. The entry is rebuilt on every call, so the
            // listener always starts from UNAWARE.
            states[0] = new SCardStatic.SCARD_READERSTATE()
            {
                szReader = "\\\\?pnp?\\notification",
                pvUserData = IntPtr.Zero,
                dwCurrentState = (uint)SCardStatic.SCardState.UNAWARE,
                dwEventState = (uint)SCardStatic.SCardState.UNAWARE,
                cbAtr = 0,
                rgbAtr = null,
            };

            // This is the wait timeout in milliseconds for each SCardGetStatusChange call. It
            // bounds how long the loop can block before it checks checkReaderState again.
            int FirstRun_timeout = 500; // Time before the FirstRun on the status functions. (Checks every x ms)
            // This first call fills dwEventState so the loop below has a state to compare against.
            // readerCount starts from the readers already in the list, not from this result.
            uint retval = scard.SCardGetStatusChange(hContext, FirstRun_timeout, states, PnP_event);
            string errMsg = "";
            int readerCount = cardReaders.Count;
            // The loop runs until StopReaderListener clears checkReaderState. Each pass makes at
            // most a few calls, each blocking for up to FirstRun_timeout.
            while (checkReaderState)
            {
                try
                {
                    /* NO reader changes activity_-> only listening
                     */
                    if (states[0].dwEventState == (uint)SCardStatic.SCardState.UNAWARE)
                    {
                        retval = scard.SCardGetStatusChange(hContext, FirstRun_timeout, states, PnP_event);
                        errMsg = SCardStatic.GetScardErrMsg((int)retval);
                        if (retval == (uint)SCardStatic.SCardErrorCode.E_NODEVICE)
                        {
                            errMsg = "No connection to reader";
                        }
                    }
                    /* GO reader changes activity_-> only listening
                     */
                    if (states[0].dwEventState == (uint)SCardStatic.SCardState.IGNORE)
                    {
                        retval = scard.SCardGetStatusChange(hContext, FirstRun_timeout, states, PnP_event);
                        Console.WriteLine("Readerstate: " + (int)SCardStatic.SCardState.IGNORE);
                    }
                    /* BEGIN: Reader status has changed.
                     */
                    if ((states[0].dwEventState & (uint)SCardStatic.SCardState.CHANGED) == (uint)SCardStatic.SCardState.CHANGED)
                    {
                        Console.WriteLine("Readercount: " + (states[0].dwEventState >> 16).ToString());

                        // The code reads the upper 16 bits of the PnP entry's event state as the
                        // number of attached readers. For example, dwEventState 0x00030002 gives
                        // 3.
                        int Readercount = (int)states[0].dwEventState >> 16;

                        if (readerCount != Readercount)
                        {

                            // A drop in the count only triggers a scan for readers that now report
                            // E_NODEVICE. A rise only triggers a scan for new names. Equal counts
                            // do nothing, even if one reader was swapped for another.
                            if (readerCount > Readercount)
                            {
                                RemovedUnconnectedReader();
                            }
                            else if (readerCount < Readercount)
                            {
                                AddConnectedReader();
                            }
                            // The new count is stored so that the next change is compared with the
                            // state just handled, not with the starting one.
                            readerCount = Readercount;

                        }


                        // Sets System into idle mode till a change was detected on the PnP notification (New or Remove of a reader)
                        retval = scard.SCardGetStatusChange(hContext, FirstRun_timeout, states, PnP_event);


                    }/* END: Reader status has changed.
                      */
                    states[0].dwCurrentState = states[0].dwEventState & ~(uint)SCardStatic.SCardState.CHANGED;

                }
                catch (ReaderRemovedException)
                {
                    // A reader-removed error leaves the loop and reaches the thread lambda, which
                    // only logs it. The listener then stops.
                    throw new ReaderRemovedException("Gerät wurde entfernt");
                }
                catch(ThreadAbortException)
                {

                }
                catch (Exception ex)
                {
                    // After any other error the state is still acknowledged, so the loop keeps
                    // listening instead of failing again on the same change.
                    states[0].dwCurrentState = states[0].dwEventState & ~(uint)SCardStatic.SCardState.CHANGED;
                }

            }
            return true;
        }

        private List<string> GetConnectedReaderNames()
        {
            int ReaderCount = 0; // Amount of readers
            string ReaderName = ""; // Name of Listed Reader
            int found_readers = 0; // Current found reader
            List<string> ReaderNameList = new List<string>(); // List with Reader names

            // Lists the Readers with 0 bytes array to check the number of the connected readers
            retCode = scard.SCardListReaders(hContext, null, null, ref ReaderCount);

            /* Checks the retcode if the request was succesful (if not, that means no Reader is available)
            */
            if (retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                return null;
            }

            /*Creates a buffer for the readerListing on the PC with the same size as the count of connected Readers
             */
            byte[] mszReaders = new byte[ReaderCount];

            /*Fills the "ReturnValueBuffer" with the Readernames and saves retCode in case there is an error
             */
            retCode = scard.SCardListReaders(hContext, null, mszReaders, ref ReaderCount);

            /* Checks if the connected readers has changed to the last check.
             */
            if (retCode != SCardStatic.SCARD_S_SUCCESS)
            {
                return null;
            }

            /* Collects the names of the connected Readers
             */
            if (ReaderCount > 0)
            {

                /*Takes a character from the "mszReaders" array and converts it to a printable string
                 */
                while (mszReaders[found_readers] != 0) // Every Readername ends with a '\0' which is 0 in byte
                {
                    while (mszReaders[found_readers] != 0)
                    {
                        // Each byte is turned into one char, so names are read as single-byte
                        // text.
                        ReaderName = ReaderName + Convert.ToChar(mszReaders[found_readers]);
                        found_readers++;
                    }

                    /* * New/Current connected Reader is added to the ReaderNameList
                     */
                    ReaderNameList.Add(ReaderName);
                    ReaderName = "";
                    // This skips the terminating zero so the next pass starts at the next name.
                    found_readers++;
                }
            }
            return ReaderNameList;

        }

        /// <summary>
        /// Checks if Reader are removed and fires an event to inform the system
        /// </summary>
        // The listener thread and callers both reach the reader list: the methods that change or
        // read it lock the manager, one at a time, and GetReaderList hands out a copy.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RemovedUnconnectedReader()
        {
            List<string> ReaderNameList = GetConnectedReaderNames();

			List<ICardReader> removedReaders = new List<ICardReader>();
			if (cardReaders != null && cardReaders.Count > 0)
			{
                foreach (ICardReader reader in cardReaders)
                {
                    // The shared states2 entry is reused as a probe. Because its current state is
                    // UNAWARE, the call returns at once with the reader's state.
                    states2[0].szReader = reader.Name;
                    uint status2 = scard.SCardGetStatusChange(hContext, 200, states2, 1);
                    // Only readers whose probe returns E_NODEVICE are treated as removed. Other
                    // errors keep the reader in the list.
                    if (status2 == (uint)SCardStatic.SCardErrorCode.E_NODEVICE)
                    {
                        removedReaders.Add(reader);
                    }
                }

            }
            // Readers are removed in a second loop because cardReaders cannot be changed while it
            // is being enumerated. ReaderRemoved fires once for each removed reader, after the
            // reader has been taken out of the list.
            foreach(ICardReader removedReader in removedReaders)
			{
                cardReaders?.Remove(removedReader);
                removedReader.ReaderIsRemoved = true;
                // The cast means every reader in the list must be a CardReader for the event to
                // fire.
                ReaderRemoved?.Invoke(this, (CardReader)removedReader);
            }

        }

        /// <summary>
        /// Adds Readers to the cardReaders list if there are new connected
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void AddConnectedReader()
        {
            try
            {
                // A context value of 0 means none has been established yet. The system-scope
                // context is created once and then shared by every reader built here.
                if (hContext == 0)
                {
                    scard.SCardEstablishContext(
                        (int)SCardStatic.SCardScope.SCARD_SCOPE_SYSTEM,
                        0,
                        0,
                        ref hContext);
                }

                List<string> ReaderNameList = GetConnectedReaderNames();
                if (ReaderNameList == null)
                {
                    // A null list means listing failed or there are no readers. The current list
                    // is left as it is.
                    return;
                }

				foreach (string name in ReaderNameList)
				{
                    states2[0].szReader = name;
                    uint status2 = scard.SCardGetStatusChange(hContext, 200, states2, 1);
                    // Only names that answer the probe with success are considered, so readers
                    // PC/SC lists but cannot query are skipped.
                    if (status2 == (uint)SCardStatic.SCardErrorCode.S_SUCCESS)
                    {
                        // Names already in cardReaders are skipped, so repeated calls never add a
                        // duplicate reader.
                        var reader = cardReaders.FirstOrDefault(r => r.Name == name) as CardReader;
                        if (reader == null)
                        {
                            // Readers that do not match any name in the configuration are never
                            // added. Only the console message is written for them.
                            if (CheckReaderNameExistsInConfig(name))
                            {
                                CardReader newReader = new CardReader(name, hContext) { ReaderIsConnected = true };
                                AddReader(newReader);
                                // USB details are collected again for all readers after each
                                // addition, so the new reader gets DevicesInfo and, where
                                // possible, DeviceInfo before ReaderConnected fires.
                                GetUsbInformation();
                                ReaderConnected?.Invoke(this, newReader);
                            }
							Console.WriteLine(name + " is connected");
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        private void RetrieveHardwareInformation()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{50DD5230-BA8A-11D1-BF5D-0000F805F530}\", false);
                if (key != null)
                {
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        if (subKeyName != "Properties")
                        {
                            RegistryKey device = key.OpenSubKey(subKeyName);
                            // A missing DriverDesc, or any other missing value below, throws. The
                            // catch then ends the whole scan, and readers not reached yet get no
                            // hardware information.
                            string driverDescription = device.GetValue("DriverDesc").ToString();

                            for (int i = 0; i < cardReaders.Count; i++)
                            {
                                // A reader matches when its name contains each space-terminated
                                // word of the driver description. For example, "OMNIKEY CardMan
                                // 5x21" requires "OMNIKEY" and "CardMan".
                                if (CheckStringContains(cardReaders[i].Name, driverDescription))
                                {
                                    HardwareInformation hardware = new HardwareInformation();
                                    hardware.DriverName = driverDescription;
                                    hardware.Provider = device.GetValue("ProviderName").ToString();
                                    hardware.DriverVersion = device.GetValue("DriverVersion").ToString();
                                    hardware.DriverDate = device.GetValue("DriverDate").ToString();
                                    hardware.DeviceId = device.GetValue("MatchingDeviceId").ToString();
                                    cardReaders[i].HardwareInformation = hardware;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Checks if the partString is within the fullString
        /// </summary>
        /// <param name="fullString"></param>
        /// <param name="partString"></param>
        /// <returns></returns>
        private bool CheckStringContains(string fullString, string partString)
        {
            List<string> splittedString = new List<string>();
            string helperString = "";

            // A word is only added to the list when a space follows it. Text after the last space
            // is not stored.
            for (int i = 0; i < partString.Length; i++)
            {
                if (partString[i].Equals(' ') || i == partString.Length)
                {
                    splittedString.Add(helperString);
                    helperString = "";
                }
                else
                {
                    helperString += partString[i].ToString();
                }
            }

            // With no spaces in partString the list stays empty, and the method returns true for
            // any fullString.
            for (int i = 0; i < splittedString.Count; i++)
            {
                if (!fullString.Contains(splittedString[i]))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Selects a specific card reader by its index as selected reader.
        /// Each connected reader has its corresponding index.
        /// Every other reader contexts are released.
        /// </summary>
        /// <param name="index"></param>
        /// <returns> ICardReader </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ICardReader SelectDevice(int index)
        {
            try
            {
                if (cardReaders.Count == 0)
                {
                    throw new ReaderException("No readers initialized");
                }

                // The previous reader's listener is stopped and its context released before the
                // new one is tried. If the new reader fails, no reader is active.
                if (selectedCardReader != null)
                {
                    selectedCardReader.StopCardListener();
                    selectedCardReader.ReleaseContext();                    
                }
                // An index outside the list throws inside the try, and the method returns null.
                if (cardReaders[index].EstablishContext())
                {
                    selectedCardReader = cardReaders[index];
                    selectedCardReader.StartCardListener();
                    return selectedCardReader;
                }
                cardReaders[index].ReaderIsConnected = false;
                throw new ReaderException("No Connection to Reader " + cardReaders[index].Name);
            }
            catch (Exception ex)
            {
                // Every failure, including an empty reader list, is reported to the caller only as
                // a null result.
                string message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Uses the name of the desired Phisycal Card Reader.
        /// Select a specific card reader by its name as selected reader.
        /// Each connected reader has its corresponding index.
        /// Every other reader contexts are released.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>ICardReader</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ICardReader SelectDevice(string name)
        {
            // The old reader is only released when it is marked connected.
            if (selectedCardReader != null)
            {
                if (selectedCardReader.ReaderIsConnected)
                {
                    selectedCardReader.StopCardListener();
                    selectedCardReader.ReleaseContext();
                }
            }

            foreach (ICardReader reader in cardReaders)
            {
                if (reader.Name != name)
                {
                    continue;
                }
                /* if a context could be established, select the reader and start its card listener
                 */
                if (reader.EstablishContext())
                {
                    selectedCardReader = reader;
                    selectedCardReader.StartCardListener();
                    return selectedCardReader;
                }

                // Unlike the index overload, a failed connection here is thrown to the caller.
                throw new ReaderException("No Connection to Reader " + reader.Name);
            }
            // Null means no reader has exactly this name. The previous reader may already have
            // been released by this point.
            return null;
        }

        /// <summary>
        /// Returns the list of card readers connected to system.
        /// </summary>
		public virtual List<ICardReader> GetReaderList
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                try
                {
                    // Each read of this property scans for newly attached readers first, so the
                    // list can grow between reads. It never removes readers. The caller gets a
                    // copy, which the listener thread does not change.
                    AddConnectedReader();
                    return cardReaders.ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Adds an CardReader with corresponding ICardReader interface to the CardReaderManager
        /// </summary>
        /// <param name="reader"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AddReader(ICardReader reader)
        {
            try
            {
                // Commands are only read from the configuration when the reader has none. A reader
                // passed in with commands keeps them.
                if (reader.APDUCommand == null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(GetReaderConfigurationPath());

                    XmlNodeList nodes = doc.GetElementsByTagName("Reader");
                    for (int node = 0; node < nodes.Count; node++)
                    {
                        // The configuration layout is fixed by position. In each Reader element,
                        // child 0 is the name, and child 1 is the APDU element, whose first two
                        // children are LoadKey and Authentication. Child 2, when present, is the
                        // displayed identifier.
                        string readerName = nodes[node].ChildNodes.Item(0).InnerText;
                        // This is a substring match: the configured name only has to appear inside
                        // the reader name. If several entries match, the last one wins.
                        if (reader.Name.Contains(readerName))
                        {
                            XmlNodeList childNodes = nodes[node].ChildNodes.Item(1).ChildNodes;
                            XmlNode loadKey = childNodes.Item(0);
                            XmlNode authentication = childNodes.Item(1);

                            APDUCommand apduCommand = new APDUCommand();
                            apduCommand.SetLoadKeyCommand(loadKey.InnerText);
                            apduCommand.SetAuthenticationCommand(authentication.InnerText);

                            reader.APDUCommand = apduCommand;
                        }
                    }
                }
                cardReaders.Add(reader);
                return true;
            }
            catch
            {
                // Any error, including a missing or malformed configuration file, returns false,
                // and the reader is not added.
                return false;
            }
        }

        /// <summary>
        /// Loads the APDU commands out of the ReaderConfig.xml, if no "ReaderConfig.xml" is available a default file will
        /// be generated.
        /// </summary>
        private void LoadApduCommands()
        {
            // The default file is written first so that Load below finds a file on first use.
            CheckAndCreateConfig();

            XmlDocument doc = new XmlDocument();
            doc.Load(GetReaderConfigurationPath());

            XmlNodeList nodes = doc.GetElementsByTagName("Reader");
            for (int node = 0; node < nodes.Count; node++)
            {
                // Null-conditional access lets incomplete Reader entries pass. An entry without a
                // name is never applied to a reader.
                string readerName = nodes[node].ChildNodes.Item(0)?.InnerText;
                XmlNodeList childNodes = nodes[node].ChildNodes.Item(1)?.ChildNodes;

                XmlNode loadKey = childNodes?.Item(0);
                XmlNode authentication = childNodes?.Item(1);

                APDUCommand apduCommand = new APDUCommand();
                apduCommand.SetLoadKeyCommand(loadKey?.InnerText);
                apduCommand.SetAuthenticationCommand(authentication?.InnerText);
                foreach (ICardReader reader in cardReaders)
                {
                    // Readers are matched the same way as in AddReader, so a later matching entry
                    // overwrites an earlier one.
                    if (!string.IsNullOrEmpty(readerName) && reader.Name.Contains(readerName))
                    {
                        reader.APDUCommand = apduCommand;
                    }
                }
            }
        }

        private bool CheckReaderNameExistsInConfig(string readerName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(GetReaderConfigurationPath());

            XmlNodeList nodes = doc.GetElementsByTagName("Reader");
            for (int node = 0; node < nodes.Count; node++)
            {
                string _readerName = nodes[node].ChildNodes.Item(0).InnerText;
                // The reader name must contain the configured name, so "ACS ACR122" matches any
                // longer PC/SC name that includes it.
                if (readerName.Contains(_readerName))
                {
                    return true;
                }
            }
            return false;
        }


        private string GetDisplayIdentifierFromConfig(string readerName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(GetReaderConfigurationPath());

            XmlNodeList nodes = doc.GetElementsByTagName("Reader");
            for (int node = 0; node < nodes.Count; node++)
            {
                string _readerName = nodes[node].ChildNodes.Item(0).InnerText;
                if (readerName.Contains(_readerName))
                {
                    // The third child is optional. If it is missing, or no entry matches, the
                    // result is an empty string.
                    if (nodes[node].ChildNodes.Item(2) != null) 
                        return nodes[node].ChildNodes.Item(2).InnerText;
                }
            }
            return "";
        }
        

        /// <summary>
        /// Checks if there is a configuration available, if not a default config will be generated with test data.
        /// </summary>
        private void CheckAndCreateConfig()
        {
            try
            {
                if (File.Exists(GetReaderConfigurationPath()))
                {
                    // An existing file is never overwritten, so edits to it survive restarts.
                    return;
                }

                // ReaderNames, LoadKeys and AuthKeys are matched by index and must keep the same
                // length and order.
                List<string> ReaderNames = new List<string>{
                    "OMNIKEY CardMan 5x21-CL",
                    "HID Global OMNIKEY 5022",
                    "Identiv uTrust 3700 F CL",
                    "ACS ACR122",
                    "SCM Microsystems Inc. SCL011 Contactless Reader",
                    "Cherry Smartcard Terminal TC 12xx-CL"
                };

                List<string> LoadKeys = new List<string>{
                    "0xFF, 0x82, 0x20, 0x00, 0x06, 0x60",
                    "0xFF, 0x82, 0x20, 0x01, 0x06",
                    "0xFF, 0x82, 0x00, 0x01, 0x06",
                    "0xFF, 0x82, 0x00, 0x01, 0x06",
                    "0xFF, 0x82, 0x00, 0x60, 0x06",
                    "0xFF, 0x82, 0x20, 0x00, 0x06, 0x60"
                };

                List<string> AuthKeys = new List<string>{
                    "0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x00",
                    "0xFF,0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x01",
                    "0xFF,0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x01",
                    "0xFF,0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x01",
                    "0xFF,0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x01",
                    "0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, 0x00"
                };                

                XmlDocument doc = new XmlDocument();

                //Create XML declaration
                XmlNode declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(declaration);

                //Create XML root node
                XmlNode root = doc.CreateElement("Configuration");
                XmlNode readers = doc.CreateElement("Readers");
                root.AppendChild(readers);

                //Append elements to document
                doc.AppendChild(root);

                //Append child nodes
                for (int i = 0; i < ReaderNames.Count; i++)
                {
                    XmlNode reader = doc.CreateElement("Reader");

                    //Create name element
                    XmlElement name = doc.CreateElement("Name");
                    name.InnerText = ReaderNames[i];

                    //Create APDU element
                    XmlElement apdu = doc.CreateElement("APDU");

                    //Create subelement
                    XmlElement loadKey = doc.CreateElement("LoadKey");
                    loadKey.InnerText = LoadKeys[i];

                    //Append to parent element
                    apdu.AppendChild(loadKey);

                    //Create another subelement
                    XmlElement authentication = doc.CreateElement("Authentication");
                    authentication.InnerText = AuthKeys[i];

                    //Append to parent element
                    apdu.AppendChild(authentication);

                    reader.AppendChild(name);
                    reader.AppendChild(apdu);
                    readers.AppendChild(reader);
                }
                string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The directory and file name must match confPath, because
                // GetReaderConfigurationPath reads from there.
                string savePath = Path.Combine(location ?? string.Empty, "Configuration");
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }

                doc.Save(Path.Combine(savePath, "ReaderConfig.xml"));
            }
            catch (Exception ex)
            {
                // Failures are swallowed. The following Load in LoadApduCommands then throws if no
                // file exists.
                var a = ex.Message;
            }
        }

		private List<USBDeviceInfo> GetUSBDevices()
		{

			List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            string HardwareID = "";
            string DeviceId = "";
            string Description = "";
            string Item = "";
            string manufacturer = "";
            string provider = "";
            string versionstring = "";
            string DriverName = "";
            string VendorName = "";

            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\services\\scfilter\\Enum");
			List<string> found_devs = new List<string>();
			int found_dev = -1;
			if (rk != null)
			{
				try
				{
					// The Enum key lists devices as values named "0" up to Count minus 1, and each
					// value holds a device instance path.
					int keySize = Convert.ToInt32(rk.GetValue("Count").ToString());
					for (int i = 0; i < keySize; i++)
					{
						Item = rk.GetValue(i.ToString()).ToString();
						// The device's index in this list becomes the Id used later to order
						// several readers that share one name.
						found_dev = i;
						string[] devids = Item.Split('\\');
						string displayedIdentifier = "";
						RegistryKey HardwareKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Enum\\" + Item, false);
						if (HardwareKey != null)
						{
							// The instance path is split on backslashes, and the third segment
							// becomes DeviceId. A path with fewer segments throws and ends
							// collection.
							DeviceId = devids[2];
							RegistryKey HardwareKey2 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Enum\\" + Item, false);
							string[] hardwareIds = HardwareKey2.GetValue("HardwareID") as string[];
							HardwareID = hardwareIds[0];
							// Mfg and DeviceDesc may hold several parts separated by ';'. Only the
							// text after the last ';' is kept.
							string[] ven = HardwareKey2.GetValue("Mfg").ToString().Split(new Char[] { ';' });

							manufacturer = ven[ven.Length - 1];
							string[] names = HardwareKey2.GetValue("DeviceDesc").ToString().Split(new Char[] { ';' });
							Description = names[names.Length - 1];
							// The second segment of the Driver value names the subkey under the
							// smart-card reader class key that is read further down.
							string driver = HardwareKey2.GetValue("Driver").ToString().Split(new Char[] { '\\' })[1];

							RegistryKey ParamKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Enum\\" + Item + @"\Device Parameters", false);
							DriverName = "";
							if (ParamKey != null)
							{
								// reads the IfdType and VendorName values in Device Parameters to build the driver name
								string[] values = ParamKey.GetValueNames();
								string IfdType = "";
								VendorName = "";
								foreach (string str in values)
								{
                                    if (str == "IfdType")
                                    {
                                        IfdType = ParamKey.GetValue("IfdType").ToString();
                                    }									
									if (str == "VendorName")
									{
										VendorName = ParamKey.GetValue("VendorName").ToString();
									}
								}
								// The name is vendor plus interface type only when both are
								// present. Otherwise it is the device description.
								if(!string.IsNullOrEmpty(IfdType) && !string.IsNullOrEmpty(VendorName))
								{ 
									DriverName = VendorName + " " + IfdType;
								}
								else
								{
									DriverName = Description;
								}

                                displayedIdentifier = GetDisplayIdentifierFromConfig(Description);
                            }
							RegistryKey DriverKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Control\\Class\\{50dd5230-ba8a-11d1-bf5d-0000f805f530}\\" + driver, false);
							if (DriverKey != null)
							{
								versionstring = DriverKey.GetValue("DriverVersion").ToString();
								provider = DriverKey.GetValue("ProviderName").ToString();
							}
						}
						// The strings declared outside the loop are only reset in some branches. A
						// device whose keys are missing can therefore carry values left over from
						// the previous device.
						USBDeviceInfo Device = new USBDeviceInfo(found_dev, VendorName, DriverName, Item, Description, HardwareID, DeviceId, manufacturer, versionstring, provider, displayedIdentifier);
						devices.Add(Device);
						
					}
				}
				catch (Exception){}
			}
			return devices;
		}

        /// <summary>
        /// Gets the reader configuration path need for adding new readers and setting apdu commands
        /// </summary>
		/// <returns>path</returns>
        private string GetReaderConfigurationPath()
        {
            // The path is resolved next to the executing assembly, not the working directory. If
            // the directory is null, it falls back to an empty base, which leaves a relative path.
            string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(location ?? string.Empty, confPath);
        }





    }


}
