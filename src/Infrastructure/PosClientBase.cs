/*
 * A COM-visible client for a payment terminal. It wraps a serial transport (PosClient) and a
 * network transport (PosClientLan). Each Init overload first writes the config file from the
 * template if needed and configures log4net from it. On first use it takes the next authorization
 * number from that file and creates its transport. Init also records the media type that later
 * WaitForPos, SendAmount and BlockingTransaction calls use to pick a transport. Both transports
 * can exist in one instance after both overloads have been called. Their events are relayed
 * through this object's events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// Represent a client to communicate with pcpos.
    /// </summary>
    [ComVisible(true), Guid("1E250775-61A1-40B1-A57B-C7BBAA25F187"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(IPosClientEventBase), typeof(IPosClientBase)), ProgId("TELBEBEXPosClientBase")]
    public class PosClientBase : IPosClientBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Created by the serial Init on its first call and kept afterwards. Later calls only
        /// update its port and language.
        /// </summary>
        private PosClient _posClientRs232 = null;
        /// <summary>
        /// Created by the network Init on its first call. Later calls update its listen port,
        /// address and language through the property setters.
        /// </summary>
        private PosClientLan _posClientLan = null;
        private AccountType _accountType;
        /// <summary>
        /// Set by the most recent Init. The dispatching methods return false or null unless it is
        /// COM or Network and the matching client exists.
        /// </summary>
        private MediaType _mediaType;
        private string _comPort;
        private string _iP;
        private ClientLanguage _language;
        private int _listenPort;
        /// <summary>
        /// A six-digit, zero-padded number taken from the config file when a transport is first
        /// created. "000000" means reading it failed.
        /// </summary>
        private string _authorizationId;
        public bool DuringTransaction = false;
        #endregion

        #region Properties



        /// <summary>
        /// Gets or sets AccountType.
        /// </summary>
        private AccountType _AccountType
        {
            get
            {
                return _accountType;
            }
            set
            {
                _accountType = value;
            }
        }

        /// <summary>
        /// Gets or sets MediaType.
        /// </summary>
        private MediaType _MediaType
        {
            get
            {
                return _mediaType;
            }
            set
            {
                _mediaType = value;
            }
        }

        /// <summary>
        /// Gets or sets ComPort.
        /// </summary>
        private string ComPort
        {
            get
            {
                return _comPort;
            }
            set
            {
                // An empty port name is stored here but is not pushed to the serial client, which
                // keeps its previous port.
                if (_posClientRs232 != null && !string.IsNullOrEmpty(value))
                    _posClientRs232.PortName = value;
                _comPort = value;
            }
        }

        /// <summary>
        /// Gets or sets IP.
        /// </summary>
        private string IP
        {
            get
            {
                return _iP;
            }
            set
            {
                if (_posClientLan != null)
                    _posClientLan.ServerIpAddress = value;
                _iP = value;
            }
        }


        /// <summary>
        /// Gets or sets Language.
        /// </summary>
        private ClientLanguage Language
        {
            get { return _language; }
            set
            {
                // Language goes to every transport that exists, so switching media keeps both in
                // step.
                if (_posClientRs232 != null)
                    _posClientRs232.Language = value;
                if (_posClientLan != null)
                    _posClientLan.Language = value;
                _language = value;
            }
        }

        /// <summary>
        /// Gets or sets Listen Port.
        /// </summary>
        private int ListenPort
        {
            get
            {
                return _listenPort;
            }
            set
            {
                if (_posClientLan != null)
                    _posClientLan.ListenPort = value;
                _listenPort = value;
            }
        }

        #endregion

        #region Public Methods

        public PosClientBase()
        {

        }

        /// <summary>
        /// Initializes the serial transport. While log4net is not yet configured, the config file is
        /// written from the template when absent and log4net is configured from it. Returns false
        /// if that step or client creation fails.
        /// </summary>
        public bool Init(AccountType accountType, ClientLanguage language, string comPort)
        {
            try
            {
                #region Create File Config

                // A config or log4net failure makes Init return false before any transport is
                // created or any setting changes.
                try
                {
                    // Only the first Init in a process that finds log4net unconfigured writes or
                    // loads the file. Later calls skip this block.
                    if (!log4net.LogManager.GetRepository().Configured)
                    {
                        FileInfo configFileInfo =
                            new FileInfo(Common._MainConfigPath);
                        // An existing file is never overwritten, so an incremented authorization
                        // number survives restarts.
                        if (!configFileInfo.Exists)
                        {
                            using (StreamWriter mainConfigFile =
                                new StreamWriter(Common._MainConfigPath, false, Encoding.UTF8))
                            {
                                mainConfigFile.Write(Common._InitialConfigValue);
                            }
                        }
                        if (!File.Exists(Common._MainConfigPath))
                            throw new FileLoadException(
                                string.Format("The configuration file {0} does not exist", configFileInfo));
                        log4net.Config.XmlConfigurator.Configure(
                            configFileInfo);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                #endregion

                // The client must exist before the property setters below run, since they forward
                // values only to a non-null client.
                if (_posClientRs232 == null)
                {
                    // Each first creation consumes one authorization number by rewriting the
                    // config file.
                    _authorizationId = Common.GetAuthorizationId(Common._MainConfigPath).ToString().PadLeft(6, '0');
                    _posClientRs232 = new PosClient(_authorizationId.ToString());
                    PosClientInitialize();
                }
                _AccountType = accountType;
                _MediaType = MediaType.COM;
                Language = language;
                ComPort = comPort;

                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// The network version of Init. listenPort and ip are passed to the constructor the first
        /// time. On later calls they reach the existing client through the ListenPort and IP
        /// setters.
        /// </summary>
        public bool Init(AccountType accountType, ClientLanguage language, int listenPort, string ip)
        {
            try
            {
                #region Create File Config

                try
                {
                    if (!log4net.LogManager.GetRepository().Configured)
                    {
                        FileInfo configFileInfo =
                            new FileInfo(Common._MainConfigPath);
                        if (!configFileInfo.Exists)
                        {
                            using (StreamWriter mainConfigFile =
                                new StreamWriter(Common._MainConfigPath, false, Encoding.UTF8))
                            {
                                mainConfigFile.Write(Common._InitialConfigValue);
                            }
                        }
                        if (!File.Exists(Common._MainConfigPath))
                            throw new FileLoadException(
                                string.Format("The configuration file {0} does not exist", configFileInfo));
                        log4net.Config.XmlConfigurator.Configure(
                            configFileInfo);
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                #endregion

                if (_posClientLan == null)
                {
                    _authorizationId = Common.GetAuthorizationId(Common._MainConfigPath).ToString().PadLeft(6, '0');
                    _posClientLan = new PosClientLan(listenPort, ip, _authorizationId);
                    PosClientInitialize();
                }
                _AccountType = accountType;
                _MediaType = MediaType.Network;
                Language = language;
                ListenPort = listenPort;
                IP = ip;
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }


        /// <summary>
        /// Waits on the transport chosen by the last Init, and returns false if there is none.
        /// </summary>
        public bool WaitForPos(int timeout)
        {
            if (_MediaType == MediaType.COM)
            {
                if (_posClientRs232 == null)
                    return false;
                return _posClientRs232.WaitForPos(timeout);
            }
            if (_MediaType == MediaType.Network)
            {
                if (_posClientLan == null)
                    return false;
                return _posClientLan.WaitForPos(timeout);
            }
            return false;
        }

        /// <summary>
        /// Forwards to the active transport. authorizationId is passed through as given, not
        /// replaced by the one read at Init.
        /// </summary>
        public bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            if (_MediaType == MediaType.COM)
            {
                if (_posClientRs232 == null)
                    return false;
                return _posClientRs232.SendAmount(amount, authorizationId, printList, timeout);
            }
            if (_MediaType == MediaType.Network)
            {
                if (_posClientLan == null)
                    return false;
                return _posClientLan.SendAmount(amount, authorizationId, printList, timeout);
            }
            return false;
        }


        /// <summary>
        /// Disposes every transport that exists, the serial and the network client alike.
        /// </summary>
        public void Dispose()
        {
            // A client is only disposed, not cleared, so the dispatching methods can still reach a
            // disposed object afterwards.
            if (_posClientRs232 != null)
                _posClientRs232.Dispose();
            if (_posClientLan != null)
                _posClientLan.Dispose();
        }

        /// <summary>
        /// Disposes only the network client, and only while network mode is active. The token
        /// argument is not used.
        /// </summary>
        public void Dispose(string token)
        {
            if (_posClientLan == null)
                return;
            if (_MediaType == MediaType.Network)
                _posClientLan.Dispose();
        }

        /// <summary>
        /// Returns the transport's result for the active media, or null when no matching client has
        /// been initialized.
        /// </summary>
        public PosResultEventArgs BlockingTransaction(List<string> amount, List<PrintItemResult> printList, int timeout)
        {
            if (_MediaType == MediaType.COM)
            {
                if (_posClientRs232 == null)
                    return null;
                return _posClientRs232.BlockingTransaction(amount, printList, timeout);
            }
            if (_MediaType == MediaType.Network)
            {
                if (_posClientLan == null)
                    return null;
                return _posClientLan.BlockingTransaction(amount, printList, timeout);
            }
            return null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Forwards the transports' events to this object's events, so handlers the COM client
        /// adds before or after Init are raised.
        /// </summary>
        internal bool PosClientInitialize()
        {
            // Subscribes the relay handlers on every client that exists at the time of the call.
            // It is called right after each client is created.
            if (_posClientRs232 != null)
            {
                _posClientRs232.CardSwiped += OnCardSwiped;
                _posClientRs232.ErrorReceived += OnErrorReceived;
                _posClientRs232.PosResultReceived += OnPosResultReceived;
            }
            if (_posClientLan != null)
            {
                _posClientLan.CardSwiped += OnCardSwiped;
                _posClientLan.ErrorReceived += OnErrorReceived;
                _posClientLan.PosResultReceived += OnPosResultReceived;
            }
            return true;
        }

        /// <summary>
        /// The relays pass the transport as sender, not this object. Handlers see the PosClient or
        /// PosClientLan instance.
        /// </summary>
        private void OnCardSwiped(object sender, CardSwipedEventArgs e)
        {
            // The null check avoids invoking an event with no subscribers. In that case the
            // transport's event is silently dropped.
            if (CardSwiped != null)
                CardSwiped(sender, e);
        }

        private void OnErrorReceived(object sender, ErrorReceivedEventArgs e)
        {
            if (ErrorReceived != null)
                ErrorReceived(sender, e);
        }

        private void OnPosResultReceived(object sender, PosResultEventArgs e)
        {
            if (PosResultReceived != null)
                PosResultReceived(sender, e);
        }

        #endregion

        #region Events

        //Raised after swiping a card in pos.
        public event CardSwipedDelegate CardSwiped;

        //Raised after recieveing an error in communucation with pos.
        public event ErrorReceivedDelegate ErrorReceived;

        //Raised after recieveing response from pos.
        public event PosResultReceivedDelegate PosResultReceived;


        #endregion
    }
}
