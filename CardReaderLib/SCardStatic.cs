/*
 * Gives managed code access to the PC/SC calls in winscard.dll. It adds small wrappers that turn
 * byte arrays into the by-reference first-element form some imports expect, builds reader control
 * codes and turns return codes into text. Every import returns a PC/SC status code, compared
 * against SCARD_S_SUCCESS. Per the PC/SC API, a caller establishes a context, connects to a card,
 * transmits, disconnects and releases the context. This class does not enforce that order.
 */
using System;
using System.Runtime.InteropServices;

namespace CardReaderLib
{
    /// <summary>
    /// P/Invoke declarations of winscard.dll (PC/SC) with the constants, enums and structs the
    /// card reader classes use. Handles are 32-bit ints as in the 32-bit Windows signatures.
    /// </summary>
    public static class SCardStatic
    {
        /// <summary>
        /// The value every call here returns on success. Any other value is an error code that
        /// GetScardErrMsg can turn into text.
        /// </summary>
        public const int SCARD_S_SUCCESS = 0;

        /// <summary>
        /// Bit flags for dwCurrentState and dwEventState of SCARD_READERSTATE. Passing UNAWARE as
        /// the current state makes SCardGetStatusChange report the present state at once. CHANGED
        /// is set in the event state when it differs from the state passed in.
        /// </summary>
        public enum SCardState : uint
        {
            UNAWARE = 0x00000000,
            IGNORE = 0x00000001,
            CHANGED = 0x00000002,
            INUSE = 0x00000100
        }

        /// <summary>
        /// Declared uint because PC/SC error codes such as 0x8010002E are above int.MaxValue.
        /// GetScardErrMsg casts the int return value to compare against them.
        /// </summary>
        public enum SCardErrorCode : uint
        {
            S_SUCCESS = 0x00000000,
            E_NODEVICE = 0x8010002E
        }

        public enum SCardScope
        {
            /// <summary>
            /// Passed as dwScope to SCardEstablishContext.
            /// </summary>
            SCARD_SCOPE_SYSTEM = 2
        }

        /// <summary>
        /// Protocol header used by SCardTransmit. cbPciLength holds the size of this struct, 8
        /// bytes with its two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        /// <summary>
        /// Ansi strings match the A entry points. rgbAtr is marshalled inline as 36 bytes to match
        /// the native layout, and cbAtr says how many of them are valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref int phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(int phContext);

        /// <summary>
        /// Same native function as the next overload. That one returns the card handle as an
        /// IntPtr, the type SCardGetAttrib takes.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(int hContext, string szReaderName, int dwShareMode, int dwPrefProtocol, ref int phCard, ref int ActiveProtocol);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(int hContext, string szReaderName, int dwShareMode, int dwPrefProtocol, ref IntPtr phCard, ref int ActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardBeginTransaction(int hCard);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(int hCard, int Disposition);

        [DllImport("winscard.dll", EntryPoint = "SCardListReaderGroupsA", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaderGroups(int hContext, ref string mzGroups, ref int pcchGroups);

        /// <summary>
        /// ATR is the first byte of the caller's buffer. Per PC/SC, ATRLen goes in as the buffer
        /// size and comes back as the number of bytes written.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardStatusA", CharSet = CharSet.Ansi)]
        public static extern int SCardStatus(int hCard, string szReaderName, ref int pcchReaderLen, ref int State, ref int Protocol, ref byte ATR, ref int ATRLen);

        [DllImport("winscard.dll")]
        public static extern int SCardEndTransaction(int hCard, int Disposition);

        /// <summary>
        /// The ATR buffer and ATRLen work as in SCardStatus: ATRLen goes in as the buffer size and
        /// comes back as the bytes written.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardState")]
        public static extern int SCardGetState(int hCard, ref uint State, ref uint Protocol, ref byte ATR, ref uint ATRLen);

        /// <summary>
        /// Per PC/SC, RecvBuffLen goes in as the capacity of RecvBuff and comes back as the number
        /// of bytes received.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern int SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte SendBuff, int SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, ref byte RecvBuff, ref int RecvBuffLen);

        /// <summary>
        /// Array form of SCardTransmit: passes the first element of each buffer to the native call.
        /// </summary>
        public static int SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte[] SendBuff, int SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, ref byte[] RecvBuff, ref int RecvBuffLen)
        {
            // Indexing element 0 hands the native call the address of each array's data. A null
            // array throws NullReferenceException and an empty one throws IndexOutOfRangeException
            // before winscard is called.
            return SCardTransmit(hCard, ref pioSendRequest, ref SendBuff[0], SendBuffLen, ref pioRecvRequest, ref RecvBuff[0], ref RecvBuffLen);
        }

        /// <summary>
        /// The byte arrays are passed as arrays. [Out] has the marshaller copy the received bytes
        /// back into RecvBuff, and pcbBytesReturned gives their count.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardControl")]
        private static extern int SCardControlNative(int hCard, uint dwControlCode, byte[] SendBuff, int SendBuffLen, [Out] byte[] RecvBuff, int RecvBuffLen, ref int pcbBytesReturned);

        public static int SCardControl(int hCard, uint dwControlCode, byte[] SendBuff, int SendBuffLen, ref byte[] RecvBuff, int RecvBuffLen, ref int pcbBytesReturned)
        {
            // The same array the caller passed is handed on, so the caller's RecvBuff receives the
            // reply.
            return SCardControlNative(hCard, dwControlCode, SendBuff, SendBuffLen, RecvBuff, RecvBuffLen, ref pcbBytesReturned);
        }

        /// <summary>
        /// [In, Out] sends the current states and writes each element's event state and ATR back
        /// into the array. cReaders is the number of elements to use, and dwTimeout is in
        /// milliseconds.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern uint SCardGetStatusChange(int hContext, int dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderState, uint cReaders);

        /// <summary>
        /// Readers comes back as ANSI names separated by zero bytes and ended by an extra zero.
        /// pcchReaders goes in as the buffer length and comes back as the length used.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaders(int hContext, byte[] Groups, [Out] byte[] Readers, ref int pcchReaders);

        [DllImport("winscard.dll")]
        public static extern int SCardGetAttrib(IntPtr hCard, uint dwAttrId, [Out] byte[] pbAttr, ref IntPtr pcbAttrLen);

        /// <summary>
        /// Control code of a reader-specific function (FILE_DEVICE_SMARTCARD, METHOD_BUFFERED).
        /// </summary>
        public static uint SCARD_CTL_CODE(uint value)
        {
            // FILE_DEVICE_SMARTCARD (0x31) goes in the high word and the function number is
            // shifted past the two method bits. For example, value 1 gives 0x310004. Function
            // numbers above 0x3FFF spill into the device bits.
            return (0x31u << 16) | (value << 2);
        }

        /// <summary>
        /// Text of a PC/SC return code.
        /// </summary>
        public static string GetScardErrMsg(int ReturnCode)
        {
            // The unchecked cast keeps the bit pattern, so a negative int such as -2146435070
            // becomes 0x80100002 and can match the uint enum values.
            switch (unchecked((uint)ReturnCode))
            {
                case (uint)SCardErrorCode.S_SUCCESS: return "SCARD_S_SUCCESS: Kein Fehler.";
                case (uint)SCardErrorCode.E_NODEVICE: return "SCARD_E_NO_READERS_AVAILABLE: Kein Kartenleser verfügbar.";
                // X8 prints a negative int as its 32-bit pattern; for example, -2146435070 gives
                // "Fehlercode 0x80100002".
                default: return "Fehlercode 0x" + ReturnCode.ToString("X8");
            }
        }
    }
}
