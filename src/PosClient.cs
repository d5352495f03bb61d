/*
 * Runs a card-payment exchange with a POS terminal over an RS-232 serial port: it waits for a
 * swipe frame (0x89), answers with an amount frame (0x91), then reads the result frame (0x92) and
 * the closing EOT byte. Callers set PortName to build the port. They then either call WaitForPos,
 * react to CardSwiped by calling SendAmount, and get the outcome through PosResultReceived or
 * ErrorReceived, or call BlockingTransaction, which sends the stored amount itself at the swipe
 * and polls until _posResultEventArgs holds a result. Incoming bytes reach DataReceivedHandler,
 * which dispatches on the State field; State, Transaction and the blocking fields are shared by
 * the caller's thread, the serial receive thread and the timer thread with no lock. Errors raised
 * through RaiseErrorRecieved, timeouts and the closing EOT all dispose the port. A
 * System.Timers.Timer, restarted on data received while the terminal is awaited, reports code 68
 * when it expires.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Configuration;
using System.Reflection;
using System.Timers;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using log4net;
using log4net.Appender;
using Telbebex.Pc2Pos.Infrastructure;
using log4net.Config;
using log4net.Core;
using Infrastructure;

namespace Telbebex.Pc2Pos
{
    /// <summary>
    /// Each instance tracks one exchange at a time through State and Transaction, while the static
    /// _MinimumAmount and _AccountType are shared by all instances.
    /// </summary>
    public class PosClient : IPCPOS, IDisposable
    {
        // Logger
        #region Logger
        private ILog _logger;

        /// <summary>
        /// Builds the logger on first use by reconfiguring the whole log4net repository: all
        /// appenders on the root are removed and replaced by one file appender, so logging
        /// configured elsewhere in the process is discarded. With the root level at Info, the many
        /// DebugFormat calls in this class write nothing. Assigning a logger through the setter
        /// skips this setup entirely.
        /// </summary>
        private ILog _logHelper
        {
            get
            {
                if (_logger != null)
                    return _logger;
                log4net.Repository.Hierarchy.Hierarchy h = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
                h.Root.RemoveAllAppenders();

                h.Root.Level = Level.Info;

                FileAppender fileAppender = new FileAppender();
                fileAppender.AppendToFile = true;
                // MinimalLock opens the file only for each write, so other instances or processes
                // can append to the same log between writes.
                fileAppender.LockingModel = new FileAppender.MinimalLock();
                fileAppender.File = _ConfigPathValue;


                log4net.Layout.PatternLayout patternLayout = new log4net.Layout.PatternLayout();
                // Date, thread, level, logger name and message, each entry followed by a blank
                // line.
                patternLayout.ConversionPattern = "%d [%2%t] %-5p [%-10c]   %m%n%n";
                patternLayout.ActivateOptions();

                fileAppender.Layout = patternLayout;
                fileAppender.ActivateOptions();

                BasicConfigurator.Configure(fileAppender);

                // The declaring type of the running getter is PosClient, so the logger is named
                // after this class.
                _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                return _logger;
            }
            set { _logger = value; }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so the log path exists before any
        /// logging can happen.
        /// </summary>
        private readonly string _ConfigPathValue = Common.LogPath + "PosClientRs232.txt";

        #endregion

        #region Properties

        /// <summary>
        /// Reading the name before the setter has run throws, since Port is still null.
        /// </summary>
        internal string PortName
        {
            get
            {
                return Port.PortName;
            }
            set
            {
                // The name is matched case-insensitively against the ports the system reports, and
                // the port is rebuilt under the upper-cased name; for example "com3" matches
                // "COM3" and builds a port named "COM3".
                try
                {
                    bool isPortNameExist = false;

                    string[] PortNames = SerialPort.GetPortNames();
                    foreach (string port in PortNames)
                    {
                        if (port.ToUpper() == value.ToUpper())
                        {
                            PreparePort(value.ToUpper());
                            isPortNameExist = true;
                        }
                    }
                    if (!isPortNameExist)
                    {
                        throw new IOException(string.Format(@"The ""{0}"" does not exist as COM port.", value));
                    }
                }
                catch (Exception ex)
                {
                    // The IOException thrown above is caught here as well, so callers only ever
                    // see this general Exception.
                    throw new Exception(string.Format(@"Wrong COM port. Exception : ""{0}"" ", ex.InnerException));
                }
            }
        }

        /// <summary>
        /// Authorization id given at construction. BlockingTransaction passes it by ref to
        /// SendAmountValidation, which stores it back padded to six digits, and each accepted swipe
        /// builds Transaction from it.
        /// </summary>
        private string _authorizationId;
        /// <summary>
        /// Static, so every new PosClient overwrites it for all instances. It only feeds response
        /// texts; the amount floor used in validation comes from Common.MinimumAmount.
        /// </summary>
        private static int _MinimumAmount;

        private SerialPort _Port;
        private AutoResetEvent _WaitHandle;

        private TransactionParameters _Transaction;

        /// <summary>
        /// Chooses the language of the response texts produced by Common.GetResponseMessage.
        /// </summary>
        internal ClientLanguage Language { get; set; }

        /// <summary>
        /// Set to Single or Share by SendAmountValidation, depending on whether the amount contains
        /// a comma.
        /// </summary>
        private static AccountType _AccountType;

        /// <summary>
        /// The protocol step being awaited: Msg0x89 is the swipe frame, Msg0x91 is the gap between
        /// swipe and amount, Msg0x92 is the result frame and MsgEOT is the closing byte.
        /// </summary>
        private MessageState State { get; set; }

        #endregion

        #region SerialPort

        private SerialPort Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }
        private AutoResetEvent WaitHandle
        {
            get { return _WaitHandle; }
            set { _WaitHandle = value; }
        }

        #endregion

        #region Transaction

        /// <summary>
        /// Created at each accepted swipe, given ReqAmount by SendAmountValidation and filled by
        /// ReceiveMessage0x92. It stays set after the exchange, so a later validation compares
        /// against the previous swipe's id until a new swipe replaces it.
        /// </summary>
        private TransactionParameters Transaction
        {
            get
            {
                return _Transaction;
            }
            set
            {
                _Transaction = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Neither creates nor opens a port; PortName must be set before WaitForPos or
        /// BlockingTransaction.
        /// </summary>
        internal PosClient(string auth)
        {
            _authorizationId = auth;
            InitializeClient();
        }

        /// <summary>
        /// Last timeout in seconds. Zero makes OnTimedEvent return at once, so no timeout is
        /// reported.
        /// </summary>
        int TimeoutSec { get; set; }
        /// <summary>
        /// Starts a non-blocking exchange: it arms the timer, clears blocking mode so that outcomes
        /// go to the events, opens the port if needed and awaits a swipe. It returns whether the
        /// port is open. An open failure is logged and gives false, while a missing port throws
        /// IOException.
        /// </summary>
        internal bool WaitForPos(int timeout)
        {
            _logHelper.InfoFormat(@"Method : WaitForPos called.timeout:{0}", timeout);
            TimeoutSec = timeout;
            SetTimer(timeout);
            _isBlockingTransaction = false;

            if (Port == null)
            {
                _logHelper.ErrorFormat(@"Method : WaitForPos . Error occured. message: ""{0}""", "There is no Port specified for client.");
                throw new IOException(string.Format(@"There is no Port specified for client."));
            }
            try
            {
                if (!Port.IsOpen) Port.Open();
                State = MessageState.Msg0x89;

                return Port.IsOpen;
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat(@"Method : BlockingTransaction Error occured. message: {0}", ex.InnerException);
                return false;
            }
        }
        /// <summary>
        /// Validates the print list, then the amount and authorization id, and sends the 0x91
        /// frame. It returns false on any rejection, after an error has already been raised, and
        /// when the frame cannot be written.
        /// </summary>
        internal bool SendAmount(string amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            // Dereferences Transaction, so this overload expects a swipe to have created it.
            _logHelper.DebugFormat(@"Method : SendAmount Before Call -  Txn Guid: ""{0}"",{1}amount: ""{2}"",{3}authorizationId : ""{4}"",{5}timeout : ""{6}""", Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId, Environment.NewLine, timeout);

            #region


            if (printList != null)
            {
                // Limits are checked in order: at most 9 entries, each Item and Value at most 25
                // characters, and a running character total of at most 350. For example, nine
                // entries of 20+20 characters reach 320 after the eighth and 360 at the ninth, and
                // are rejected there.
                if (printList.Count > 9)
                {
                    _logHelper.ErrorFormat(@"SendAmount printList Error.  Txn Guid: {0} . PrintList has more than 10 Item/Value: {1}", Transaction.TransactionUniqueId, printList.Count);
                    // On rejection the terminal gets NAK, then RaiseErrorRecieved sends EOT, stops
                    // the timer, reports code 27 and disposes the port. The flag makes the later
                    // EOT handling report 96 instead of 98.
                    SendMsg(MessageState.MsgNak);
                    RaiseErrorRecieved("27");
                    _additionalDataError = true;
                    return false;
                }
                int printcount = 0;
                foreach (var item in printList)
                {
                    if (item.Item.Length > 25 || item.Value.Length > 25)
                    {
                        _logHelper.ErrorFormat(@"SendAmount printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ", Transaction.TransactionUniqueId, item.Item, item.Value);
                        SendMsg(MessageState.MsgNak);
                        _additionalDataError = true;
                        RaiseErrorRecieved("27");
                        return false;
                    }
                    printcount += item.Item.Length + item.Value.Length;
                    if (printcount > 350)
                    {
                        _logHelper.ErrorFormat(@"SendAmount printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}", Transaction.TransactionUniqueId, printList.ToString().Length);
                        SendMsg(MessageState.MsgNak);
                        _additionalDataError = true;
                        RaiseErrorRecieved("27");
                        return false;
                    }
                }
            }
            #endregion


            // The timer is armed only after the print list passes; in blocking mode this is
            // _blockingTimeout.
            TimeoutSec = timeout;
            SetTimer(timeout);
            try
            {
                // Pads authorizationId by ref before it is written into the frame, and may raise
                // error 01 or 02 first.
                if (!SendAmountValidation(amount, ref authorizationId)) return false;

                SendMessage0x91(amount, authorizationId, printList);

                // From here the next multi-byte frame is parsed as the result, and the terminal's
                // single ACK for the 0x91 frame is ignored.
                State = MessageState.Msg0x92;
                _logHelper.InfoFormat(@"Method : SendAmount . Amount ""{0}"" Sent", amount);
                _logHelper.DebugFormat(@"Method : SendAmount After Call - amount: ""{0}"" - authorizationId : ""{1}"" - ReqAmount : ""{2}""", amount, authorizationId, Transaction.ReqAmount);
                return true;

            }
            catch (Exception ex)
            {
                // Catches the rethrow from SendMessage0x91 after a failed write and parse failures
                // inside SendAmountValidation; neither produces an event here.
                _logHelper.ErrorFormat(@"Error occured in ""SendAmount"" method (catch).  Txn Guid: ""{0}"",{1}message: ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, ex.InnerException);
                return false;
            }
        }
        /// <summary>
        /// List form: joins the amounts with commas after the sum check, then uses the string
        /// overload. A failed check returns false without a NAK or an event.
        /// </summary>
        internal bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            string amn;
            if (!AmountValidation(amount, out amn)) return false;
            return SendAmount(amn, authorizationId, printList, timeout);
        }
        /// <summary>
        /// Closes and disposes the port and stops the timer but leaves Port set, so PortName must
        /// build a new port before the next exchange. The EOT, error and timeout paths call it too.
        /// </summary>
        public void Dispose()
        {
            if (Port != null && Port.IsOpen)
            {
                Port.Close();
            }
            if (Port != null) Port.Dispose();
            UnSetTimer();
        }

        /// <summary>
        /// Set when a print list is rejected, cleared at the next accepted swipe, and read when EOT
        /// arrives to choose code 96 over 98.
        /// </summary>
        private bool _additionalDataError = false;
        /// <summary>
        /// True while BlockingTransaction owns the exchange: outcomes are stored in
        /// _posResultEventArgs instead of raised as events, and a swipe sends _blockingAmount at
        /// once.
        /// </summary>
        bool _isBlockingTransaction = false;
        string _blockingAmount = string.Empty;
        int _blockingTimeout = 0;
        /// <summary>
        /// Set by OnTimedEvent in blocking mode to end BlockingTransaction's wait loop; SetTimer
        /// clears it.
        /// </summary>
        bool _endOfTimer = false;
        List<PrintItemResult> _blockingPrintList;
        /// <summary>
        /// Result slot polled by BlockingTransaction and written from the receive thread or the
        /// timer thread.
        /// </summary>
        PosResultEventArgs _posResultEventArgs = null;
        /// <summary>
        /// Runs a whole exchange on the caller's thread. It validates the input, opens the port,
        /// then sleeps in 100 ms steps until a result, an error or a timeout is stored. Amount
        /// failures return code 95. With a timeout of 0 the timer is never armed, and the loop
        /// waits until the terminal finishes or an error is stored.
        /// </summary>
        internal PosResultEventArgs BlockingTransaction(List<string> amount, List<PrintItemResult> printList, int timeout)
        {
            _logHelper.InfoFormat(@"Method : BlockingTransaction called.timeout:{0}", timeout);
            TimeoutSec = timeout;
            SetTimer(timeout);
            #region


            if (printList != null)
            {
                // Set before the checks so that a print-list rejection has a result to return.
                // RaiseErrorRecieved overwrites it with code 27 when _isBlockingTransaction is
                // still true from an earlier call; otherwise code 96 is returned.
                _posResultEventArgs = CreateErrorPosResultEventArgs("96");
                if (printList.Count > 9)
                {
                    _logHelper.ErrorFormat(@"BlockingTransaction printList Error.  Txn Guid: {0} . PrintList has more than 10 Item/Value: {1}", Transaction == null ? Guid.Empty : Transaction.TransactionUniqueId, printList.Count);
                    SendMsg(MessageState.MsgNak);
                    RaiseErrorRecieved("27");
                    _additionalDataError = true;
                    return _posResultEventArgs;
                }
                int printcount = 0;
                foreach (var item in printList)
                {
                    if (item.Item.Length > 25 || item.Value.Length > 25)
                    {
                        _logHelper.ErrorFormat(@"BlockingTransaction printList Error.  Txn Guid: {0} . Item/Value has more than 15 character.Item: {1} -- Value: {2} ", Transaction == null ? Guid.Empty : Transaction.TransactionUniqueId, item.Item, item.Value);
                        SendMsg(MessageState.MsgNak);

                        RaiseErrorRecieved("27");
                        _additionalDataError = true;

                        return _posResultEventArgs;
                    }
                    printcount += item.Item.Length + item.Value.Length;
                    if (printcount > 350)
                    {
                        _logHelper.ErrorFormat(@"BlockingTransaction printList Error.  Txn Guid: {0} . PrintList Length More than 350: {1}", Transaction == null ? Guid.Empty : Transaction.TransactionUniqueId, printList.ToString().Length);
                        SendMsg(MessageState.MsgNak);
                        RaiseErrorRecieved("27");
                        _additionalDataError = true;
                        return _posResultEventArgs;
                    }
                }
            }
            #endregion
            string amn;
            if (!AmountValidation(amount, out amn))
            {
                return CreateErrorPosResultEventArgs("95");
            }

            // Passing the field by ref keeps the padded six-digit id, which the swipe handler then
            // puts in the new Transaction, so the later SendAmount check matches. Errors 01 and 02
            // still go through RaiseErrorRecieved, but the caller receives code 95.
            if (!SendAmountValidation(amn, ref _authorizationId))
            {
                return CreateErrorPosResultEventArgs("95");
            }

            _logHelper.InfoFormat(@"Method : BlockingTransaction Amout calculated. Amount:{0}", amn);

            // Cleared after validation so that only this exchange's outcome ends the loop below.
            _posResultEventArgs = null;
            _blockingTimeout = timeout;
            _blockingAmount = amn;
            _isBlockingTransaction = true;
            _blockingPrintList = printList;


            if (Port == null)
            {
                _logHelper.ErrorFormat(@"Method : BlockingTransaction . Error occured. message: ""{0}""", "There is no Port specified for client.");
                throw new IOException(string.Format(@"There is no Port specified for client."));
            }

            try
            {
                if (!Port.IsOpen) Port.Open();
                State = MessageState.Msg0x89;

                while (_posResultEventArgs == null && !_endOfTimer)
                {
                    Thread.Sleep(100);
                }
                return _posResultEventArgs;


            }
            catch (Exception ex)
            {
                // An open failure returns null rather than a failed result.
                _logHelper.ErrorFormat(@"Method : WaitForPos Error occured. message: Cannot Open ""{0}"" port. Exception: ""{1}""", Port.PortName, ex.InnerException);
                return null;
            }

        }

        #endregion

        #region Private Methods
        /// <summary>
        /// The MinimumAmount app setting replaces the default 1000 only when it parses as an
        /// integer. A new timer is created with OnTimedEvent attached, and it stays idle until
        /// SetTimer arms it.
        /// </summary>
        private void InitializeClient()
        {
            _MinimumAmount = 1000;
            int MinimumAmount;
            if (ConfigurationManager.AppSettings["MinimumAmount"] != null && int.TryParse(ConfigurationManager.AppSettings["MinimumAmount"], out MinimumAmount))
                _MinimumAmount = MinimumAmount;
            if (WaitHandle == null)
                WaitHandle = new AutoResetEvent(false);
            TimeoutTimer = new System.Timers.Timer();
            TimeoutTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
        }

        /// <summary>
        /// Releases any earlier port, then builds one at 19200 baud with no parity, one stop bit,
        /// 3-second read and write timeouts and DTR and RTS asserted; data bits keep the class
        /// default. A ReceivedBytesThreshold of 1 fires DataReceived on the first byte.
        /// </summary>
        private void PreparePort(string portName)
        {
            if (Port != null)
            {
                if (Port.IsOpen)
                    Port.Close();
                Port.Dispose();
                Port = null;
                GC.Collect();
            }
            Port = new SerialPort();

            Port.PortName = portName;
            Port.BaudRate = 19200;
            Port.ReceivedBytesThreshold = 1;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.ReadTimeout = 3000;
            Port.WriteTimeout = 3000;
            Port.DtrEnable = true;
            Port.RtsEnable = true;
            Port.Disposed += new EventHandler(Port_Disposed);
            Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);

            _logHelper.DebugFormat(@"Method : PreparePort After call - Port: ""{0}"" - BaudRate : ""{1}""", Port.PortName, Port.BaudRate);
        }

        /// <summary>
        /// Handles the swipe frame. A frame that fails validation, or whose PAN is shorter than 16
        /// characters, gets NAK and leaves State at Msg0x89, so the next frame is again parsed as a
        /// swipe. A good frame is ACKed, moves State to Msg0x91 and starts a fresh Transaction from
        /// _authorizationId, clearing any earlier print-list error.
        /// </summary>
        private void ReceiveMessage0x89(byte[] msg)
        {
            _logHelper.InfoFormat(@"Message0x89 Received");
            _logHelper.DebugFormat(@"Method : ReceiveMessage0x89 Before Call - msg: ""{0}""", msg.hexString());
            bool messageValid = false;
            string pan = string.Empty, terminalId = string.Empty;
            messageValid = Common.ValidateMessage(MessageState.Msg0x89, msg);
            _logHelper.DebugFormat(@"Method : ReceiveMessage0x89 ValidateMessage: ""{0}""", messageValid);
            if (messageValid)
            {
                pan = Common.GetPAN(MessageState.Msg0x89, msg);
                terminalId = Common.GetTerminalID(MessageState.Msg0x89, msg);
                _logHelper.DebugFormat(@"Method : ReceiveMessage0x89 pan size: ""{0}""", pan.Length);
                if (pan.Length >= 16)
                {
                    SendMsg(MessageState.MsgAck);
                    State = MessageState.Msg0x91;
                    Transaction = new TransactionParameters(_authorizationId);
                    _additionalDataError = false;
                    Transaction.PAN = pan;
                    Transaction.TerminalId = terminalId;

                    // Outside blocking mode, control passes to the caller through CardSwiped,
                    // which is expected to call SendAmount. In blocking mode the stored amount is
                    // sent directly from this receive thread.
                    if (CardSwiped != null && !_isBlockingTransaction)
                    {
                        _logHelper.InfoFormat("Card Swiped, Txn Guid: \"{0}\",{1}PAN: \"{2}\",{3}AuthorizationId: \"{4}\",{5}TerminalID: \"{6}\".",
                        Transaction.TransactionUniqueId, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Transaction.TerminalId);
                        var authId = Transaction == null ? "0" : Transaction.AuthorizationId;
                        CardSwiped(this, new CardSwipedEventArgs(pan, terminalId, string.Empty, authId));

                    }
                    if (_isBlockingTransaction)
                    {
                        SendAmount(_blockingAmount, _authorizationId, _blockingPrintList, _blockingTimeout);
                    }
                }
                else
                {
                    _logHelper.DebugFormat(@"Method : ReceiveMessage0x89 Card Swiped, PAN is lower than 16 digits.{0} RawMsg: ""{1}""", Environment.NewLine, msg.hexString());
                    SendMsg(MessageState.MsgNak);
                }
            }
            else
            {
                _logHelper.DebugFormat(@"Method : ReceiveMessage0x89 Card Swiped, Validate Result: false.{0} RawMsg: ""{1}""", Environment.NewLine, msg.hexString());
                SendMsg(MessageState.MsgNak);
            }
        }
        /// <summary>
        /// Builds the amount frame in a 1044-byte buffer and writes only the part in use. Shared
        /// layout: STX at 0, a two-byte BCD length at 1..2, type 0x91 at 3, the fixed bytes 00 03
        /// 04 02 at 4..7, the amount or share total as 8 BCD bytes at 8..15, zeros at 16..34, the
        /// six ASCII id bytes at 35..40, and a print flag at 41.
        /// </summary>
        private void SendMessage0x91(string amount, string authorizationId, List<PrintItemResult> printList)
        {
            _logHelper.DebugFormat(@"Method : SendMessage0x91 Before Call - Txn Guid: ""{0}"",{1}amount: ""{2}"" ,{3}authorizationId : ""{4}""", Transaction.TransactionUniqueId, Environment.NewLine, amount, Environment.NewLine, authorizationId);

            byte[] share1 = new byte[8];
            byte[] share2 = new byte[8];
            byte[] share3 = new byte[8];
            byte[] share4 = new byte[8];
            byte[] share5 = new byte[8];
            byte[] share6 = new byte[8];
            byte[] share7 = new byte[8];
            byte[] share8 = new byte[8];
            byte[] share9 = new byte[8];
            byte[] Final;
            //message length
            int messageIndex = 0;
            // A comma in the amount selects the share layout, whose last element is the total.
            string[] amArr = amount.Split(',');
            string strPrnList = Common.CreatePrintMessage(printList);
            _logHelper.InfoFormat(@"Method : SendMessage0x91 : strPrnList. Txn Guid: ""{0}"",{1} PrnList: ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, strPrnList);

            if (amArr.Length == 1)
            {
                byte[] am1 = Utility.StringToBCD(amount, true, 8);
                byte[] am2 = new byte[8];
                byte[] am3 = new byte[8];
                byte[] AuthNum = Encoding.ASCII.GetBytes(authorizationId);
                Final = new byte[1044];
                // lrcPart covers Final from index 1 onward, so the LRC input skips STX. It also
                // includes the zero tail of the buffer beyond the real message.
                var lrcPart = new byte[Final.Length - 2];

                Final[0] = 0x02;
                if (strPrnList == "0")
                {
                    // The length counts bytes from the type byte at 3 up to the byte before ETX:
                    // 3..41 is 39 bytes without print text. With 20 characters of text it is
                    // 39+20+4 = 63, which is the 38 bytes at 3..40 plus the 0x01 flag, three
                    // digits, the text and the trailing 0x00.
                    var lengthField = Utility.StringToBCD("39", true, 2);
                    Array.Copy(lengthField, 0, Final, 1, 2);
                }
                else
                {
                    messageIndex = 39 + strPrnList.Length + 4;
                    var lengthField = Utility.StringToBCD(messageIndex.ToString(), true, 2);
                    Array.Copy(lengthField, 0, Final, 1, 2);

                }

                Final[3] = 0x91;
                Final[4] = 0x00;
                Final[5] = 0x03;
                Final[6] = 0x04;
                Final[7] = 0x02;
                Array.Copy(am1, 0, Final, 8, 8);
                Array.Copy(am2, 0, Final, 16, 8);
                Array.Copy(am3, 0, Final, 24, 8);
                // Exactly six bytes are copied. SendAmountValidation pads shorter ids to six, and
                // characters after the sixth are not sent.
                Array.Copy(AuthNum, 0, Final, 35, 6);

                if (strPrnList == "0")
                {
                    Final[41] = 0x00;
                    Final[42] = 0x03;
                    messageIndex = 43;

                }
                else
                {
                    // Print block: 0x01, the text length as three ASCII digits, the text in
                    // Windows-1256, then 0x00 and ETX. With 20 characters this gives 01 '0' '2'
                    // '0' at 41..44, the text at 45..64, 00 at 65, 03 at 66 and the LRC at 67, a
                    // 68-byte frame.
                    messageIndex = 41;
                    Final[messageIndex++] = 0x01;
                    var strArr = Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    var strl = strPrnList.Length.ToString();
                    // Inserts 3 - n zeros in front of an n-digit length: "20" becomes "020" and
                    // "5" becomes "005".
                    string pad = new StringBuilder(strl.Length * (3 - strl.Length)).Insert(0, "0", 3 - strl.Length).ToString();
                    strl = pad + strl;
                    var strl2 = Encoding.ASCII.GetBytes(strl);

                    Array.Copy(strl2, 0, Final, messageIndex, 3);
                    messageIndex += 3;
                    // Copies one byte per character, as the single-byte code page yields.
                    Array.Copy(strArr, 0, Final, messageIndex, strPrnList.Length);
                    messageIndex += strPrnList.Length;
                    Final[messageIndex++] = 0x00;
                    Final[messageIndex++] = 0x03;
                }
                Array.Copy(Final, 1, lrcPart, 0, Final.Length - 2);
                // messageIndex now points just past ETX, so the LRC is the last byte sent; without
                // print text ETX sits at 42, the LRC at 43, and 44 bytes are sent.
                Final[messageIndex] = Utility.GetLRC(lrcPart);
            }
            else
            {

                // Example: "300,700,1000" puts BCD 1000 at 8..15 and 300 in am1. After the total
                // is dropped, 700 goes to share1, and share2..share9 stay zero.
                byte[] am1 = Utility.StringToBCD(amArr[0], true, 8);
                byte[] totalAmount = Utility.StringToBCD(amArr[amArr.Length - 1], true, 8);
                var amList = new List<string>(amArr);
                // Drops the total, so amArr now holds only the shares. Share 0 goes to am1 and
                // shares 1..9 go to share1..share9, so at most 10 shares are sent and any beyond
                // that are ignored.
                amList.RemoveAt(amArr.Length - 1);
                amArr = amList.ToArray();
                if (amArr.Length > 1) share1 = Utility.StringToBCD(amArr[1], true, 8);
                if (amArr.Length > 2) share2 = Utility.StringToBCD(amArr[2], true, 8);
                if (amArr.Length > 3) share3 = Utility.StringToBCD(amArr[3], true, 8);
                if (amArr.Length > 4) share4 = Utility.StringToBCD(amArr[4], true, 8);
                if (amArr.Length > 5) share5 = Utility.StringToBCD(amArr[5], true, 8);
                if (amArr.Length > 6) share6 = Utility.StringToBCD(amArr[6], true, 8);
                if (amArr.Length > 7) share7 = Utility.StringToBCD(amArr[7], true, 8);
                if (amArr.Length > 8) share8 = Utility.StringToBCD(amArr[8], true, 8);
                if (amArr.Length > 9) share9 = Utility.StringToBCD(amArr[9], true, 8);

                byte[] am2 = new byte[8];
                byte[] am3 = new byte[8];
                byte[] AuthNum = Encoding.ASCII.GetBytes(authorizationId);
                Final = new byte[1044];
                var lrcPart = new byte[Final.Length - 2];

                Final[0] = 0x02;
                // Same length rule as the single layout; the share block added below lies outside
                // this count.
                if (strPrnList == "0")
                {
                    var lengthField = Utility.StringToBCD("39", true, 2);
                    Array.Copy(lengthField, 0, Final, 1, 2);
                }
                else
                {
                    messageIndex = 39 + strPrnList.Length + 4;
                    var lengthField = Utility.StringToBCD(messageIndex.ToString(), true, 2);
                    Array.Copy(lengthField, 0, Final, 1, 2);

                }

                Final[3] = 0x91;
                Final[4] = 0x00;
                Final[5] = 0x03;
                Final[6] = 0x04;
                Final[7] = 0x02;
                Array.Copy(totalAmount, 0, Final, 8, 8);
                Array.Copy(am2, 0, Final, 16, 8);
                Array.Copy(am3, 0, Final, 24, 8);
                Array.Copy(AuthNum, 0, Final, 35, 6);
                // Without print text only 0x00 is written at 41, with no ETX yet, because here ETX
                // follows the share block.
                if (strPrnList == "0")
                {
                    Final[41] = 0x00;
                    messageIndex = 42;

                }
                else
                {
                    messageIndex = 41;
                    Final[messageIndex++] = 0x01;
                    var strArr = Encoding.GetEncoding(1256).GetBytes(strPrnList);
                    var strl = strPrnList.Length.ToString();
                    string pad = new StringBuilder(strl.Length * (3 - strl.Length)).Insert(0, "0", 3 - strl.Length).ToString();
                    strl = pad + strl;
                    var strl2 = Encoding.ASCII.GetBytes(strl);

                    Array.Copy(strl2, 0, Final, messageIndex, 3);
                    messageIndex += 3;
                    Array.Copy(strArr, 0, Final, messageIndex, strPrnList.Length);
                    messageIndex += strPrnList.Length;
                    Final[messageIndex++] = 0x00;
                }
                // Ten 8-byte share slots follow: the first share, then share1..share9, zero-filled
                // when absent. Without print text they fill 42..121, ETX lands at 122 and the LRC
                // at 123, so 124 bytes are sent.
                Array.Copy(am1, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share1, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share2, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share3, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share4, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share5, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share6, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share7, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share8, 0, Final, messageIndex, 8);
                messageIndex += 8;
                Array.Copy(share9, 0, Final, messageIndex, 8);
                messageIndex += 8;


                Final[messageIndex++] = 0x03;
                Array.Copy(Final, 1, lrcPart, 0, Final.Length - 2);
                Final[messageIndex] = Utility.GetLRC(lrcPart);
            }

            try
            {
                // Only bytes 0 through messageIndex, ending with the LRC, are written to the port.
                var mssg = new byte[messageIndex + 1];
                Array.Copy(Final, 0, mssg, 0, messageIndex + 1);
                Port.Write(mssg, 0, mssg.Length);
                _logHelper.DebugFormat(@"Method : SendMessage0x91 After Call - TxtGuid: ""{0}"", {1}AuthId: ""{2}"", {3}message: ""{4}""", Transaction.TransactionUniqueId, Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, Final.hexString());
                _logHelper.InfoFormat(@"Message0x91 Sent.Txn Guid: ""{0}"",{1}amount: ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, amount);
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat(@"Method : SendMessage0x91 : Error occured in Writing port. Txn Guid: ""{0}"",{1}message: ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, ex.InnerException);
                // Rethrown so that SendAmount returns false; a write failure produces no NAK and
                // no error event.
                throw;
            }
        }

        /// <summary>
        /// Handles the result frame. The paid amount is compared with the last element of
        /// ReqAmount, which is the single amount or the share total. A non-empty mismatch replaces
        /// the terminal's code with 92; for example, with ReqAmount "300,700,1000", a paid "900"
        /// gives 92. An empty paid amount keeps the terminal's code.
        /// </summary>
        private void ReceiveMessage0x92(byte[] msg)
        {
            _logHelper.DebugFormat(@"Method : ReceiveMessage0x92 Before Call - msg: ""{0}""", msg.hexString());
            bool messageValid = false;
            string pan = string.Empty, responseMessage = string.Empty, responseCode = string.Empty, paidAmount, terminalID, traceNumber, serialId;
            messageValid = Common.ValidateMessage(MessageState.Msg0x92, msg);

            _logHelper.DebugFormat(@"Method : ReceiveMessage0x92 . ValidateMessage : ""{0}""", messageValid);
            if (messageValid)
            {

                pan = Common.GetPAN(MessageState.Msg0x92, msg);
                _logHelper.DebugFormat(@"Method : ReceiveMessage0x92 . pan Size : ""{0}""", pan.Length);
                traceNumber = Common.GetTraceNumber(msg);
                paidAmount = Common.GetAuthAmount(msg);
                terminalID = Common.GetTerminalID(msg);
                serialId = Common.GetSerialId(msg);
                var amArr = Transaction.ReqAmount.Split(',');
                if (!string.IsNullOrEmpty(paidAmount) &&
                    !paidAmount.Equals(amArr[amArr.Length - 1]))
                    responseCode = "92";
                else responseCode = Common.GetResponseCode(msg);
                responseMessage = Common.GetResponseMessage(Language, responseCode, _MinimumAmount);
                // A short PAN gets NAK and leaves State at Msg0x92 with Transaction untouched. A
                // good frame is ACKed, moves State to MsgEOT so that the next EOT counts as
                // success, and copies every parsed field into Transaction.
                if (pan.Length >= 16)
                {
                    SendMsg(MessageState.MsgAck);

                    State = MessageState.MsgEOT;
                    Transaction.PaidAmount = paidAmount;

                    Transaction.PAN = pan;
                    Transaction.ResponseCode = responseCode;
                    Transaction.ResponseDescription = responseMessage;
                    Transaction.TraceNumber = traceNumber;
                    Transaction.SerialId = serialId;
                    Transaction.TerminalId = terminalID;
                    // TxnDate is the Transaction's own creation time in yyyy/MM/dd HH:mm:ss, not a
                    // time taken from the frame.
                    Transaction.TxnDate = Transaction.CreatedDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                    _logHelper.DebugFormat(@"ReceiveMessage0x92 After Call, Txn Guid: ""{0}"",{1}PAN: ""{2}"",{3}AuthorizationId: ""{4}""{5}RawData: ""{6}""", Transaction.TransactionUniqueId, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, msg.hexString());
                    _logHelper.InfoFormat(@"Message0x92 Received. Txn Guid: ""{0}"",{1}message : ""{2}"",{3}PaidAmount: ""{4}"",{5}PAN: ""{6}"",{7}ResponseCode: ""{8}"",{9}ResponseMsg: ""{10}"",{11}TraceNumber: ""{12}"",{13}SerialId: ""{14}"",{15}TerminalId: ""{16}""", Transaction.TransactionUniqueId, Environment.NewLine, msg.hexString(), Environment.NewLine, Transaction.PaidAmount, Environment.NewLine, Utility.GetMasked(pan), Environment.NewLine, responseCode, Environment.NewLine, responseMessage, Environment.NewLine, Transaction.TraceNumber,
                        Environment.NewLine, Transaction.SerialId, Environment.NewLine, Transaction.TerminalId);
                }
                else
                {
                    SendMsg(MessageState.MsgNak);
                    _logHelper.DebugFormat(@"Message0x92 MsgNak.  Txn Guid: ""{0}"",{1}pan Size problem : ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, pan.Length);

                }
            }
            else
            {
                SendMsg(MessageState.MsgNak);
                _logHelper.DebugFormat(@"Message0x92 MsgNak.  Txn Guid: ""{0}"",{1}Unvalid Msg problem : ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, msg.hexString());
            }
        }

        /// <summary>
        /// Success means the response code parses as the integer 0, so "00" succeeds while "92" or
        /// a non-numeric code fails. Outside blocking mode PosResultReceived is raised only if
        /// someone subscribed. In blocking mode the result is stored, which ends
        /// BlockingTransaction's loop.
        /// </summary>
        private void RaisePosResultReceivedEvent()
        {

            bool result = false;
            int parsedValue;
            if (int.TryParse(Transaction.ResponseCode, out parsedValue))
                result = (parsedValue == 0);

            if (PosResultReceived != null && !_isBlockingTransaction)
                PosResultReceived(this, new PosResultEventArgs(result, Transaction));
            else if (_isBlockingTransaction)
            {
                _posResultEventArgs = new PosResultEventArgs(result, Transaction);
            }
        }

        /// <summary>
        /// Ends the exchange: sends EOT, stops the timer, reports the code and disposes the port.
        /// PortName must be set again before another transaction. Before any swipe the ids are "0".
        /// </summary>
        private void RaiseErrorRecieved(string responseCode)
        {

            // SendMsg swallows write errors, so this step also runs when the port is already gone,
            // as on the EOT path.
            SendMsg(MessageState.MsgEOT);
            UnSetTimer();
            var authId = Transaction == null ? "0" : Transaction.AuthorizationId;
            var termId = Transaction == null ? "0" : Transaction.TerminalId;
            if (ErrorReceived != null && !_isBlockingTransaction)
                ErrorReceived(this, new ErrorReceivedEventArgs(authId, responseCode, Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount), termId));
            else if (_isBlockingTransaction)
            {
                // Blocking mode gets a fresh failed result that carries only the ids and the code,
                // not the current Transaction.
                var txnParameters = new TransactionParameters(authId);
                txnParameters.ResponseCode = responseCode;
                txnParameters.ResponseDescription = Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount);
                txnParameters.TerminalId = termId;
                _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            }
            Dispose();
        }

        /// <summary>
        /// Writes one control byte whose value is the MessageState's numeric value; any other state
        /// sends a single 0x00. Write failures are only logged, so callers carry on as though the
        /// byte was sent.
        /// </summary>
        private void SendMsg(MessageState messageState)
        {
            byte[] msg;
            switch (messageState)
            {
                case MessageState.MsgAck:
                    msg = new byte[] { (byte)MessageState.MsgAck };
                    break;
                case MessageState.MsgEOT:
                    msg = new byte[] { (byte)MessageState.MsgEOT };
                    break;
                case MessageState.MsgNak:
                    msg = new byte[] { (byte)MessageState.MsgNak };
                    break;
                default:
                    msg = new byte[1];
                    break;
            }
            try
            {
                Port.Write(msg, 0, msg.Length);
                _logHelper.DebugFormat(@"Method : SendMsg After Call - msg: ""{0}""", msg.hexString());
            }
            catch (Exception ex)
            {
                _logHelper.ErrorFormat(@"Method : SendMsg : Error occured.  msg: ""{0}"",{1}, message: ""{2}""", msg.hexString(), Environment.NewLine, ex.InnerException);
            }
        }
        /// <summary>
        /// Normalizes the id and checks the amount; each failure is raised through
        /// RaiseErrorRecieved, which disposes the port, before false is returned. A null id becomes
        /// "000000", "123" becomes "000123", and longer ids stay as they are. A non-numeric amount
        /// makes int.Parse throw to the caller.
        /// </summary>
        private bool SendAmountValidation(string amount, ref string authorizationId)
        {
            authorizationId = authorizationId == null ? "000000" : authorizationId.PadLeft(6, '0');

            // When no Transaction exists yet, the id is accepted without comparison; otherwise a
            // mismatch gives code 01.
            if ((Transaction != null) && ((authorizationId) != Transaction.AuthorizationId))
            {
                RaiseErrorRecieved("01");
                _logHelper.InfoFormat(@"Method : SendAmount (ErrorReceived)- amount: ""{0}"",{1}authorizationId : ""{2}"",{3}Transaction.AuthorizationId : ""{4}"",{5}ResponseCode : ""{6}"",{7}ResponseMsg : ""{8}""", amount, Environment.NewLine, authorizationId, Environment.NewLine, Transaction.AuthorizationId, Environment.NewLine, "01", Environment.NewLine, Common.GetResponseMessage(Language, "01", _MinimumAmount));
                return false;
            }
            if (string.IsNullOrEmpty(amount))
            {
                RaiseErrorRecieved("02");
                _logHelper.InfoFormat(@"Method : SendAmount amount is null");
                return false;
            }

            // The floor is Common.MinimumAmount, not the _MinimumAmount read in InitializeClient.
            int minimumAmount = Common.MinimumAmount;

            var amountArray = amount.Split(',');
            if (amountArray.Length == 1)
            {
                if (int.Parse(amount) < minimumAmount)
                {
                    RaiseErrorRecieved("02");
                    _logHelper.InfoFormat(@"Method : SendAmount (ErrorReceived)- amount: ""{0}"",{1}authorizationId : ""{2}"",{3}MinimumAmount : ""{4}"",{5}ResponseCode : ""{6}"",{7}ResponseMsg : ""{8}""", amount, Environment.NewLine, authorizationId, Environment.NewLine, minimumAmount, Environment.NewLine, "02", Environment.NewLine, Common.GetResponseMessage(Language, "02", minimumAmount));
                    return false;
                }
            }
            if (amountArray.Length != 1)
            {
                // For a share list only the last element, the total, is checked: with a floor of
                // 1000, "300,600,900" fails with 02 while "300,700,1000" passes.
                if (int.Parse(amount.Split(',')[amountArray.Length - 1]) < minimumAmount)
                {
                    RaiseErrorRecieved("02");
                    _logHelper.InfoFormat(@"Method : SendAmount (ErrorReceived)- amount: ""{0}"",{1}authorizationId : ""{2}"",{3}MinimumAmount : ""{4}"",{5}ResponseCode : ""{6}"",{7}ResponseMsg : ""{8}""", amount, Environment.NewLine, authorizationId, Environment.NewLine, minimumAmount, Environment.NewLine, "02", Environment.NewLine, Common.GetResponseMessage(Language, "02", minimumAmount));
                    return false;
                }

            }

            if (!string.IsNullOrEmpty(amount) && (amount.Split(',').Length == 1)) _AccountType = AccountType.Single;
            else _AccountType = AccountType.Share;
            // ReqAmount is what ReceiveMessage0x92 compares the paid amount against.
            if (Transaction != null) Transaction.ReqAmount = amount;

            return true;
        }

        /// <summary>
        /// Joins the amounts with commas. With more than one entry, the last must be the total of
        /// the others: the overall sum must be twice it. Example: 300,700,1000 sums to 2000, twice
        /// 1000, and passes; 301,700,1000 does not. A single amount is not checked here.
        /// </summary>
        private bool AmountValidation(List<string> amount, out string amn)
        {
            // Joined first, so amn is set even when the check fails.
            amn = string.Join(",", amount.ToArray());
            if (amount.Count > 1)
            {
                try
                {
                    int sum = 0;
                    amount.ForEach(x => sum += int.Parse(x));
                    if (sum != 2 * int.Parse(amount[amount.Count-1]))
                    {
                        // The message box is modal, so the calling thread waits until it is
                        // closed; a non-numeric element reaches the catch below, which shows one
                        // too.
                        System.Windows.Forms.MessageBox.Show("Sum value is wrong");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logHelper.InfoFormat(@"Method : SendAmount, amount: ""{0}"" Exception :  ""{1}""", amn, ex.InnerException);

                        System.Windows.Forms.MessageBox.Show("Wrong Values for amounts");
                    return false;
                }
                
            }
            return true;
        }
        /// <summary>
        /// Builds a failed result from _authorizationId and the code, and stores it in
        /// _posResultEventArgs besides returning it.
        /// </summary>
        private PosResultEventArgs CreateErrorPosResultEventArgs(string responseCode)
        {
            var txnParameters = new TransactionParameters(_authorizationId);
            txnParameters.ResponseCode = responseCode;
            txnParameters.ResponseDescription = Common.GetResponseMessage(Language, responseCode, Common.MinimumAmount);
            _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            return _posResultEventArgs;

        }
        #endregion

        #region Events
        /// <summary>
        /// SerialPort raises DataReceived on a thread other than the caller's, so all handling
        /// below runs there.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs ex)
        {
            DataReceivedHandler();
        }
        /// <summary>
        /// Treats whatever is buffered after a 300 ms pause as one message, so a frame is expected
        /// to arrive whole within that pause; a frame split across two reads is parsed as two
        /// messages.
        /// </summary>
        public void DataReceivedHandler()
        {
            int buflen = 0;
            byte[] msg;
            byte[] buf = new byte[500];

            System.Diagnostics.Debug.WriteLine("ThreadID1: " + Thread.CurrentThread.ManagedThreadId);
            Thread.Sleep(300);
            try
            {
                if (Port.IsOpen)
                {
                    // More than 500 pending bytes make Read throw, and the exception lands in the
                    // catch below.
                    buflen = Port.Read(buf, 0, Port.BytesToRead);
                    if (buflen == 0)
                        return;
                }
                else return;
                // Any data received while the swipe or the result is awaited restarts the full
                // timeout.
                if (State == MessageState.Msg0x89 || State == MessageState.Msg0x92) ResetTimer();
                msg = new byte[buflen];
                Array.Copy(buf, msg, buflen);
                _logHelper.DebugFormat(@"Method : DataReceivedHandler.{0}RawMsg: ""{1}""", Environment.NewLine, msg.hexString());

                if (msg.Length == 1)
                {
                    switch ((MessageState)msg[0])
                    {
                        case MessageState.MsgAck:
                            // ACK in Msg0x92 acknowledges the 0x91 frame and needs no action.
                            // Other ACKs and any NAK leave this switch and go to the current
                            // state's parser as a one-byte frame.
                            if (State == MessageState.Msg0x92)
                            {
                                if (Transaction != null) _logHelper.InfoFormat(@"Message91 Ack Received. TxtGuid: ""{0}"",{1}AuthId: ""{2}""", Transaction.TransactionUniqueId, Environment.NewLine, Transaction.AuthorizationId);
                                return;
                            }
                            break;

                        case MessageState.MsgNak:
                            break;
                        case MessageState.MsgEOT:
                            // EOT always ends the exchange: the port and timer are released first.
                            // The outcome is success if a result frame was accepted (State
                            // MsgEOT); otherwise it is 96 after a print-list rejection, or 98.
                            Dispose();
                            if (State != MessageState.MsgEOT)
                            {
                                if (_additionalDataError)
                                {
                                    RaiseErrorRecieved("96");
                                    _additionalDataError = false;
                                }
                                else RaiseErrorRecieved("98");
                                if (Transaction != null)
                                {
                                    _logHelper.InfoFormat(@"DataReceived(MessageState.MsgEOT , State: Msg0x91) , Txn Guid: ""{0}"",{1}Response Code: ""{2}"",{3}ResponseMsg: ""{4}""", Transaction.TransactionUniqueId, Environment.NewLine, "98", Environment.NewLine, Common.GetResponseMessage(Language, "98", _MinimumAmount));
                                }
                            }
                            else
                            {

                                RaisePosResultReceivedEvent();
                            }
                            return;
                        // Other single bytes are ignored.
                        default://security purposes
                            return;
                    }

                }

                // Multi-byte frames are parsed according to the state; in Msg0x91 and MsgEOT they
                // are dropped.
                switch (State)
                {
                    case MessageState.Msg0x89:
                        ReceiveMessage0x89(msg);
                        break;
                    case MessageState.Msg0x92:
                        ReceiveMessage0x92(msg);
                        break;
                    default://security purposes
                        break;
                }
            }
            #region catch
            catch (Exception)
            {
                // An exception in any step reports 96 only when a Transaction exists; before the
                // first swipe it is swallowed.
                if (Transaction != null)
                {
                    RaiseErrorRecieved("96");
                    if (Transaction != null) _logHelper.InfoFormat(@"Method : DataReceivedHandler(ErrorReceived). TxtGuid: ""{0}"", AuthId: ""{1}"",  ResponseCode: ""{2}"",  ResponseMsg: ""{3}""", Transaction.TransactionUniqueId, Transaction.AuthorizationId, "96", Common.GetResponseMessage(Language, "96", _MinimumAmount));
                }
                
            }
            #endregion
        }

        /// <summary>
        /// Subscribed in PreparePort and does nothing.
        /// </summary>
        private void Port_Disposed(object sender, EventArgs e)
        {
        }
        #region Timer

        /// <summary>
        /// Clears _endOfTimer, then arms the timer; 30 seconds gives a 30000 ms interval. Zero
        /// returns early and leaves the timer as it was.
        /// </summary>
        private void SetTimer(int second)
        {
            _endOfTimer = false;
            if (second == 0) return;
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
        /// Stop then Start restarts the countdown from the full interval. With a zero timeout
        /// OnTimedEvent returns at once, so a restart then has no effect.
        /// </summary>
        private void ResetTimer()
        {
            if (TimeoutTimer != null)
            {
                TimeoutTimer.Stop();
                TimeoutTimer.Start();
            }
        }
        /// <summary>
        /// With no synchronizing object set, Elapsed runs on a thread-pool thread, concurrently
        /// with the serial receive thread.
        /// </summary>
        private System.Timers.Timer TimeoutTimer { get; set; }

        /// <summary>
        /// Reports code 68 after releasing the port and timer. Outside blocking mode ErrorReceived
        /// is raised with a null sender; in blocking mode _endOfTimer is set and a failed result
        /// stored, so BlockingTransaction stops waiting. The ids fall back to "0" when no swipe
        /// occurred.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            if (TimeoutSec == 0) return;
            Dispose();
            var authId = Transaction == null ? "0" : Transaction.AuthorizationId;
            var termId = Transaction == null ? "0" : Transaction.TerminalId;
            if (ErrorReceived != null && !_isBlockingTransaction)
            {
                ErrorReceived(null, new ErrorReceivedEventArgs(authId, "68", Common.GetResponseMessage(Language, "68", _MinimumAmount), termId));
            }
            else if (_isBlockingTransaction)
            {
                _endOfTimer = true;
                var txnParameters = new TransactionParameters(authId);
                txnParameters.ResponseCode = "68";
                txnParameters.ResponseDescription = Common.GetResponseMessage(Language, "68", Common.MinimumAmount);
                txnParameters.TerminalId = termId;
                _posResultEventArgs = new PosResultEventArgs(false, txnParameters);
            }
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Raised on the serial receive thread after a swipe is ACKed, and only outside blocking
        /// mode.
        /// </summary>
        internal event CardSwipedDelegate CardSwiped;

        /// <summary>
        /// Raised from the receive thread or the timer thread; the timer passes a null sender.
        /// </summary>
        internal event ErrorReceivedDelegate ErrorReceived;

        /// <summary>
        /// Raised on EOT after an accepted result frame, only outside blocking mode.
        /// </summary>
        internal event PosResultReceivedDelegate PosResultReceived;

        #endregion

        #endregion
    }
}
