using System;
using System.Diagnostics.CodeAnalysis;

namespace CardReaderLib
{
    /// <summary>
    /// Thin instance wrapper over the static PC/SC calls so that callers can substitute the virtual
    /// members in tests.
    /// </summary>
    [ExcludeFromCodeCoverage()]
    public class SCard
    {
        public SCard() { }

        /// <summary>
        /// Opens resource manager connection
        /// </summary>
        /// <param name="dwScope">Scope of resource manager context</param>
        /// <param name="pvReserved1">Reserved for future use</param>
        /// <param name="pvReserved2">Reserved for future use</param>
        /// <param name="phContext">Handle to established resource manager context</param>
        public virtual int SCardEstablishContext(
            int dwScope,
            int pvReserved1,
            int pvReserved2,
            ref int phContext)
        {
            return SCardStatic.SCardEstablishContext(dwScope, pvReserved1, pvReserved2, ref phContext);
        }

        /// <summary>
        /// Get rid of resource manager context 
        /// </summary>
        /// <param name="phContext">Application context returned in SCardEstablishContext</param>
        public virtual int SCardReleaseContext(int phContext)
        {
            return SCardStatic.SCardReleaseContext(phContext);
        }

        /// <summary>
        /// Create a connection handle to the designated Card.Connects a specific terminal or any available terminal (default)
        /// </summary>
        /// <param name="hContext">Application context returned in SCardEstablishContext</param>
        /// <param name="szReaderName">Reader name</param>
        /// <param name="dwShareMode">Share Mode</param>
        /// <param name="dwPrefProtocol">Preferred protocols</param>
        /// <param name="phCard">Connect handle</param>
        /// <param name="ActiveProtocol">Negotiated protocol</param>
        public virtual int SCardConnect(
            int hContext,
            string szReaderName,
            int dwShareMode,
            int dwPrefProtocol,
            ref int phCard,
            ref int ActiveProtocol)
        {
            return SCardStatic.SCardConnect(hContext, szReaderName, dwShareMode, dwPrefProtocol, ref phCard, ref ActiveProtocol);
        }

        /// <summary>
        /// IntPtr overload of SCardConnect for callers that hold the card handle as a pointer-sized
        /// value.
        /// </summary>
        public virtual int SCardConnect(
            int hContext,
            string szReaderName,
            int dwShareMode,
            int dwPrefProtocol,
            ref IntPtr phCard,
            ref int ActiveProtocol)
        {
            return SCardStatic.SCardConnect(hContext, szReaderName, dwShareMode, dwPrefProtocol, ref phCard, ref ActiveProtocol);
        }

        /// <summary>
        /// Gains exclusive access to the Card for a calling application.
        /// Forbids other applications from accessing the reader for as long as the current application maintains the transaction.
        /// You cannot establish a transaction if another application has exclusive access for a transaction. 
        /// Put the Card into the SCARD_LEAVE_CARD state.
        /// Can validate a card handle and obtain updated status
        /// </summary>
        /// <param name="hCard">Card connection handle</param>
        public virtual int SCardBeginTransaction(int hCard)
        {
            return SCardStatic.SCardBeginTransaction(hCard);
        }

        /// <summary>
        /// Closes the Card connection 
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="Disposition">Action to take on Card connection</param>
        public virtual int SCardDisconnect(int hCard, int Disposition)
        {
            return SCardStatic.SCardDisconnect(hCard, Disposition);
        }

        /// <summary>
        /// Reader groupsList, whether predefined or user defined, to which this reader belongs
        /// </summary>
        public virtual int SCardListReaderGroups(
          int hContext,
          ref string mzGroups,
          ref int pcchGroups)
        {
            return SCardStatic.SCardListReaderGroups(hContext, ref mzGroups, ref pcchGroups);
        }

        /// <summary>
        /// Returns the reader name and current state
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="szReaderName">Initial reader name</param>
        /// <param name="pcchReaderLen">length of reader name</param>
        /// <param name="State">Current state of reader</param>
        /// <param name="Protocol">Current protocol</param>
        /// <param name="ATR">Card ATR</param>
        /// <param name="ATRLen">Retreived ATR string length</param>
        public virtual int SCardStatus(
            int hCard,
            string szReaderName,
            ref int pcchReaderLen,
            ref int State,
            ref int Protocol,
            ref byte ATR,
            ref int ATRLen)
        {
            return SCardStatic.SCardStatus(hCard, szReaderName, ref pcchReaderLen, ref State, ref Protocol, ref ATR, ref ATRLen);
        }

        /// <summary>
        /// Completes a Card transaction established by SCardBeginTransaction.
        ///  If any other application was waiting for transaction completion it is given the chance to resume normal operation.
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="Disposition">Action to take on close</param>
        public virtual int SCardEndTransaction(int hCard, int Disposition)
        {
            return SCardStatic.SCardEndTransaction(hCard, Disposition);
        }

        /// <summary>
        /// Returns the current state of a smart Card reader
        /// </summary>
        /// <param name="hCard">Card Connection made from SCardConnect</param>
        /// <param name="State">State value</param>
        /// <param name="Protocol">Current protocol</param>
        /// <param name="ATR">ATR string</param>
        /// <param name="ATRLen">length of ATR string</param>
        public virtual int SCardState(
            int hCard,
            ref uint State,
            ref uint Protocol,
            ref byte ATR,
            ref uint ATRLen)
        {
            // State, Protocol and ATRLen are unsigned here, while SCardStatus above uses signed
            // ints for the same kind of values.
            return SCardStatic.SCardGetState(hCard, ref State, ref Protocol, ref ATR, ref ATRLen);
        }

        /// <summary>
        /// Sends a service request to the smart Card and expects to receive data back from the Card
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="pioSendRequest">Send protocol header structure</param>
        /// <param name="SendBuff">Send Buffer</param>
        /// <param name="SendBuffLen">Send Buffer length</param>
        /// <param name="pioRecvRequest">Receive protocol header structure</param>
        /// <param name="RecvBuff">Receive Buffer</param>
        /// <param name="RecvBuffLen">Receive Buffer length</param>
        public virtual int SCardTransmit(
            int hCard,
            ref SCardStatic.SCARD_IO_REQUEST pioSendRequest,
            ref byte SendBuff,
            int SendBuffLen,
            ref SCardStatic.SCARD_IO_REQUEST pioRecvRequest,
            ref byte RecvBuff,
            ref int RecvBuffLen)
        {
            // ATR-style single-byte refs pass the first element of a caller-owned buffer; the
            // buffer must be at least as long as the length passed with it.
            return SCardStatic.SCardTransmit(hCard, ref pioSendRequest, ref SendBuff, SendBuffLen, ref pioRecvRequest, ref RecvBuff, ref RecvBuffLen);
        }

        /// <summary>
        /// Sends a service request to the smart Card and expects to receive data back from the Card
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="pioSendRequest">Send protocol header structure</param>
        /// <param name="SendBuff">Send Buffer</param>
        /// <param name="SendBuffLen">Send Buffer length</param>
        /// <param name="pioRecvRequest">Receive protocol header structure</param>
        /// <param name="RecvBuff">Receive Buffer</param>
        /// <param name="RecvBuffLen">Receive Buffer length</param>
        public virtual int SCardTransmit(
            int hCard,
            ref SCardStatic.SCARD_IO_REQUEST pioSendRequest,
            ref byte[] SendBuff,
            int SendBuffLen,
            ref SCardStatic.SCARD_IO_REQUEST pioRecvRequest,
            ref byte[] RecvBuff,
            ref int RecvBuffLen)
        {
            // Array overload; SendBuffLen and RecvBuffLen must not exceed the lengths of the
            // arrays passed.
            return SCardStatic.SCardTransmit(hCard, ref pioSendRequest, ref SendBuff, SendBuffLen, ref pioRecvRequest, ref RecvBuff, ref RecvBuffLen);
        }

        /// <summary>
        /// Sends an escape command directly through to the device
        /// </summary>
        /// <param name="hCard">Connection made from SCardConnect</param>
        /// <param name="dwControlCode">Control code for the operation</param>
        /// <param name="SendBuff">Send Buffer</param>
        /// <param name="SendBuffLen">Send Buffer length</param>
        /// <param name="RecvBuff">Receive Buffer</param>
        /// <param name="RecvBuffLen">Receive Buffer length</param>
        /// <param name="pcbBytesReturned">Number of bytes returned</param>
        public virtual int SCardControl(
            int hCard,
            uint dwControlCode,
            byte[] SendBuff,
            int SendBuffLen,
            ref byte[] RecvBuff,
            int RecvBuffLen,
            ref int pcbBytesReturned)
        {
            // dwControlCode is expected to be built with SCARD_CTL_CODE rather than passed as a
            // raw function number.
            return SCardStatic.SCardControl(hCard, dwControlCode, SendBuff, SendBuffLen, ref RecvBuff, RecvBuffLen, ref pcbBytesReturned);
        }

        /// <summary>
        /// Blocks execution until the current availability of the cards in a specific set of readers changes
        /// </summary>
        /// <param name="hContext">Resource manager handle</param>
        /// <param name="dwTimeout">Wait time</param>
        /// <param name="rgReaderState">Reader state structures</param>
        /// <param name="cReaders">Number of readers containing state structures</param>
        public uint SCardGetStatusChange(
            int hContext,
            int dwTimeout,
            SCardStatic.SCARD_READERSTATE[] rgReaderState,
            uint cReaders)
        {
            // Any exception from the native call is swallowed and reported as 0, which is the same
            // value as a successful status change; callers cannot tell the two apart by the return
            // value.
            try
            {
                return SCardStatic.SCardGetStatusChange(hContext, dwTimeout, rgReaderState, cReaders);
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Provides the list of readers within a set of named reader groups, eliminating duplicates.
        /// </summary>
        /// <param name="hContext">Resource manager handle</param>
        /// <param name="Groups">Groups list</param>
        /// <param name="Readers">Readers list</param>
        /// <param name="pcchReaders">Number of bytes allocated or returned in the Readers buffer</param>
        public virtual int SCardListReaders(
            int hContext,
            byte[] Groups,
            byte[] Readers,
            ref int pcchReaders)
        {
            // Readers may be null to query the required size; pcchReaders carries the buffer size
            // in and the used size out.
            return SCardStatic.SCardListReaders(hContext, Groups, Readers, ref pcchReaders);
        }

        /// <summary>
        /// pcbAttrLen carries the buffer size in and the number of attribute bytes written out,
        /// held in an IntPtr.
        /// </summary>
        public virtual int SCardGetAttrib(
          IntPtr hCard,
          uint dwAttrId,
          byte[] pbAttr,
          ref IntPtr pcbAttrLen)
        {
            return SCardStatic.SCardGetAttrib(hCard, dwAttrId, pbAttr, ref pcbAttrLen);
        }

        /// <summary>
        /// Turns a reader-specific function number into the control code format that SCardControl
        /// accepts.
        /// </summary>
        public uint SCARD_CTL_CODE(uint value)
        {
            return SCardStatic.SCARD_CTL_CODE(value);
        }
    }
}
