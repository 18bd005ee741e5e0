namespace AldaNex.Enterprise.Connector.Workers.ListenerWorker
{
    using System;
    using System.Linq;
    using Contracts;
    using AldaNex.Enterprise.Extensions;
    using static Helpers;
    using Hosting;
    using Messages;
    using Models;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    public class MuxListenWorker : AbstractListenWorker
    {
        public override AbstractListenWorker.MuxType ConnectionType { get { return AbstractListenWorker.MuxType.Mux; } }
        private static readonly byte[] _pingBytes;
        private static readonly byte[] _emptyBytes;
        private ConnectorConfiguration _config;
        private readonly WaitCallback _processRequestCallback;
        private readonly object _socketLock;
        private readonly byte[] _identifyBytes;
        private TcpClient _tcpClient;
        private SslStream _sslStream;
        private byte[] _readBuffer;
        private readonly StringBuilder _pendingData = new StringBuilder();
        private long _lastPingSerialized;
        private long _lastPongSerialized;
        private int _retryCount;
        private volatile bool _isConnectionValid;
        // Event public
        public override event EventHandler OnReconnect;

        static MuxListenWorker()
        {
            _pingBytes = Encoding.ASCII.GetBytes(string.Format("cmd:ping|version:{0}\n", Configuration.Version));
            _emptyBytes = new byte[1];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MuxListenWorker" /> class.
        /// </summary>
        /// <param name="config">The connector configuration.</param>
        /// <param name="hostEvents">The host events.</param>
        /// <exception cref="System.ArgumentNullException">
        /// config
        /// or
        /// hostEvents
        /// </exception>
        public MuxListenWorker(
            ConnectorConfiguration config,
            IEventAggregator hostEvents)
            : base("MuxListener", WorkerType.DirectoryListener, hostEvents)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (hostEvents == null)
            {
                throw new ArgumentNullException("hostEvents");
            }

            _config = config;
            _processRequestCallback = ProcessRequest;
            _socketLock = new object();
            _retryCount = 0;
            _lastPingSerialized = 0;
            _lastPongSerialized = 0;

            // Initialize timeout to defaults
            this.SocketReadTimeout = TimeSpan.FromSeconds(3);
            this.SocketWriteTimeout = TimeSpan.FromSeconds(3);
            this.SocketReadPollWaitTimeout = TimeSpan.FromSeconds(3);
            this.SocketWritePollWaitTimeout = TimeSpan.FromSeconds(3);
            this.PingTimeout = TimeSpan.FromSeconds(20);
            this.PongTimeout = TimeSpan.FromSeconds(60);
            this.MinRetryBackoff = TimeSpan.FromSeconds(1);
            this.MaxRetryBackoff = TimeSpan.FromMinutes(60);
            this.DeltaRetryBackoff = TimeSpan.FromSeconds(3);

            var identifyCommand = new CommandMessage();
            identifyCommand.WriteLine("cmd", "identify");
            identifyCommand.WriteLine("token", _config.DirectoryToken);
            _identifyBytes = Encoding.ASCII.GetBytes(identifyCommand.Serialize());

            base.Logger.Info("Using Mux Listener");
        }

        public TimeSpan SocketReadTimeout { get; set; }

        public TimeSpan SocketWriteTimeout { get; set; }

        public TimeSpan SocketReadPollWaitTimeout { get; set; }

        public TimeSpan SocketWritePollWaitTimeout { get; set; }

        public TimeSpan PingTimeout { get; set; }

        public TimeSpan PongTimeout { get; set; }

        public TimeSpan MinRetryBackoff { get; set; }

        public TimeSpan MaxRetryBackoff { get; set; }

        public TimeSpan DeltaRetryBackoff { get; set; }

        /// <summary>
        /// Gets a value indicating whether this connector is connected.
        /// </summary>
        /// <value><c>true</c> if this connector is connected otherwise <c>false</c>.</value>
        public override bool IsConnected
        {
            get
            {
                return _isConnectionValid;
            }
        }
        //===============================================
        // CALLBACK FUNCTION - Validates the server certificate presented by the multiplexer
        private bool OnServerCertificateValidation( 
              object sender,
              X509Certificate cert, 
              X509Chain chain, 
              SslPolicyErrors errs)
        {
            try
            {
                Logger.DebugFormat("\r\n**********************************   Cert Validate Start ***************************");
                Logger.Debug(string.Format("\tSslPolicyErrors - {0}", errs));
                Logger.DebugFormat("Verifying server certificate {0} with public key {1}", cert.Subject, cert.GetPublicKeyString());
                Logger.DebugFormat(Helpers.sslStreamHelper.sslStreamAsString(sender as SslStream));
                Logger.Debug(Helpers.sslStreamHelper.certAsString(cert));
                Logger.Debug(Helpers.sslStreamHelper.chainasstring(chain));
                Logger.DebugFormat("**********************************   Cert Validate End   ****************************\r\n");
            }
            catch (Exception ex)
            {

                try { Logger.Error(ex); } catch { }
            }
            return !_config.ValidateSSLCertificate || errs == SslPolicyErrors.None;
        }

        /// <summary>
        /// Creates the Mux Socket connection.
        /// </summary>
        private bool TryCreateConnection()
        {
            try
            {
                lock (_socketLock)
                {
                    // Close any open connection before we cleanup and create anew
                    CloseConnection();

                    // [1] Open a TCP client connection to the Mux endpoint
                    base.Logger.InfoFormat(
                        "## Opening TCP connection to AldaNex multiplexer {0}:{1}...",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port);
                    _tcpClient = new TcpClient(_config.MuxUri.Host, _config.MuxUri.Port);
                    _tcpClient.Client.Blocking = true;
                    _readBuffer = new byte[_tcpClient.ReceiveBufferSize];
                    _pendingData.Clear();

                    // [2] Open up a SSL stream within the TCP connection
                    this.Logger.InfoFormat(
                        "## Establishing SSL/TLS connection with AldaNex multiplexer {0}:{1}...",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port);
                    _sslStream = new SslStream(
                        // Open secondary SSL/TLS connection overtop of Mux TCP connection 
                        _tcpClient.GetStream(),
                        // Leave the inner stream open
                        true,
                        new RemoteCertificateValidationCallback(this.OnServerCertificateValidation),
                        null);

                    // Set read/write socket timeout
                    _sslStream.ReadTimeout = (int)this.SocketReadTimeout.TotalMilliseconds;
                    _sslStream.WriteTimeout = (int)this.SocketWriteTimeout.TotalMilliseconds;

                        // [3] Authenticate the local SSL/TLS connection by checking the certificate validation callback
                        this.Logger.InfoFormat(
                            "## Authenticating SSL/TLS connection with AldaNex multiplexer {0}:{1}...",
                            _config.MuxUri.Host,
                            _config.MuxUri.Port);
                        _sslStream.AuthenticateAsClient(_config.MuxUri.Host);            // the SSL connection has be setup.   
                }
            }
            catch (Exception ex)
            {
                var message = string.Format(
                    "Unable to establish SSL/TLS connection with AldaNex multiplexer {0}:{1} due to error '{2}'.  The connector will be unable to receive commands until a connection is established.",
                    _config.MuxUri.Host,
                    _config.MuxUri.Port,
                    ex.Message);
                base.Logger.Error(message, ex);

                if (Interlocked.Increment(ref _retryCount) == 1)
                {
                    this._eventService.Call(svc => svc.Publish(ConnectorEventType.VisibleException, message, null));
                }
                Logger.Warn(string.Format("_isConnectionValid = false - TryCreateConnection 1") );
                return false;
            }
            

            // [4] Send the identify command once connection is established
            Logger.DebugFormat("## Sending Identify => [{0}:{1}]",_config.MuxUri.Host,_config.MuxUri.Port);
            try
            {
                if (_tcpClient.Client.Poll((int)this.SocketWritePollWaitTimeout.TotalMilliseconds * 1000, SelectMode.SelectWrite))
                {
                    lock (_socketLock)
                    {
                        _sslStream.Write(_identifyBytes, 0, _identifyBytes.Length);
                        _sslStream.Flush();
                    }
                }
                else
                {
                    // Write poll timeout
                    Logger.ErrorFormat(
                        "Unable to send identify command to AldaNex multiplexer [{0}:{1}] due to a socket write poll wait timeout",
                        _config.MuxUri.Host, 
                        _config.MuxUri.Port);
                    Logger.Warn(string.Format("_isConnectionValid = false - TryCreateConnection 2"));
                    return false;
                }
            }
            catch (Exception ex)
            {
                base.Logger.Error(string.Format(
                    "Unable to send identify command to AldaNex multiplexer {0}:{1} due to error '{2}'", 
                    _config.MuxUri.Host,
                    _config.MuxUri.Port,
                    ex.Message), ex);
                Logger.Warn(string.Format("_isConnectionValid = false - TryCreateConnection 3"));
                return false;
            }

            // [5] Reset ping/pong serialized timestamp and retry count
            long nowSerialized = DateTime.Now.ToBinary();
            Interlocked.Exchange(ref _lastPingSerialized, nowSerialized);
            Interlocked.Exchange(ref _lastPongSerialized, nowSerialized);
            Interlocked.Exchange(ref _retryCount, 0);
            
            base.Logger.InfoFormat(
                "## Connection to AldaNex multiplexer {0}:{1} => Established", 
                _config.MuxUri.Host,
                _config.MuxUri.Port);

            // [6] Call the Reconnect event
            if (OnReconnect != null)
            {
                OnReconnect(this, System.EventArgs.Empty);
            }

            return true;
        }

        /// <summary>
        /// Closes the Mux socket connection.
        /// </summary>
        private void CloseConnection()
        {
            try
            {
                if (_sslStream != null)
                {
                    base.Logger.DebugFormat(
                        "Closing SSL/TLS connection with AldaNex multiplexer {0}:{1}...",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port);
                    _sslStream.Close();
                }
            }
            finally
            {
                _sslStream = null;
            }

            try
            {
                // Send TCP connection close request
                if (_tcpClient != null)
                {
                    base.Logger.DebugFormat(
                        "Closing TCP connection with AldaNex multiplexer {0}:{1}...",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port);
                    _tcpClient.Close();
                }
            }
            finally
            {
                _tcpClient = null;
            }
        }

        /// <summary>
        /// Queries if there is an active socket connection to the Mux server using an async polling technique.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if connected; otherwise, <c>false</c>.
        /// </returns>
        private bool QuerySocketIsConnected()
        {
            // Serialize access to the socket
            lock (_socketLock)
            {
                var isBlockingMode = _tcpClient.Client.Blocking;
                try
                {
                    // Set mode to non-blocking for instantaneous connection validation
                    _tcpClient.Client.Blocking = false;

                    // By sending no bytes we check the connection state
                    _tcpClient.Client.Send(_emptyBytes, 0, SocketFlags.None);

                    // Yep... We're still connected
                    return true;
                }
                catch (SocketException e)
                {
                    // NOTE: If you are running a non-blocking socket and Send returns an error code equal to WSAEWOULDBLOCK,
                    // then the connection is still valid.
                    if (e.NativeErrorCode == 10035)
                    {
                        // Yep... We're still connected
                        return true;
                    }

                    Logger.WarnFormat(
                        "SSL/TLS connection with AldaNex multiplexer {0}:{1} was disconnected and is no longer valid. SocketException => {2}:{3}",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port,
                        e.ErrorCode,
                        e.Message);
                    return false;
                }
                finally
                {
                    // Restore previous mode of socket when the request was made for polling
                    _tcpClient.Client.Blocking = isBlockingMode;
                }
            }
        }

        /// <summary>
        /// Processes the request and writes a response to the Mux socket.
        /// </summary>
        /// <param name="state">
        /// The state (command)
        /// </param>
        private void ProcessRequest(object state)
        {
            if (state == null)
            {
                return;
            }

            var request = CommandMessage.Deserialize(state.ToString(), _config.ApiEncryptionKey);
            var cmd = request.ReadCommand();
            if (string.IsNullOrEmpty(cmd))
            {
                return;
            }

            if (cmd.Equals("pong", StringComparison.OrdinalIgnoreCase))
            {
                var nowSerialized = DateTime.Now.ToBinary();
                Interlocked.Exchange(ref _lastPongSerialized, nowSerialized);
                return;
            }

            if (cmd != "auth_req" && cmd != "pwdchange_req" && cmd != "pwdreset_req" && cmd != "user_set_status_req")
            {
                base.Logger.InfoFormat(
                    "## Received Message: [{0}] <= [{1}:{2}]",
                    request,
                    _config.MuxUri.Host,
                    _config.MuxUri.Port);
            }

            Logger.InfoFormat("# Processing Command: [{0}] - [Start]", cmd);
            try
            {
                var response =
                    base._commandHandlers.CallWithRet(x => x.First(h => h.CanHandle(cmd, request)).Handle(request));
                if(response != null)
                {
                    var serializedResponse = response.Serialize();
                    var responseBytes = Encoding.ASCII.GetBytes(serializedResponse);
                    base.Logger.Debug(string.Format(
                        "## Sending Response: [{0}] => [{1}:{2}]",
                        serializedResponse,
                        _config.MuxUri.Host,
                        _config.MuxUri.Port));

                    try
                    {
                        lock (_socketLock)
                        {
                            if (_tcpClient.Client.Poll((int) this.SocketWritePollWaitTimeout.TotalMilliseconds*1000, SelectMode.SelectWrite))
                            {
                                _sslStream.Write(responseBytes, 0, responseBytes.Length);
                                _sslStream.Flush();
                            }
                            else
                            {
                                Logger.ErrorFormat(
                                    "Unable to send response [{0}] for command [{1}] to AldaNex multiplexer [{2}:{3}] due to a socket write poll wait timeout",
                                    serializedResponse,
                                    cmd,
                                    _config.MuxUri.Host,
                                    _config.MuxUri.Port);
                                Logger.Warn(string.Format("_isConnectionValid = false - 8"));
                                _isConnectionValid = false;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(string.Format(
                            "Unable to send response [{0}] for command [{1}] to AldaNex multiplexer [_client is null - {5}]--[{2}:{3}] due to error '{4}'",
                            serializedResponse,
                            cmd,
                            _config.MuxUri.Host,
                            _config.MuxUri.Port,
                            ex.Message,
                            _tcpClient == null)
                            , ex);
                        Logger.Warn(string.Format("_isConnectionValid = false - 9"));
                        _isConnectionValid = false;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // A command was sent not provided by our internal command handlers, log this
                var message = string.Format("Unable to process unknown command [{0}]", cmd);
                Logger.Error(message);
            }
            catch (Exception ex)
            {
                // Some other internal command handler error, log this
                var message = string.Format("Unable to process command [{0}] due to error '{1}'", cmd, ex.Message);
                Logger.Error(message, ex);
            }
            Logger.InfoFormat("# Processing Command: [{0}] - [Complete]", cmd);
        }

        #region ListenWorkerBase Overrides

        /// <summary>
        /// Called when [start].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if sucessful; otherwise, <c>false</c>.
        /// </returns>
        protected override bool OnBeforeStart()
        {
            _isConnectionValid = TryCreateConnection();
            return true;
        }

        /// <summary>
        /// Reconnects when the connection is invalid, disconnected or the heartbeat response is overdue.
        /// </summary>
        /// <param name="stopHandle">The stop handle.</param>
        /// <returns>The result of the base class check.</returns>
        protected override bool OnBeforeLoopAction(EventWaitHandle stopHandle)
        {
            if (!_isConnectionValid || !QuerySocketIsConnected())
            {
                Logger.InfoFormat(
                    "SSL/TLS connection with AldaNex multiplexer {0}:{1} is not valid or disconnected, reconnecting...",
                    _config.MuxUri.Host,
                    _config.MuxUri.Port);
                _isConnectionValid = TryCreateConnection();
            }
            else
            {
                // Check if we've exceeded the last pong time and we need to reconnect
                var pongElapsed = DateTime.Now - DateTime.FromBinary(_lastPongSerialized);
                if (pongElapsed > this.PongTimeout)
                {
                    Logger.WarnFormat(
                        "Connector has not received a heartbeat response from AldaNex multiplexer {0}:{1} in [{2}] seconds and has exceeded the maximum timeout of [{3}] seconds.  The connector will attempt to reconnect.",
                        _config.MuxUri.Host,
                        _config.MuxUri.Port,
                        pongElapsed.TotalSeconds,
                        this.PongTimeout.TotalSeconds);
                    _isConnectionValid = TryCreateConnection();
                }
            }

            // Let base class determine next action
            return base.OnBeforeLoopAction(stopHandle);
        }

        /// <summary>
        /// Reads incoming commands from the connection and sends a ping when due.
        /// </summary>
        /// <param name="stopHandle">The stop handle.</param>
        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            try
            {
                // Cannot do anything if there is no valid connection, we will wait...
                if (!_isConnectionValid)
                {
                    return;
                }

                if (_tcpClient.Client.Poll((int)this.SocketWritePollWaitTimeout.TotalMilliseconds * 1000, SelectMode.SelectRead))
                {
                    // No blocking required as the async polling function calls ensures availability
                    var availableBytes = 0;
                    try
                    {
                        availableBytes = _tcpClient.Client.Available;
                    }
                    catch (SocketException e)
                    {
                        Logger.Error(string.Format(
                            "Socket error {0}:{1} occured reading bytes from AldaNex multiplexer {2}:{3}",
                            e.ErrorCode,
                            e.Message,
                            _config.MuxUri.Host,
                            _config.MuxUri.Port), e);
                        Logger.Warn(string.Format("_isConnectionValid = false - 1"));
                        _isConnectionValid = false;
                    }

                    // Need to guard again operation check here...
                    if (stopHandle.NonBlockIsSet())
                    {
                        Logger.DebugFormat("{0} aborting due to stop request.", this.Name);
                        return;
                    }

                    if (availableBytes > 0)
                    {
                        try
                        {
                            // Read an undertermined number of bytes until an EOL is found
                            var read = _sslStream.Read(_readBuffer, 0, _readBuffer.Length);
                            _pendingData.Append(Encoding.ASCII.GetString(_readBuffer, 0, read));
                            var pending = _pendingData.ToString();
                            var eol = pending.LastIndexOf('\n');
                            if (eol >= 0)
                            {
                                _pendingData.Remove(0, eol + 1);
                                foreach (var line in pending.Substring(0, eol).Split('\n'))
                                {
                                    var cleanedString = line.Trim('\0');   // Clean up bytes used to identify if the stream is idle
                                    if (!string.IsNullOrEmpty(cleanedString))
                                    {
                                        // Remove the trailing new line and white space
                                        cleanedString = cleanedString.TrimEnd();

                                        // Queue our request so that we may do more work if required
                                        ThreadPool.QueueUserWorkItem(this._processRequestCallback, cleanedString);
                                    }
                                }
                            }

                            PauseMillisecondsBetweenLoop = 0;
                        }
                        catch (IOException e)
                        {
                            Logger.Error(string.Format(
                                "Unable to read from AldaNex multiplexer SSL/TLS stream due to error '{0}'", e.Message), e);
                            Logger.Warn(string.Format("_isConnectionValid = false - 2"));
                            _isConnectionValid = false;
                        }
                    }
                    else
                    {
                        Logger.Warn("Poll returned 0 bytes from server, connection reset flag set");
                        Logger.Warn(string.Format("_isConnectionValid = false - 3"));
                        _isConnectionValid = false;
                    }
                }
                else
                {
                    PauseMillisecondsBetweenLoop = 0;
                }

                // Check if we need to send ping
                if (!stopHandle.NonBlockIsSet() && _isConnectionValid)
                {
                    var elapsedPingSpan = DateTime.Now.Subtract(DateTime.FromBinary(_lastPingSerialized));
                    if (elapsedPingSpan.TotalSeconds >= this.PingTimeout.TotalSeconds)
                    {
                        try
                        {
                            Logger.DebugFormat(
                                "## Sending Ping => [{0}:{1}]",
                                _config.MuxUri.Host,
                                _config.MuxUri.Port);
                            if (_tcpClient.Client.Poll((int)this.SocketWritePollWaitTimeout.TotalMilliseconds*1000, SelectMode.SelectWrite))
                            {
                                lock (_socketLock)
                                {
                                    _sslStream.Write(_pingBytes, 0, _pingBytes.Length);
                                    _sslStream.Flush();
                                }
                                
                                // The connection was successful, update last ping date
                                Interlocked.Exchange(ref _lastPingSerialized, DateTime.Now.ToBinary());
                            }
                            else
                            {
                                Logger.Warn(string.Format("_isConnectionValid = false - 4"));
                                _isConnectionValid = false;
                            }
                            
                            return;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format(
                                    "Unable to send ping command to AldaNex multiplexer [{0}:{1}] due to error '{2}'",
                                    _config.MuxUri.Host,
                                    _config.MuxUri.Port,
                                    ex.Message),
                                    ex);
                            Logger.Warn(string.Format("_isConnectionValid = false - 5"));
                            _isConnectionValid = false;
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Handle retry 
                if (!_isConnectionValid)
                {
                    // Calculate how long the loop should pause for in connection backoff
                    PauseMillisecondsBetweenLoop =
                        (int)RetryExponential.Next(_retryCount, this.MinRetryBackoff, this.MaxRetryBackoff, this.DeltaRetryBackoff).TotalMilliseconds;
                }
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Cleanup event handlers
                    _hostEvents.RemoveListener(this);

                    // Close any open connection
                    CloseConnection();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
        #region IConnectorEventHandler<T> Implementation
        /// <summary>
        /// Handles the specified message and performs a disconnection and reconnection sequence for the Mux connection.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Handle(ConnectorOperationMessage message)
        {
            if (message == null || message.Operation != ConnectorOperation.Freeze)
            {
                return;
            }
            this.Logger.Debug("Processing reconnect message...");

            // Force a reconnect sequence over the Mux connection by marking the connection as invalid
            Logger.Warn(string.Format("_isConnectionValid = false - 6"));
            _isConnectionValid = false;
        }

        /// <summary>
        /// Handles the specified message and updates the connectors configuration instructing the Mux listener to use the new configuration.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Handle(ConfigurationUpdateMessage message)
        {
            if (message == null)
            {
                return;
            }
            
            _config = message.UpdatedConfig.Connector;
        }
        #endregion
    }
}
