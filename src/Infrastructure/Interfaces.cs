/*
 * COM-visible contracts for the PC-POS client. IPosClientBase lists the calls a COM caller makes,
 * and IPosClientEventBase is the dispatch interface through which the three events reach a COM
 * sink. One read-only interface per event-argument class exposes that class's fields, and the
 * three empty dispatch interfaces declare no members. Callers run Init first, then either
 * WaitForPos with SendAmount from the CardSwiped handler or BlockingTransaction alone, and Dispose
 * last.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// The methods of PosClientBase that a COM caller uses.
    /// </summary>
    [ComVisible(true), Guid("A8329CCA-1FD5-4FDB-B787-6C482C0FB816"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPosClientBase
    {
        bool Init(AccountType accountType, ClientLanguage language, string comPort);
        /// <summary>
        /// In the network variant the listening port comes before the IP address, whereas the
        /// serial overload takes a single port name.
        /// </summary>
        bool Init(AccountType accountType, ClientLanguage language, int listenPort, string ip);
        bool WaitForPos(int timeout);
        bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout);
        PosResultEventArgs BlockingTransaction(List<string> amount, List<PrintItemResult> printList, int timeout);
        void Dispose();
        /// <summary>
        /// The tests show that this overload frees the listening port, as Dispose() does.
        /// </summary>
        void Dispose(string token);
    }

    /// <summary>
    /// Event source of PosClientBase: its three events as methods.
    /// </summary>
    [ComVisible(true), Guid("CB215508-DB63-4453-9EC8-E8E2287FD21F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosClientEventBase
    {
        /// <summary>
        /// The DispIds are the numbers a COM sink binds each event to, so renumbering them breaks
        /// existing sinks.
        /// </summary>
        [DispId(1)]
        void CardSwiped(object sender, CardSwipedEventArgs e);
        [DispId(2)]
        void ErrorReceived(object sender, ErrorReceivedEventArgs e);
        [DispId(3)]
        void PosResultReceived(object sender, PosResultEventArgs e);
    }

    /// <summary>
    /// Each GUID identifies its interface to COM, and changing one breaks callers already
    /// registered against it.
    /// </summary>
    [ComVisible(true), Guid("4DD23B8F-5723-4481-B325-A7C6BC473306")]
    public interface ICardSwipedEventArgs
    {
        string CardNumber { get; }
        string TerminalId { get; }
        string AuthorizationId { get; }
    }

    [ComVisible(true), Guid("C98E15F6-806A-4649-8401-C047B439791D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICardSwipedEventArgsEvent
    {
    }

    [ComVisible(true), Guid("FE54863D-9160-409A-8AEE-4603878EFA03")]
    public interface IErrorReceivedEventArgs
    {
        string AuthorizationId { get; }
        string ErrorCode { get; }
        string ErrorDescription { get; }
        string TerminalId { get; }
    }

    [ComVisible(true), Guid("27B9F313-2CA8-4367-A32C-E9FD562F7EB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IErrorReceivedEventArgsEvent
    {
    }

    [ComVisible(true), Guid("AC692004-8973-4E35-8C2C-09132C49A94B")]
    public interface IPosResultEventArgs
    {
        bool IsSuccessful { get; }
        string AuthorizationId { get; }
        string ResponseCode { get; }
        string ResponseDescription { get; }
        string PaidAmount { get; }
        string TraceNumber { get; }
        string SerialId { get; }
        string TxnDate { get; }
        string ReturnPAN { get; }
        string TerminalID { get; }
    }

    [ComVisible(true), Guid("B44E13BF-7D84-45DD-9123-F25B7008EF22"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPosResultEventArgsEvent
    {
    }

    /// <summary>
    /// Implemented by the serial and the network transport; their members are internal.
    /// </summary>
    public interface IPCPOS
    {
    }
}
