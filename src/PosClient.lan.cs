/*
 * Runs a TCP listener on a local IPv4 address and port. It waits for one POS connection and drives
 * a byte-level exchange with it: a card frame arrives while State is Msg0x89, the client answers
 * with ACK and a 0x91 amount frame, a 0x92 result frame follows, and a final EOT closes the
 * exchange. ReadCallback sends each received chunk to a handler chosen by State. Outcomes go
 * either to the CardSwiped, ErrorReceived and PosResultReceived events or, in blocking mode, into
 * _posResultEventArgs, which BlockingTransaction polls. A System.Timers.Timer ends the wait with
 * response code "68". The constructor binds the socket; WaitForPos or BlockingTransaction must run
 * next to start accepting.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Infrastructure;
using Telbebex.Pc2Pos.Infrastructure;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Timers;

namespace Telbebex.Pc2Pos
{
    /// <summary>
    /// One instance serves one POS link at a time. The handler socket, State, Transaction and the
    /// blocking fields are shared between caller threads, socket callbacks and the timer thread,
    /// with no locking.
    /// </summary>
    public class PosClientLan : IPCPOS
    {
        #region Private
        /// <summary>
        /// Built by StartListening from ServerIpAddress and ListenPort each time a new listener
        /// socket is bound.
        /// </summary>
        private IPEndPoint localEndPoint;
        private readonly System.Threading.ManualResetEvent allDone = new System.Threading.ManualResetEvent(false);

        // Call Back List
        private Dictionary<string, StateObject> clients = new Dictionary<string, StateObject>();

        /// <summary>
        /// Socket of the currently accepted POS connection. AcceptCallback and ReadCallback
        /// overwrite it, and every outgoing frame goes through it. Send does nothing while it is
        /// null.
        /// </summary>
        private Socket handler = null;
        /// <summary>
        /// Bound listening socket. Null means the next StartListening creates and binds a fresh
        /// one.
        /// </summary>
        private Socket listener = null;
        /// <summary>
        /// Checked at the top of AcceptCallback, ReadCallback and ReceiveMessage0x92 so callbacks
        /// that finish after shutdown return without acting. CloseSocket and an incoming EOT clear
        /// it; WaitForPos and BlockingTransaction set it again.
        /// </summary>
        private bool _continueWaiting = true;
        /// <summary>
        /// Set when a print list is rejected and cleared on each new card swipe. When an EOT
        /// arrives before a result, it makes ReadCallback report "96" instead of "98".
        /// </summary>
        private bool _additionalDataError = false;
        #endregion

        private TransactionParameters _Transaction;
        /// <summary>
        /// Authorization id given to the constructor. It seeds every new TransactionParameters on a
        /// card swipe, and BlockingTransaction's validation pads it in place to six characters.
        /// </summary>
        private string _authorizationId;
        /// <summary>
        /// Set by SendAmountValidation: Share when the amount string holds commas, Single
        /// otherwise.
        /// </summary>
        private AccountType _accountType;
        private ILog _logger;
        private readonly string _ConfigPathValue = Common.LogPath + "PosClientLan.txt";

        /// <summary>
        /// Saved by BlockingTransaction so that ReceiveMessage0x89 can send the 0x91 frame itself
        /// as soon as the card arrives, with no caller involved.
        /// </summary>
        private int _blockingTimeout;
        private string _blockingAmount = string.Empty;
        /// <summary>
        /// Switches result delivery: when true, the Raise methods and the timer write into
        /// _posResultEventArgs instead of raising events, and CardSwiped is not raised.
        /// </summary>
        private bool _isBlockingTransaction = false;
        private List<PrintItemResult> _blockingPrintList = null;
        /// <summary>
        /// Set only by the timer handler in blocking mode. It is one of the two exit conditions of
        /// BlockingTransaction's polling loop; SetTimer clears it.
        /// </summary>
        private bool _endOfTimer = false;
        /// <summary>
        /// Result slot for blocking mode, filled by RaisePosResultReceivedEvent,
        /// RaiseErrorRecieved, OnTimedEventLan or CreateErrorPosResultEventArgs.
        /// BlockingTransaction returns whichever value lands here first.
        /// </summary>
        private PosResultEventArgs _posResultEventArgs = null;

        #region Internal Properties
        /// <summary>
        /// The message the exchange expects next: Msg0x89 while waiting for a card, Msg0x91 after
        /// the card is ACKed, Msg0x92 once the amount is sent, and MsgEOT after a valid result.
        /// ReadCallback uses it to route frames and to decide how an EOT ends the exchange.
        /// </summary>
        private MessageState State { get; set; }

        private TransactionParameters Transaction
        {
            get { return _Transaction; }
            set { _Transaction = value; }
        }
        /// <summary>
        /// Created on first use. That first get clears every appender on the root of the shared
        /// log4net repository and sets up a file appender to _ConfigPathValue, so other loggers in
        /// the same process also write to this file afterwards.
        /// </summary>
        private ILog _logHelper
        {
            get
            {
                if (_logger != null)
                    return _logger;

                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.RemoveAllAppenders();
                FileAppender fileAppender = new FileAppender();
                fileAppender.AppendToFile = true;
                // MinimalLock opens the file only for each write, so other processes can open the
                // log between writes.
                fileAppender.LockingModel = new FileAppender.MinimalLock();
                fileAppender.File = _ConfigPathValue;
                PatternLayout patternLayout = new PatternLayout();
                patternLayout.ConversionPattern = "%d [%2%t] %-5p [%-10c]   %m%n%n";
                patternLayout.ActivateOptions();
                fileAppender.Layout = patternLayout;
                fileAppender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(fileAppender);

                // The logger is named after the type that declares this getter, PosClientLan.
                _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                return _logger;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                _logger = value;
            }
        }
        internal string ServerIpAddress { get; set; }
        internal int ListenPort { get; set; }
        internal ClientLanguage Language { get; set; }
        #endregion

        #region Events
        public event CardSwipedDelegate CardSwiped;
        public event ErrorReceivedDelegate ErrorReceived;
        public event PosResultReceivedDelegate PosResultReceived;
        #endregion

        #region Constructor

        /// <summary>
        /// Validates the port and IP, checks that the IP belongs to this machine, creates the
        /// timeout timer and binds the listener. Port numbers 0 to 999 fail the length test: 80
        /// gives "80", two characters, and throws, while 8080 passes.
        /// </summary>
        internal PosClientLan(Int32 port, string IP, string auth)
        {
            if (port < 0 || port.ToString().Length < 4 || string.IsNullOrEmpty(IP))
                throw new ArgumentException("Port or IP is wrong.");

            bool flagIp = false;
            // Resolves this host's own name to get its addresses; IP must match one of their
            // textual forms exactly.
            var host = Dns.Resolve(Dns.GetHostName());
            foreach (var ipAddress in host.AddressList)
            {
                if (ipAddress.ToString() == IP)
                {
                    flagIp = true;
                }
            }
            if (!flagIp)
            {
                _logHelper.ErrorFormat("Method : PosClientLan . Error occured. message: \"{0}\"",
                                    "IP is wrong.");
                throw new ArgumentException("IP is wrong.");
            }

            ListenPort = port;
            ServerIpAddress = IP;
            _authorizationId = auth;
            // The timer is created here but only armed later by SetTimer. Its Elapsed handler runs
            // on a thread pool thread.
            TimeoutTimer = new Timer();
            TimeoutTimer.Elapsed += new ElapsedEventHandler(OnTimedEventLan);
            // A bind failure is only logged: listener stays null, and the later StartListening
            // call in WaitForPos or BlockingTransaction tries the bind again.
            StartListening();
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Non-blocking start. It arms the timer, sets State to wait for a card frame, begins an
        /// asynchronous accept and returns true at once. The card then arrives through CardSwiped,
        /// and the caller answers it with SendAmount.
        /// </summary>
        internal bool WaitForPos(int timeout)
        {
            // Clears any blocking mode left from an earlier BlockingTransaction, so results go out
            // through the events again.
            _isBlockingTransaction = false;
            _logHelper.InfoFormat("Method : WaitForPos called.timeout:{0}",
                                    timeout);
            TimeoutSec = timeout;
            // A timeout of 0 leaves the timer disabled, so only the POS or a socket error can end
            // the exchange.
            SetTimer(timeout);

            if (ListenPort == 0 || string.IsNullOrEmpty(ServerIpAddress))
            {
                _logHelper.ErrorFormat("Method : WaitForPos . Error occured. message: \"{0}\"",
                                    "There is no Port specified.");
                throw new Exception(string.Format("There is no ListenPort/ServerIPAddress specified."));
            }

            try
            {
                State = MessageState.Msg0x89;
                _continueWaiting = true;
                StartListening();
                // ContinueListening throws when the bind failed and listener is null; the catch
                // turns that into a false return.
                ContinueListening();
                return true;
            }
            catch (Exception)
            {
                _logHelper.ErrorFormat("Method : WaitForPos Error occured.");
                return false;
            }
        }
        /// <summary>
        /// Joins the amount list with commas and checks the share sum in SendAmountInitialization
        /// before passing the string to the other overload.
        /// </summary>
        internal bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            string amn;
            if (!SendAmountInitialization(amount, out amn))
                return false;

            return SendAmount(amn, authorizationId, printList, timeout);
        }

        /// <summary>
        /// Sends the amount after a card swipe. It checks the print list limits, re-arms the timer,
        /// validates the amount and authorization id, writes the 0x91 frame and moves State to
        /// Msg0x92. It needs Transaction to be set by ReceiveMessage0x89 first, because the first
        /// log line reads Transaction.TransactionUniqueId.
        /// </summary>
        internal bool SendAmount(string amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            _logHelper.DebugFormat("Method : SendAmount Before Call -  Txn Guid: \"{0}\",{1}amount: \"{2}\",{3}authorizationId : \"{4}\",{5}timeout : \"{6}\"",
                                    Transaction.TransactionUniqueId, Environment.NewLine,
                                    amount, Environment.NewLine,
                                    authorizationId, Environment.NewLine,
                                    timeout);
            // Limits: at most 9 entries, Item and Value each at most 25 characters, and at most
            // 350 characters summed over all entries. With entries of 25+25=50 characters, seven
            // reach exactly 350 and pass, while an eighth brings the total to 400 and is rejected.
            if (printList != null)
            {
                if (printList.Count > 9)
                {
                    _logHelper.ErrorFormat("SendAmount printList Error.  Txn Guid: {0} . PrintList has more than 10 Item/Value: {1}",
                                    Transaction.TransactionUniqueId,
                                    printList.Count);
                    // NAK tells the POS the request is refused. RaiseErrorRecieved then sends EOT,
                    // stops the timer, reports "27" and disposes the sockets. The flag makes a
                    // later EOT from the POS report "96".
                    SendMsg(MessageState.MsgNak);
                    RaiseErrorRecieved("27");
                    _additionalDataError = true;
                    return false;
                }

                int printListLength = 0;
                foreach (PrintItemResult printData in printList)
                {
                    if (printData.Item.Length > 25 || printData.Value.Length > 25)
                    {
                        _logHelper.ErrorFormat("SendAmount printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ",
                                      Transaction.TransactionUniqueId,
                                      printData.Item,
                                      printData.Value);
                        SendMsg(MessageState.MsgNak);
                        RaiseErrorRecieved("27");
                        _additionalDataError = true;
                        return false;
                    }

                    printListLength = printListLength + printData.Item.Length + printData.Value.Length;
                    if (printListLength > 350)
                    {
                        _logHelper.ErrorFormat("SendAmount printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}",
                                      Transaction.TransactionUniqueId,
                                      printList.ToString().Length);
                        SendMsg(MessageState.MsgNak);
                        RaiseErrorRecieved("27");
                        _additionalDataError = true;
                        return false;
                    }
                }
            }

            // Re-arms the timeout so it now covers the wait for the 0x92 result.
            TimeoutSec = timeout;
            SetTimer(timeout);
            try
            {
                // SendAmountValidation may raise ErrorReceived itself. Exceptions thrown here or
                // while sending are caught below, and the method returns false.
                if (!SendAmountValidation(amount, ref authorizationId))
                    return false;

                SendMessage0x91(amount, authorizationId, printList);
                // State changes only after the frame is queued, so the next multi-byte message
                // from the POS goes to ReceiveMessage0x92.
                State = MessageState.Msg0x92;

                _logHelper.InfoFormat("Method : SendAmount . Amount \"{0}\" Sent", amount);

                _logHelper.DebugFormat("Method : SendAmount After Call - amount: \"{0}\" - authorizationId : \"{1}\" - ReqAmount : \"{2}\"",
                                        amount, authorizationId,
                                        Transaction.ReqAmount);
                return true;
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Error occured in \"SendAmount\" method (catch).  Txn Guid: \"{0}\",{1}message: \"{2}\"",
                    Transaction.TransactionUniqueId, Environment.NewLine, ex.InnerException);
                return false;
            }
        }

        /// <summary>
        /// Closes the listener (which also clears _continueWaiting), closes the client connection
        /// and stops the timer. Every step checks for null first, so calling it again has no
        /// further effect.
        /// </summary>
        internal void Dispose()
        {
            CloseSocket();
            if (handler != null)
            {
                handler.Close();
                handler = null;
            }
            UnSetTimer();
        }

        /// <summary>
        /// Synchronous variant. It validates everything up front, stores the amount for
        /// ReceiveMessage0x89 to send, starts listening and polls every 100 ms until a result or
        /// the timer ends the wait. Up-front failures return error args with "96" for print list
        /// problems or "95" for amount problems; an exception while listening returns null.
        /// </summary>
        internal PosResultEventArgs BlockingTransaction(List<string> amount, List<PrintItemResult> printList, int timeout)
        {
            _logHelper.InfoFormat("Method : BlockingTransaction called.timeout:{0}",
                                    timeout);

            TimeoutSec = timeout;
            SetTimer(timeout);

            if (printList != null)
            {
                // Built before the checks because CreateErrorPosResultEventArgs also stores its
                // result in _posResultEventArgs. The caller receives "96", while
                // RaiseErrorRecieved reports "27" separately.
                PosResultEventArgs errorResult = CreateErrorPosResultEventArgs("96");
                if (printList.Count > 9)
                {
                    _logHelper.ErrorFormat("BlockingTransaction printList Error.  Txn Guid: {0} . PrintList has more than 10 Item/Value: {1}",
                                    (Transaction == null) ? Guid.Empty : Transaction.TransactionUniqueId,
                                    printList.Count);
                    SendMsg(MessageState.MsgNak);
                    RaiseErrorRecieved("27");
                    _additionalDataError = true;
                    return errorResult;
                }

                int printListLength = 0;
                foreach (PrintItemResult printData in printList)
                {
                    if (printData.Item.Length > 25 || printData.Value.Length > 25)
                    {
                        _logHelper.ErrorFormat("BlockingTransaction printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ",
                                      (Transaction == null) ? Guid.Empty : Transaction.TransactionUniqueId,
                                      printData.Item,
                                      printData.Value);
                        SendMsg(MessageState.MsgNak);
                        RaiseErrorRecieved("27");
                        _additionalDataError = true;
                        return errorResult;
                    }

                    printListLength = printListLength + printData.Item.Length + printData.Value.Length;
                    if (printListLength > 350)
                    {
                        _logHelper.ErrorFormat("BlockingTransaction printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}",
                                      (Transaction == null) ? Guid.Empty : Transaction.TransactionUniqueId,
                                      printList.ToString().Length);
                        SendMsg(MessageState.MsgNak);
                        RaiseErrorRecieved("27");
                        _additionalDataError = true;
                        return errorResult;
                    }
                }
            }

            string amn;
            // Both checks must pass: the share sum rule first, then the minimum amount and
            // authorization id rules. Passing the field _authorizationId by ref pads it in place
            // to six characters.
            if (!SendAmountInitialization(amount, out amn))
            {
                return CreateErrorPosResultEventArgs("95");
            }
            else
            {
                if (!SendAmountValidation(amn, ref _authorizationId))
                {
                    return CreateErrorPosResultEventArgs("95");
                }
            }
            _logHelper.InfoFormat("Method : BlockingTransaction Amout calculated. Amount:{0}", amn);

            // Cleared so the loop below waits for a fresh result and not one left by an earlier
            // call or by the error paths above.
            _posResultEventArgs = null;

            _blockingTimeout = timeout;
            _blockingAmount = amn;
            // From here on, ReceiveMessage0x89 sends the stored amount when the card frame
            // arrives, and every outcome is written to _posResultEventArgs instead of raising
            // events.
            _isBlockingTransaction = true;
            _blockingPrintList = printList;

            if (ListenPort == 0 || string.IsNullOrEmpty(ServerIpAddress))
            {
                _logHelper.ErrorFormat("Method : WaitForPos . Error occured. message: \"{0}\"",
                                    "There is no Port specified.");
                throw new Exception(string.Format("There is no ListenPort/ServerIPAddress specified."));
            }

            try
            {
                State = MessageState.Msg0x89;
                _continueWaiting = true;
                StartListening();
                ContinueListening();

                // Runs on the caller's thread until a socket callback or the timer fills the
                // result. With a timeout of 0 the timer is never armed, so the loop ends only when
                // the POS exchange produces a result.
                while (_posResultEventArgs == null && !_endOfTimer)
                {
                    System.Threading.Thread.Sleep(100);
                }
                return _posResultEventArgs;
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : BlockingTransaction Error occured. message: {0}",
                                      ex.InnerException);
                return null;
            }
        }
        #endregion

        #region Receive Messages

        //Received Presentation Card information
        private void ReceiveMessage0x89(Byte[] msg)
        {
            // Handles a message received while State is Msg0x89. A valid frame with a PAN of at
            // least 16 characters is ACKed, starts a new Transaction and either raises CardSwiped
            // or, in blocking mode, sends the stored amount at once. Any other frame gets NAK and
            // State stays Msg0x89, so the next frame is again treated as a card.
            _logHelper.InfoFormat("Message0x89 Received");
            _logHelper.DebugFormat("Method : ReceiveMessage0x89 Before Call - msg: \"{0}\"",
                                                    msg.hexString());
            bool ValidateResult = false;
            string PAN = string.Empty;
            string TerminalId = string.Empty;

            ValidateResult = Common.ValidateMessage(MessageState.Msg0x89, msg);
            _logHelper.DebugFormat("Method : ReceiveMessage0x89 ValidateMessage: \"{0}\"",
                                                    ValidateResult);
            if (ValidateResult)
            {
                PAN = Common.GetPAN(MessageState.Msg0x89, msg);
                TerminalId = Common.GetTerminalID(MessageState.Msg0x89, msg);
                _logHelper.DebugFormat("Method : ReceiveMessage0x89 pan size: \"{0}\"",
                                                        PAN.Length);
                if (PAN.Length >= 16)
                {
                    //Send signal to POS to check and send Additional data.
                    SendMsg(MessageState.MsgAck);
                    // In Msg0x91, multi-byte frames are ignored until SendAmount sends the amount
                    // and moves State to Msg0x92.
                    State = MessageState.Msg0x91;
                    // Each accepted swipe replaces the previous Transaction, so fields from an
                    // earlier exchange are not carried over.
                    Transaction = new TransactionParameters(_authorizationId)
                    {
                        PAN = PAN,
                        TerminalId = TerminalId

                    };
                    // A new card starts clean, so an earlier print list rejection no longer
                    // changes how an EOT is reported.
                    _additionalDataError = false;
                    // In non-blocking mode the caller is expected to answer this event with
                    // SendAmount, using the authorization id it carries.
                    if (CardSwiped != null && !_isBlockingTransaction)
                    {
                        _logHelper.InfoFormat("Card Swiped, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\",{5}TerminalID: \"{6}\".",
                            Transaction.TransactionUniqueId, Environment.NewLine, PAN.GetMasked(), Environment.NewLine,
                            Transaction.AuthorizationId, Environment.NewLine, Transaction.TerminalId);
                        var authIdTemp = (Transaction == null) ? "0" : Transaction.AuthorizationId;
                        CardSwiped(this, new CardSwipedEventArgs(PAN, TerminalId, string.Empty, authIdTemp));
                    }
                    if (_isBlockingTransaction)
                    {
                        // Runs on the socket callback thread. Any validation error is written to
                        // _posResultEventArgs through RaiseErrorRecieved, which also ends
                        // BlockingTransaction's loop.
                        SendAmount(_blockingAmount, _authorizationId, _blockingPrintList, _blockingTimeout);
                    }
                }
                else
                {
                    _logHelper.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, PAN is lower than 16 digits.{0} RawMsg: \"{1}\"", Environment.NewLine, msg.hexString());
                    SendMsg(MessageState.MsgNak);
                }
                return;
            }
            _logHelper.InfoFormat("Method : ReceiveMessage0x89 Card Swiped, Validate Result: false.{0} RawMsg: \"{1}\"", Environment.NewLine, msg.hexString());
            SendMsg(MessageState.MsgNak);
        }


        #endregion

        #region Sending Messages

        /// <summary>
        /// Builds and sends the 0x91 amount frame in a 1044-byte work buffer. Offset 0 is 0x02, 1-2
        /// hold a BCD length, 3-7 hold fixed header bytes, 8-15 the amount, 16-23 tip and 24-31 fee
        /// (both zero), and 35-40 the six ASCII bytes of the authorization id. An optional print
        /// section follows, then a trailer and an LRC byte. A comma-separated amount selects the
        /// share layout, which adds ten 8-byte amount blocks.
        /// </summary>
        private void SendMessage0x91(string amount, string authorizationId, List<PrintItemResult> printList)
        {
            _logHelper.InfoFormat("Method : SendMessage0x91 Before Call - Txn Guid: \"{0}\",{1}amount: \"{2}\" ,{3}authorizationId : \"{4}\"",
                                    Transaction.TransactionUniqueId, Environment.NewLine,
                                    amount, Environment.NewLine,
                                    authorizationId);
            //Build request 
            Byte[] share1 = new Byte[8];
            Byte[] share2 = new Byte[8];
            Byte[] share3 = new Byte[8];
            Byte[] share4 = new Byte[8];
            Byte[] share5 = new Byte[8];
            Byte[] share6 = new Byte[8];
            Byte[] share7 = new Byte[8];
            Byte[] share8 = new Byte[8];
            Byte[] share9 = new Byte[8];
            Byte[] totalAmount = new Byte[8];
            Byte[] reqAmount;
            Byte[] tipAmount;
            Byte[] feeAmount;
            Byte[] authId;
            Byte[] req1;
            Byte[] lrcPart;
            int reqLength = 0;
            // "12000" gives one element and the single layout. "3000,7000,10000" gives three
            // elements and the share layout.
            string[] authAmount = amount.Split(',');
            string strPrnList = Common.CreatePrintMessage(printList);
            _logHelper.InfoFormat("Method : SendMessage0x91 : strPrnList. Txn Guid: \"{0}\",{1} PrnList: \"{2}\"",
                                    Transaction.TransactionUniqueId, Environment.NewLine,
                                    strPrnList);
            // Single layout: the whole amount goes at offset 8, and the frame ends after the print
            // section with 0x00, 0x03 and the LRC.
            if (authAmount.Length == 1)
            {
                reqAmount = Utility.StringToBCD(amount, true, 8);
                tipAmount = new Byte[8];
                feeAmount = new Byte[8];
                // Array.Copy below takes exactly six bytes from this array, so the id must be at
                // least six ASCII characters; SendAmountValidation pads shorter ids with zeros.
                authId = System.Text.Encoding.ASCII.GetBytes(authorizationId);
                req1 = new Byte[1044];
                lrcPart = new Byte[req1.Length - 2];
                req1[0] = 0x02;
                // Common.CreatePrintMessage returns "0" when there is no print content, so the
                // text "0" stands for "no print section".
                if (strPrnList == "0")
                {
                    // Without a print list the length field is "39". With one, it is 39 + text
                    // length + 4, so a 20-character print text gives "63".
                    Byte[] lengthField = Utility.StringToBCD("39", true, 2);
                    Array.Copy(lengthField, 0, req1, 1, 2);
                }
                else
                {
                    reqLength = 39 + strPrnList.Length + 4;
                    Byte[] lengthField = Utility.StringToBCD(reqLength.ToString(), true, 2);
                    Array.Copy(lengthField, 0, req1, 1, 2);
                }
                req1[3] = 0x91;
                req1[4] = 0x00;
                req1[5] = 0x03; //Id-msgType
                req1[6] = 0x04; //Id-ReqAmount 04
                req1[7] = 0x02; //lenRes
                Array.Copy(reqAmount, 0, req1, 8, 8);
                Array.Copy(tipAmount, 0, req1, 16, 8);
                Array.Copy(feeAmount, 0, req1, 24, 8);
                Array.Copy(authId, 0, req1, 35, 6);
                if (strPrnList == "0")
                {
                    req1[41] = 0x00;
                    req1[42] = 0x03;
                    reqLength = 43;
                }
                else
                {
                    // Print section from offset 41: a 0x01 flag, the text length as three ASCII
                    // digits, then the text encoded with code page 1256.
                    reqLength = 41;
                    req1[reqLength++] = 0x01;
                    Byte[] prnListB = System.Text.Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    string prnListLength = strPrnList.Length.ToString();
                    // Left-pads the length with zeros to three digits: a length of 45 gives "045",
                    // and a length of 7 gives "007".
                    string zeros = new System.Text.StringBuilder(prnListLength.Length * (3 - prnListLength.Length)).Insert(0, "0", 3 - prnListLength.Length).ToString();
                    prnListLength = zeros + prnListLength;
                    Byte[] prnListLen = System.Text.Encoding.ASCII.GetBytes(prnListLength);
                    Array.Copy(prnListLen, 0, req1, reqLength, 3);
                    reqLength = reqLength + 3;
                    Array.Copy(prnListB, 0, req1, reqLength, strPrnList.Length);
                    reqLength = reqLength + strPrnList.Length;
                    req1[reqLength++] = 0x00;
                    req1[reqLength++] = 0x03;
                }
                // The LRC covers bytes 1 through 1042 of the work buffer, including its unused
                // zero tail, and is written at reqLength, just after the last frame byte.
                Array.Copy(req1, 1, lrcPart, 0, req1.Length - 2);
                req1[reqLength] = Utility.GetLRC(lrcPart);
                _logHelper.ErrorFormat("8888");
            }
            else
            {
                //PC2POS
                reqAmount = Utility.StringToBCD(authAmount[0], true, 8);
                totalAmount = Utility.StringToBCD(authAmount[authAmount.Length - 1], true, 8);
                var amt = new List<string>(authAmount);
                amt.RemoveAt(authAmount.Length - 1);
                authAmount = amt.ToArray();
                if (authAmount.Length > 1)
                    share1 = Utility.StringToBCD(authAmount[1], true, 8);
                if (authAmount.Length > 2)
                    share2 = Utility.StringToBCD(authAmount[2], true, 8);
                if (authAmount.Length > 3)
                    share3 = Utility.StringToBCD(authAmount[3], true, 8);
                if (authAmount.Length > 4)
                    share4 = Utility.StringToBCD(authAmount[4], true, 8);
                if (authAmount.Length > 5)
                    share5 = Utility.StringToBCD(authAmount[5], true, 8);
                if (authAmount.Length > 6)
                    share6 = Utility.StringToBCD(authAmount[6], true, 8);
                if (authAmount.Length > 7)
                    share7 = Utility.StringToBCD(authAmount[7], true, 8);
                if (authAmount.Length > 8)
                    share8 = Utility.StringToBCD(authAmount[8], true, 8);
                if (authAmount.Length > 9)
                    share9 = Utility.StringToBCD(authAmount[9], true, 8);
                tipAmount = new Byte[8];
                feeAmount = new Byte[8];
                authId = System.Text.Encoding.ASCII.GetBytes(authorizationId);
                req1 = new Byte[1044];
                lrcPart = new Byte[req1.Length - 2];
                req1[0] = 0x02;
                if (strPrnList == "0")
                {
                    Byte[] lengthField = Utility.StringToBCD("39", true, 2);
                    Array.Copy(lengthField, 0, req1, 1, 2);
                }
                else
                {
                    reqLength = 39 + strPrnList.Length + 4;
                    Byte[] lengthField = Utility.StringToBCD(reqLength.ToString(), true, 2);
                    Array.Copy(lengthField, 0, req1, 1, 2);
                }
                req1[3] = 0x91;
                req1[4] = 0x00;
                req1[5] = 0x03; //Id-msgType
                req1[6] = 0x04; //Id-ReqAmount 04
                req1[7] = 0x02; //lenRes
                Array.Copy(totalAmount, 0, req1, 8, 8);
                Array.Copy(tipAmount, 0, req1, 16, 8);
                Array.Copy(feeAmount, 0, req1, 24, 8);
                Array.Copy(authId, 0, req1, 35, 6);
                // With no print section only a 0x00 flag is written at offset 41, and the share
                // blocks start at offset 42.
                if (strPrnList == "0")
                {
                    req1[41] = 0x00;
                    reqLength = 42;
                }
                else
                {
                    reqLength = 41;
                    req1[reqLength++] = 0x01;
                    Byte[] prnListB = System.Text.Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    string prnListLength = strPrnList.Length.ToString();
                    string zeros = new System.Text.StringBuilder(prnListLength.Length * (3 - prnListLength.Length)).Insert(0, "0", 3 - prnListLength.Length).ToString();
                    prnListLength = zeros + prnListLength;
                    Byte[] prnListLen = System.Text.Encoding.ASCII.GetBytes(prnListLength);
                    Array.Copy(prnListLen, 0, req1, reqLength, 3);
                    reqLength = reqLength + 3;
                    Array.Copy(prnListB, 0, req1, reqLength, prnListB.Length);
                    reqLength = reqLength + strPrnList.Length;
                    req1[reqLength++] = 0x00;
                }
                // Ten 8-byte blocks follow in fixed order: reqAmount, then share1 to share9, so
                // the share layout always adds 80 bytes.
                Array.Copy(reqAmount, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share1, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share2, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share3, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share4, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share5, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share6, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share7, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share8, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                Array.Copy(share9, 0, req1, reqLength, 8);
                reqLength = reqLength + 8;
                // The share layout ends with a single 0x03 before the LRC byte.
                req1[reqLength++] = 0x03;
                Array.Copy(req1, 1, lrcPart, 0, req1.Length - 2);
                req1[reqLength] = Utility.GetLRC(lrcPart);
            }

            try
            {
                // Copies reqLength + 1 bytes so the LRC byte at index reqLength is sent along with
                // the frame.
                Byte[] reqSpecifiedLength = new Byte[reqLength + 1];
                Array.Copy(req1, 0, reqSpecifiedLength, 0, reqLength + 1);
                _logHelper.ErrorFormat("9999");
                Send(handler, reqSpecifiedLength);
                _logHelper.DebugFormat("Method : SendMessage0x91 After Call - TxtGuid: \"{0}\", {1}AuthId: \"{2}\", {3}message: \"{4}\"",
                                                        Transaction.TransactionUniqueId, Environment.NewLine,
                                                        Transaction.AuthorizationId, Environment.NewLine,
                                                        req1.hexString());
                _logHelper.InfoFormat("Message0x91 Sent.Txn Guid: \"{0}\",{1}amount: \"{2}\"",
                                        Transaction.TransactionUniqueId, Environment.NewLine,
                                        amount);
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : SendMessage0x91 : Error occured in Writing port. Txn Guid: \"{0}\",{1}message: \"{2}\"",
                     Transaction.TransactionUniqueId, Environment.NewLine,
                     ex.InnerException);
                // Rethrown so SendAmount's catch returns false.
                throw;
            }
        }
        #endregion

        #region Receive Messages
        /// <summary>
        /// Handles a message received while State is Msg0x92, the transaction result. It extracts
        /// the fields through Common and checks the paid amount against the requested total. On a
        /// valid PAN it ACKs, fills Transaction and sets State to MsgEOT so the POS's closing EOT
        /// raises the result. Transaction.ReqAmount must have been set by SendAmountValidation.
        /// </summary>
        private void ReceiveMessage0x92(Byte[] msg)
        {
            if (!_continueWaiting)
                return;
            _logHelper.DebugFormat("Method : ReceiveMessage0x92 Before Call - msg: \"{0}\"",
                                                        msg.hexString());
            bool ValidateResult = false;
            string PAN = string.Empty;
            string strResCode = string.Empty;
            string strResMsg = string.Empty;
            string strPaidAmount = string.Empty;
            string strSerialId = string.Empty;
            string strTraceNo = string.Empty;
            string strTerminalId = string.Empty;

            ValidateResult = Common.ValidateMessage(MessageState.Msg0x92, msg);
            _logHelper.DebugFormat("Method : ReceiveMessage0x92 . ValidateMessage : \"{0}\"",
                                                    ValidateResult);
            if (ValidateResult)
            {
                PAN = Common.GetPAN(MessageState.Msg0x92, msg);
                _logHelper.DebugFormat("Method : ReceiveMessage0x92 . pan Size : \"{0}\"",
                                                    PAN.Length);
                strTraceNo = Common.GetTraceNumber(msg);
                strPaidAmount = Common.GetAuthAmount(msg);
                strTerminalId = Common.GetTerminalID(msg);
                strSerialId = Common.GetSerialId(msg);
                string[] authAmount = Transaction.ReqAmount.Split(',');
                // The paid amount is compared with the last comma-separated element of ReqAmount,
                // which is the total in the share layout. With ReqAmount "3000,7000,10000", paid
                // "10000" keeps the POS's own code, while paid "9000" forces "92". An empty paid
                // amount always keeps the POS code.
                if (!string.IsNullOrEmpty(strPaidAmount) && !string.Equals(strPaidAmount, authAmount[authAmount.Length - 1]))
                    strResCode = "92";
                else
                    strResCode = Common.GetResponseCode(msg);
                strResMsg = Common.GetResponseMessage(Language, strResCode, Common.MinimumAmount);

                if (PAN.Length >= 16)
                {
                    //Send signal to POS to check and send Additional data.
                    SendMsg(MessageState.MsgAck);
                    // MsgEOT means the result is accepted; when the closing EOT arrives,
                    // ReadCallback calls RaisePosResultReceivedEvent instead of reporting an
                    // error.
                    State = MessageState.MsgEOT;

                    Transaction.PaidAmount = strPaidAmount;
                    Transaction.PAN = PAN;
                    Transaction.ResponseCode = strResCode;
                    Transaction.ResponseDescription = strResMsg;
                    Transaction.TraceNumber = strTraceNo;
                    Transaction.SerialId = strSerialId;
                    Transaction.TerminalId = strTerminalId;
                    // "/" in a .NET custom date format is the current culture's date separator, so
                    // the text depends on the culture of the running thread.
                    Transaction.TxnDate = Transaction.CreatedDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                    _logHelper.DebugFormat("ReceiveMessage0x92 After Call, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\"{5}RawData: \"{6}\"",
                                            Transaction.TransactionUniqueId, Environment.NewLine,
                                            PAN.GetMasked(), Environment.NewLine,
                                            Transaction.AuthorizationId, Environment.NewLine,
                                            msg.hexString());

                    _logHelper.InfoFormat("Message0x92 Received. Txn Guid: \"{0}\",{1}message : \"{2}\",{3}PaidAmount: \"{4}\",{5}PAN: \"{6}\",{7}ResponseCode: \"{8}\",{9}ResponseMsg: \"{10}\",{11}TraceNumber: \"{12}\",{13}SerialId: \"{14}\",{15}TerminalId: \"{16}\"",
                                            Transaction.TransactionUniqueId, Environment.NewLine,
                                            msg.hexString(), Environment.NewLine,
                                            Transaction.PaidAmount, Environment.NewLine,
                                            PAN.GetMasked(), Environment.NewLine,
                                            strResCode, Environment.NewLine,
                                            strResMsg, Environment.NewLine,
                                            Transaction.TraceNumber, Environment.NewLine,
                                            Transaction.SerialId, Environment.NewLine,
                                            Transaction.TerminalId);
                }
                else
                {
                    // State stays Msg0x92, so a result frame sent again by the POS is processed
                    // afresh.
                    SendMsg(MessageState.MsgNak);
                    _logHelper.InfoFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}pan Size problem : \"{2}\"",
                     Transaction.TransactionUniqueId, Environment.NewLine,
                     PAN.Length);
                }
                return;
            }
            SendMsg(MessageState.MsgNak);
            _logHelper.DebugFormat("Message0x92 MsgNak.  Txn Guid: \"{0}\",{1}Unvalid Msg problem : \"{2}\"",
                     Transaction.TransactionUniqueId, Environment.NewLine,
                     msg.hexString());

        }
        #endregion

        #region Server

        /// <summary>
        /// Closing the listener and clearing _continueWaiting makes pending accept and read
        /// callbacks return without acting. Exceptions from Close are swallowed so Dispose always
        /// continues.
        /// </summary>
        private void CloseSocket()
        {
            try
            {
                if (listener != null)
                {
                    listener.Close();
                    listener = null;
                }
                _continueWaiting = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a one-byte control message. Errors thrown while starting the send are logged and
        /// not thrown; errors in the write itself surface later in SendCallback.
        /// </summary>
        private void SendMsg(MessageState messageState)
        {
            Byte[] message = SendMsgInitializer(messageState);
            try
            {
                Send(handler, message);
                _logHelper.DebugFormat("Method : SendMsg After Call - msg: \"{0}\"", message.hexString());
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : SendMsg : Error occured.  msg: \"{0}\",{1}, message: \"{2}\"", message.hexString(), Environment.NewLine,
                      ex.InnerException);
            }
        }

        /// <summary>
        /// ACK, EOT and NAK each become one byte equal to their MessageState value. Any other state
        /// yields a single zero byte.
        /// </summary>
        private static byte[] SendMsgInitializer(MessageState messageState)
        {
            byte[] message;
            switch (messageState)
            {
                case MessageState.MsgAck:
                    message = new Byte[1];
                    message[0] = (byte)MessageState.MsgAck;
                    break;
                case MessageState.MsgEOT:
                    message = new Byte[1];
                    message[0] = (byte)MessageState.MsgEOT;
                    break;
                case MessageState.MsgNak:
                    message = new Byte[1];
                    message[0] = (byte)MessageState.MsgNak;
                    break;

                default:
                    message = new byte[1];
                    break;
            }
            return message;
        }
        /// <summary>
        /// Joins the amounts with commas. For more than one element, the last must equal the sum of
        /// the others, tested as sum of all == 2 × last. [3000,7000,10000] gives 20000 == 20000 and
        /// passes; [3000,7000,9000] gives 19000 != 18000 and fails. A non-numeric or
        /// int-overflowing element makes int.Parse throw, which is logged and returns false. A
        /// single element is not parsed here.
        /// </summary>
        private bool SendAmountInitialization(List<string> amount, out string amn)
        {
            amn = String.Join(",", amount.ToArray());
            //Check if share transaction, last number must be equal other numbers
            if (amount.Count > 1)
            {
                try
                {
                    int sum = 0;
                    amount.ForEach(x => sum += int.Parse(x));
                    if (sum != 2 * int.Parse(amount[amount.Count - 1]))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logHelper.ErrorFormat("Method : SendAmount, amount: \"{0}\" Exception :  \"{1}\"",
                                                amn, ex.Message);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Pads the id to six characters with leading zeros ("42" becomes "000042"; longer ids stay
        /// as they are) and writes it back through ref. It then checks the id against the current
        /// Transaction ("01"), a non-empty amount ("02"), and MinimumAmount for the single amount
        /// or the share total ("02"). Each error path goes through RaiseErrorRecieved, which sends
        /// EOT and disposes the connection.
        /// </summary>
        private bool SendAmountValidation(string amount, ref string authorizationId)
        {
            authorizationId = authorizationId.PadLeft(6, '0');
            //Validation
            if (Transaction != null)
            {
                if (authorizationId != Transaction.AuthorizationId)
                {
                    RaiseErrorRecieved("01");
                    _logHelper.InfoFormat("Method : SendAmount (ErrorReceived)- amount: \"{0}\",{1}authorizationId : \"{2}\",{3}Transaction.AuthorizationId : \"{4}\",{5}ResponseCode : \"{6}\",{7}ResponseMsg : \"{8}\"",
                                        amount, Environment.NewLine,
                                        authorizationId, Environment.NewLine,
                                        Transaction.AuthorizationId, Environment.NewLine,
                                        "01", Environment.NewLine,
                                        Common.GetResponseMessage(Language, "01", Common.MinimumAmount));
                    return false;
                }
            }
            _logHelper.InfoFormat("SendAmount. amount : {0}, authorizationId : {1}", amount, authorizationId);
            if (string.IsNullOrEmpty(amount))
            {
                RaiseErrorRecieved("02");      //Action - The amount is not valid/ The amount is not proper, please amend your transaction request. 
                _logHelper.InfoFormat("Method : SendAmount amount is null");
                return false;
            }
            int minAmount = Common.MinimumAmount;
            // Share amounts are checked against the minimum through their last element only, the
            // total; single amounts through int.Parse of the whole string.
            int len = amount.Split(new Char[] { ',' }).Length;
            if (len == 1)
            {
                if (int.Parse(amount) < minAmount)
                {
                    RaiseErrorRecieved("02");      //Action - The amount is not valid/ The amount is not proper, please amend your transaction request. 
                    _logHelper.InfoFormat("Method : SendAmount (ErrorReceived)- amount: \"{0}\",{1}authorizationId : \"{2}\",{3}MinimumAmount : \"{4}\",{5}ResponseCode : \"{6}\",{7}ResponseMsg : \"{8}\"",
                                            amount, Environment.NewLine,
                                            authorizationId, Environment.NewLine,
                                            minAmount, Environment.NewLine,
                                            "02", Environment.NewLine,
                                            Common.GetResponseMessage(Language, "02", minAmount));
                    return false;
                }
            }
            if (len != 1)//Last Amount
            {
                if (int.Parse(amount.Split(new Char[] { ',' })[len - 1]) < minAmount)
                {
                    RaiseErrorRecieved("02");      //Action - The amount is not valid/ The amount is not proper, please amend your transaction request. 
                    _logHelper.InfoFormat("Method : SendAmount (ErrorReceived)- amount: \"{0}\",{1}authorizationId : \"{2}\",{3}MinimumAmount : \"{4}\",{5}ResponseCode : \"{6}\",{7}ResponseMsg : \"{8}\"",
                                                amount, Environment.NewLine,
                                                authorizationId, Environment.NewLine,
                                                minAmount, Environment.NewLine,
                                                "02", Environment.NewLine,
                                                Common.GetResponseMessage(Language, "02", minAmount));
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(amount) && amount.Split(new Char[] { ',' }).Length != 1)
                _accountType = AccountType.Share;
            else
                _accountType = AccountType.Single;
            // ReqAmount is stored only when a card has already created a Transaction;
            // ReceiveMessage0x92 later reads it to check the paid amount.
            if (Transaction != null)
                Transaction.ReqAmount = amount;
            return true;
        }
        #endregion

        #region Raiser

        /// <summary>
        /// Success means the response code parses as the integer 0: "00" succeeds, "92" fails, and
        /// a non-numeric code fails. The result goes to the event in normal mode or into
        /// _posResultEventArgs in blocking mode.
        /// </summary>
        private void RaisePosResultReceivedEvent()
        {
            bool isSuccess = false;

            int code;
            if (int.TryParse(Transaction.ResponseCode, out code))
                isSuccess = code == 0;

            if (PosResultReceived != null && !_isBlockingTransaction)
                PosResultReceived(this, new PosResultEventArgs(isSuccess, Transaction));
            else if (_isBlockingTransaction)
            {
                _posResultEventArgs = new PosResultEventArgs(isSuccess, Transaction);
            }
        }
        /// <summary>
        /// Sends EOT while the connection is still open, stops the timer, reports the code through
        /// ErrorReceived or the blocking result slot, and only then disposes the sockets. Missing
        /// Transaction data is reported as "0" for both ids.
        /// </summary>
        private void RaiseErrorRecieved(string responseCode)
        {
            SendMsg(MessageState.MsgEOT);
            UnSetTimer();
            var authIdTemp = (Transaction == null) ? "0" : Transaction.AuthorizationId;
            var terminalIdTemp = (Transaction == null) ? "0" : Transaction.TerminalId;
            if (ErrorReceived != null && !_isBlockingTransaction)
                ErrorReceived(this,
                                new ErrorReceivedEventArgs(authIdTemp,
                                                            responseCode,
                                                            Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount),
                                                            terminalIdTemp));
            else if (_isBlockingTransaction)
            {
                TransactionParameters txnParameters = new TransactionParameters(authIdTemp);
                txnParameters.ResponseCode = responseCode;
                txnParameters.ResponseDescription = Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount);
                txnParameters.TerminalId = terminalIdTemp;
                _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            }
            Dispose();
        }
        /// <summary>
        /// Also stores the args in _posResultEventArgs, so BlockingTransaction's loop would end at
        /// once on them.
        /// </summary>
        private PosResultEventArgs CreateErrorPosResultEventArgs(string responseCode)
        {
            TransactionParameters txnParameters = new TransactionParameters(_authorizationId);
            txnParameters.ResponseCode = responseCode;
            txnParameters.ResponseDescription = Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount);
            _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            return _posResultEventArgs;
        }

        #endregion

        #region Class

        #region Asynchronous Server Socket Example

        /// <summary>
        /// Keeps the existing listener only when its bound address, the text before ':' in
        /// LocalEndPoint, equals ServerIpAddress; otherwise it closes it. It then binds a new IPv4
        /// TCP listener if none is left. A bind failure is logged, the socket closed, and false
        /// returned.
        /// </summary>
        internal bool StartListening()
        {
            try
            {
                if (listener != null && listener.LocalEndPoint != null)
                {
                    if (listener.LocalEndPoint.ToString().Split(':')[0] != ServerIpAddress)
                    {
                        CloseSocket();
                    }
                }
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : StartListenings Error occured Different IP : {0}",
                                       ex.InnerException);
                return false;
            }

            if (listener == null)
            {
                IPAddress ipAddress = IPAddress.Parse(ServerIpAddress);
                localEndPoint = new IPEndPoint(ipAddress, ListenPort);
                // InterNetwork restricts the listener to IPv4, so an IPv6 ServerIpAddress makes
                // Bind fail and StartListening return false.
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    listener.Bind(localEndPoint);
                    listener.Listen(1000);
                }
                catch (Exception ex)
                {
                    _logHelper.ErrorFormat("Method : StartListenings Error occured : {0}",
                                            ex.Message);
                    listener.Close();
                    listener = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requests exactly one asynchronous accept. ReadCallback asks for the next one only after
        /// the current peer closes its side, so one POS connection is served at a time.
        /// </summary>
        private void ContinueListening()
        {
            listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
        }

        /// <summary>
        /// Completes the accept, makes the new socket the current handler and starts the first read
        /// into a fresh StateObject buffer. From there ReadCallback keeps the read loop going.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            if (!_continueWaiting)
                return;

            try
            {
                // Get the socket that handles the client request.
                _logHelper.InfoFormat("CallBack accepted.");
                Socket listener1 = (Socket)ar.AsyncState;
                handler = listener1.EndAccept(ar);

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = handler;
                handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : AcceptCallback : Error occured .Exception: \"{0}\"",
                                        ex.InnerException);
            }
        }

        /// <summary>
        /// Central receive loop. Each completed receive counts as one whole message, with no
        /// joining across receives. A read error reports "96", and a zero-byte read means the peer
        /// closed, so the socket is closed and a new accept begins. Otherwise the timeout restarts
        /// in the Msg0x89 and Msg0x92 states, the next read is queued unless the data starts with
        /// EOT, and the bytes are dispatched.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        { 
            _logHelper.ErrorFormat("Method : ReadCallback");
            if (!_continueWaiting)
                return;
            int bytesRead = 0;

            // Retrieve the state object and the data buffer.
            StateObject state = null;

            // Read data from the client socket.
            try
            {
                state = (StateObject)ar.AsyncState;
                handler = state.workSocket;
                bytesRead = handler.EndReceive(ar);
            }
            catch (Exception )
            {
                RaiseErrorRecieved("96");
                if (Transaction != null)
                    _logHelper.InfoFormat("Method : DataReceivedHandler(ErrorReceived). handler Error. TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\"",
                                              Transaction.TransactionUniqueId,
                                              Transaction.AuthorizationId,
                                              "96",
                                              Common.GetResponseMessage(Language, "96", Common.MinimumAmount));
                return;
            }
            if (bytesRead == 0)
            {
                handler.Close();
                ContinueListening();
            }
            else
            {
                // Restarting the timer on traffic gives the POS a full timeout again after each
                // message while a card or result is awaited.
                if (State == MessageState.Msg0x89 || State == MessageState.Msg0x92)
                    ResetTimer();
                try
                {
                    _logHelper.DebugFormat("Method : DataReceivedHandler.{0}RawMsg: \"{1}\"",
                                                        Environment.NewLine, state.Buffer.hexString());

                    Byte[] tempBytes = new Byte[bytesRead];
                    Array.Copy(state.Buffer, tempBytes, bytesRead);

                    // The next read is queued before this message is handled so that data arriving
                    // meanwhile is not missed. After an EOT no further read is queued, because the
                    // exchange ends there.
                    if (state.Buffer[0] != (byte)MessageState.MsgEOT)
                        handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                        new AsyncCallback(ReadCallback), state);

                    // One-byte messages are treated as control bytes. An ACK outside Msg0x92 and
                    // any NAK leave this switch, and the byte then goes through the State switch
                    // below like a frame.
                    if (bytesRead == 1)
                    {
                        MessageState msgState = (MessageState)tempBytes[0];
                        switch (msgState)
                        {
                            case MessageState.MsgAck:
                                if (State == MessageState.Msg0x92)
                                {
                                    //Transaction Success
                                    if (Transaction != null)
                                        _logHelper.InfoFormat("Message91 Ack Received. TxtGuid: \"{0}\",{1}AuthId: \"{2}\"",
                                                                Transaction.TransactionUniqueId, Environment.NewLine,
                                                                Transaction.AuthorizationId);
                                    return;
                                }
                                break;
                            case MessageState.MsgNak:
                                break;
                            // EOT closes everything first. If no valid result was accepted, it
                            // reports "96" after a print list rejection or "98" otherwise; after
                            // an accepted result it raises the result event instead.
                            case MessageState.MsgEOT:
                                _continueWaiting = false;
                                Dispose();
                                if (State != MessageState.MsgEOT)
                                {
                                    if (_additionalDataError)
                                    {
                                        RaiseErrorRecieved("96");
                                        _additionalDataError = false;
                                    }
                                    else
                                        RaiseErrorRecieved("98");
                                    if (Transaction != null)
                                        _logHelper.InfoFormat("DataReceived(MessageState.MsgEOT , State: Msg0x91) , Txn Guid: \"{0}\",{1}Response Code: \"{2}\",{3}ResponseMsg: \"{4}\"",
                                                                    Transaction.TransactionUniqueId, Environment.NewLine,
                                                                    "98", Environment.NewLine,
                                                                    Common.GetResponseMessage(Language, "98", Common.MinimumAmount));

                                }
                                else
                                {
                                    RaisePosResultReceivedEvent();
                                }
                                return;
                            // Any other single byte is ignored, and the read queued above stays
                            // pending.
                            default:
                                return;
                        }
                    }

                    switch (State)
                    {
                        case MessageState.Msg0x89: //Card Swiped then return
                            ReceiveMessage0x89(tempBytes);
                            break;
                        case MessageState.Msg0x91: //Amount
                                                   //Transaction Amount sent, wait for MsgAck/MsgNak then wait 0x92
                            break;
                        case MessageState.Msg0x92: //Transaction Result, send MsgAck among with EOT after validation
                            ReceiveMessage0x92(tempBytes);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors during handling are reported only once a Transaction exists; before
                    // the first valid card they are silently dropped.
                    if (Transaction != null)
                    {
                        RaiseErrorRecieved("96");
                        if (Transaction != null)
                            _logHelper.ErrorFormat("Method : DataReceivedHandler(ErrorReceived). TxtGuid: \"{0}\", AuthId: \"{1}\",  ResponseCode: \"{2}\",  ResponseMsg: \"{3}\",  Exception: \"{4}\" ",
                                                          Transaction.TransactionUniqueId,
                                                          Transaction.AuthorizationId,
                                                          "96",
                                                          Common.GetResponseMessage(Language, "96", Common.MinimumAmount),
                                                          ex);
                    }
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous send and returns before the bytes are written. With no connection
        /// the message is dropped without any error.
        /// </summary>
        private void Send(Socket handler, Byte[] byteData)
        {
            // Begin sending the data to the remote device.
            if (handler != null)
                handler.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                    new AsyncCallback(SendCallback), handler);
        }

        /// <summary>
        /// Completes the send started by Send; failures are only logged and do not change State or
        /// raise events.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            // Retrieve the socket from the state object.
            Socket handler = (Socket)ar.AsyncState;

            try
            {
                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat("Method : SendCallback : Error occured.Exception: \"{0}\"",
                                            ex.InnerException);
            }
        }

        #endregion
        #region timer

        private Timer TimeoutTimer { get; set; }
        private int TimeoutSec { get; set; }
        /// <summary>
        /// Clears the timeout flag for the new wait. A value of 0 leaves the timer off; otherwise
        /// seconds become milliseconds, so 30 gives 30000. A System.Timers.Timer repeats by
        /// default, so it keeps firing until UnSetTimer or Dispose stops it.
        /// </summary>
        private void SetTimer(int second)
        {
            _endOfTimer = false;
            if (second == 0)
                return;
            TimeoutTimer.Interval = second * 1000;
            TimeoutTimer.Enabled = true;
        }

        private void UnSetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Enabled = false;
                TimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval. It also starts a timer that
        /// SetTimer(0) left disabled, which then fires with whatever Interval it already had.
        /// </summary>
        private void ResetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Stop();
                TimeoutTimer.Start();
            }
        }

        // Raised when the timeout elapses.
        private void OnTimedEventLan(Object source, ElapsedEventArgs e)
        {
            // With a timeout of 0 a tick does nothing, covering the case where ResetTimer started
            // a timer that SetTimer left off.
            if (TimeoutSec == 0)
                return;
            // Closes the sockets and stops the timer before reporting. Unlike RaiseErrorRecieved,
            // no EOT is sent to the POS first.
            Dispose();

            var authIdTemp = (Transaction == null) ? "0" : Transaction.AuthorizationId;

            var terminalIdTemp = (Transaction == null) ? "0" : Transaction.TerminalId;

            if (ErrorReceived != null && !_isBlockingTransaction)
            {
                // The timeout is reported as code "68" with a null sender. In blocking mode the
                // flag and result slot end BlockingTransaction's loop instead.
                ErrorReceived(null,
                                        new ErrorReceivedEventArgs(authIdTemp,
                                                                    "68",
                                                                    Common.GetResponseMessage(Language, "68", Common.MinimumAmount),
                                                                    terminalIdTemp));
            }
            else if (_isBlockingTransaction)
            {
                _endOfTimer = true;
                TransactionParameters txnParameters = new TransactionParameters(authIdTemp);
                txnParameters.ResponseCode = "68";
                txnParameters.ResponseDescription = Common.GetResponseMessage(Language, "68", Common.MinimumAmount);
                txnParameters.TerminalId = terminalIdTemp;
                _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            }
        }

        #endregion

        #endregion
    }
}
