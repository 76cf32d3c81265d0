/*
 * Contract for a single reader. It covers the context lifetime, listening for card insertion and
 * removal, and access to the card objects, the APDU command templates and USB device data.
 */
using CardReaderLib.APDU;
using CardReaderLib.Cards;
using System;
using System.Collections.Generic;

namespace CardReaderLib
{
    public interface ICardReader
    {

        /// <summary>
        /// Each of these events passes a CardReader as its argument.
        /// </summary>
        event EventHandler<CardReader> CardInserted;
        event EventHandler<CardReader> CardRemoved;
        event EventHandler<CardReader> ReaderRemoved;

        APDUCommand APDUCommand { get; set; }
        bool CardIsInserted { get; set; }
        bool CardIsRemoved { get; set; }
        bool EstablishContext();
        HardwareInformation HardwareInformation { get; set; }
        string Name { get; }
        bool ReleaseContext();
        bool ReaderIsConnected { get; set; }
        bool ReaderIsRemoved { get; set; }
        string ReaderName { get; }
        bool StartCardListener();
        bool StopCardListener();
        String UID { get; }
        MifareClassic MifareClassic { get; set; }
        MifareDesfire MifareDesfire { get; set; }
        Card Card { get; set; }
        USBDeviceInfo DeviceInfo { get; set; }
        /// <summary>
        /// This property is set-only, so implementations receive the device list but expose no
        /// getter for it through this interface.
        /// </summary>
        List<USBDeviceInfo> DevicesInfo { set; }
    }
}
