/*
 * Contract for a component that finds connected readers, keeps a list of them, and lets one be
 * selected by position or by name. It also raises events as readers connect or are removed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CardReaderLib
{
    public interface ICardReaderManager
    {
        event EventHandler<CardReader> ReaderConnected;
        event EventHandler<CardReader> ReaderRemoved;
        bool AddReader(ICardReader reader);
        /// <summary>
        /// Calling this without an argument passes true for onlyContacless.
        /// </summary>
        bool CheckConnectedReaders(bool onlyContacless = true);
        List<USBDeviceInfo> GetDevicesInfo { get; }
        List<ICardReader> GetReaderList { get; }
        bool ConnectToReaders();
        bool StartReaderListener();
        bool StopReaderListener();
        ICardReader SelectedCardReader { get; set; }
        String Version { get; }
        ICardReader SelectDevice(int index);
        ICardReader SelectDevice(string name);
    }
}
