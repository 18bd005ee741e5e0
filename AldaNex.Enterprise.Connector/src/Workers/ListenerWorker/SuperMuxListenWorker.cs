using Newtonsoft.Json.Linq;
using AldaNex.Enterprise.Connector.Extensions;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace AldaNex.Enterprise.Connector.Workers.ListenerWorker
{
    /// <summary>
    /// Listener worker for MuxType.SuperMux; it connects in OnBeforeStart, reconnects from
    /// OnLoopAction, and answers requests as they arrive.
    /// </summary>
    internal class SuperMuxListenWorker : AbstractListenWorker
    {
        /// <summary>
        /// Threshold of 2000 ms on a request's stopwatch: at or above it, extra timing lines are
        /// logged when the request is processed, enqueued and sent. WebSocketWrapper reads this
        /// constant as well.
        /// </summary>
        private const int MAX_ELLAPSE_TIME_IN_MS = 2000;

        /// <summary>
        /// Static, so every instance and both nested classes record errors, warnings and connect,
        /// send and receive timestamps on the same health object.
        /// </summary>
        private static readonly SuperMuxHealth _muxHealth = HealthReport.Instance.SuperMuxHealth;
        /// <summary>
        /// Static lock shared by all instances; it keeps response enqueuing and connection creation
        /// from overlapping.
        /// </summary>
        private static readonly object _socketLock = new object();

        /// <summary>
        /// Current wrapper; CloseAndDisposeConnection replaces it, so code must always read the
        /// field and never keep an older reference.
        /// </summary>
        private SocketIOwrapper SuMuxCommunication;
        /// <summary>
        /// Replaced whole by Handle(ConfigurationUpdateMessage); the SuperMux uri, directory token
        /// and ApiEncryptionKey are read from it at each use.
        /// </summary>
        protected ConnectorConfiguration _config;
        /// <summary>
        /// Supplies the pause between loop runs: CurrentTime after a failed reconnect and LoopTime
        /// while connected; every arriving message calls ResetTime.
        /// </summary>
        private BackoffTime _backOffTime;

        public override MuxType ConnectionType => MuxType.SuperMux;

        /// <summary>
        /// Raised by TryCreateConnection after every successful connect and registration, including
        /// the first one, on the connecting thread while _socketLock is held.
        /// </summary>
        public override event EventHandler OnReconnect;

        /// <summary>
        /// Set by SuMuxCommunication_OnConnected; TryCreateConnection resets it before connecting
        /// and then waits up to 5000 ms for it.
        /// </summary>
        private ManualResetEvent connectedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set when the wrapper reports a disconnect. OnLoopAction polls it, and it stays set until
        /// a reconnect succeeds or a Reconnect message is handled.
        /// </summary>
        private ManualResetEvent disconnectedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Reflects the ClientWebSocket state of the current wrapper, not the worker's own events.
        /// </summary>
        public override bool IsConnected => SuMuxCommunication.IsConnected;

        /// <summary>
        /// Only builds and wires a wrapper; no network work happens until OnBeforeStart.
        /// </summary>
        public SuperMuxListenWorker(ConnectorConfiguration config, IEventAggregator hostEvents) : base("SuperMuxListener", WorkerType.SuperMuxListener, hostEvents)
        {
            _config = config;
            // The back-off is seeded with the SuperMuxMaxRetryBackoff setting.
            _backOffTime = new BackoffTime(Properties.Settings.Default.SuperMuxMaxRetryBackoff);
            InitSumuxConnector();
        }

        #region Main Mux functions

        /// <summary>
        /// Creates a fresh wrapper and hooks its three events to this worker. It is called again
        /// each time the connection is dropped, because a WebSocketWrapper that has disconnected
        /// refuses to connect again.
        /// </summary>
        private void InitSumuxConnector()
        {
            SuMuxCommunication = new SocketIOwrapper();
            SuMuxCommunication.OnMessageArrived += SuMuxCommunication_OnMessageArrived;
            SuMuxCommunication.OnDisconnected += SuMuxCommunication_OnDisconnected;
            SuMuxCommunication.OnConnected += SuMuxCommunication_OnConnected;
        }

        /// <summary>
        /// Turns one incoming Socket.IO event into a command request. Anything thrown here before
        /// the thread-pool item is queued (for example, from parsing a non-JSON body) goes back to
        /// the wrapper's catch and is reported there, and no response is sent.
        /// </summary>
        private void ProcessRequest(SocketIOwrapper sender, SocketIOwrapper.SocketIOMessageEvent e)
        {
            if (sender == null || e == null)
            {
                var msg = "SocketIOWrapper or SocketIOMessageEvent is null";
                Logger.Error(msg);
                _muxHealth.ReportError(msg);
                return;
            }

            // Reads the last element of the event array, which must be an object holding "payload"
            // and "message-id"; otherwise the error is reported and nothing is answered.
            var state = e.Message.Last as JObject;
            if (state == null)
            {
                var msg = "State is null";
                Logger.Error(msg);
                _muxHealth.ReportError(msg);
                return;
            }

            var message = state["payload"] as JObject;
            // When the payload has a "body" property, its text is parsed as a separate JSON
            // object; without one, the payload itself serves as the body.
            var body = message["body"] == null ? message : JObject.Parse(message["body"].ToString());

            //format json object into **args. msg + body
            var sb = new StringBuilder();
            // Flattens each top-level property to "key:value|". Example: {"a":"1","b":"2"} gives
            // "a:1|b:2|". A nested value is written as its JSON text.
            foreach (var entry in body)
            {
                sb.AppendFormat("{0}:{1}|", entry.Key, entry.Value);
            }
            body.Remove("body");
            body = null;
            message.Remove("payload");
            message = null;
            // Drops the trailing separator, so the example becomes "a:1|b:2". An empty body leaves
            // the builder empty, and this call then throws.
            sb.Remove(sb.Length - 1, 1);
            // The flattened text and the configured ApiEncryptionKey are handed to
            // CommandMessage.Deserialize, which produces the request that the handlers receive.
            var request = CommandMessage.Deserialize(sb.ToString(), _config.ApiEncryptionKey);
            sb.Clear();
            sb = null;
            // A request without a command name is reported as an error and gets no response, so
            // the server gets no reply for that message id.
            var cmd = request.ReadCommand();

            if (string.IsNullOrEmpty(cmd))
            {
                var msg = "Command is null";
                Logger.Error(msg);
                _muxHealth.ReportError(msg);
                return;
            }

            // The message id is copied into every response from this request so the server can
            // match the reply to its request.
            var messageId = state["message-id"].ToSafeString();

            // Elapsed time is measured from the stopwatch that the receive loop starts once the
            // whole message has been read.
            Logger.InfoFormat("#{0}: [{1}] - [Start], Elapsed: {2} ms", messageId, cmd, e.ArrivedAt.ElapsedMilliseconds);

            // The handler runs on the thread pool, so the WebSocket receive loop, which called
            // this method, can go on reading while the command runs.
            ThreadPool.QueueUserWorkItem(cmdReq =>
            {
                // Example: if the request waited 2300 ms in the thread-pool queue, this extra
                // Process line is logged.
                if (e.ArrivedAt.ElapsedMilliseconds >= MAX_ELLAPSE_TIME_IN_MS)
                {
                    Logger.InfoFormat("#{0}: [{1}] - [Process], Elapsed: {2} ms", messageId, cmd, e.ArrivedAt.ElapsedMilliseconds);
                }
                // First throws InvalidOperationException when no handler's CanHandle accepts the
                // request. An InvalidOperationException thrown inside a handler also ends up in
                // the first catch below.
                try
                {
                    //This code section is important below to make sure any Handler we call to handler our request
                    //has to be wrapped about my "_commandHandlers.Call(Action<>) or _commandHandlers.CallWithRet<T>(Func<,T>)"
                    //to ensure no-one will be futher use it until such call completed.

                    var command = _commandHandlers.CallWithRet(x => x.First(h => h.CanHandle(cmd, request)).Handle(request));

                    // A handler that returns null gets the generic invalid-command error reply
                    // sent back instead.
                    if (command != null)
                    {
                        var serializedCommand = command.Serialize();

                        // The response carries both the command object and its serialized text,
                        // together with the original message id.
                        var muxResponse = new MuxResponse(command, serializedCommand)
                        {
                            message_id = messageId
                        };

                        Logger.DebugFormat("## Sending Response: [{0}] => [{1}:{2}]", serializedCommand, _config.SuperMuxUri.Host, _config.SuperMuxUri.Port);

                        try
                        {
                            // If building or queuing this response fails, the failure is only
                            // logged, and the server gets no reply.
                            JObject response = JObject.FromObject(muxResponse);

                            SendResponse(response, cmd, messageId, e.ArrivedAt);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }
                    else
                    {
                        // This text is sent as the response body, so the server sees an error
                        // instead of waiting for the request to expire.
                        var stringResponse = "ERROR:invalid command, or no domain loaded to respond";
                        var msg = string.Format("Processing Command: [{0}] - [{1}]", cmd, stringResponse);
                        Logger.InfoFormat("# {0}", msg);
                        _muxHealth.ReportError(msg);

                        var domainResponse = JObject.FromObject(new MuxResponse(null, stringResponse)
                        {
                            message_id = messageId
                        });

                        SendResponse(domainResponse, cmd, messageId, e.ArrivedAt);
                    }
                }
                catch (InvalidOperationException)
                {
                    //if can't find any command handler to process the request, then report back to E/C server instead of us leave the request expired.

                    string reason = "";
                    // Works out why no handler took the request. If handlers share the command
                    // name (ignoring case) but none can handle it, the reason names the DN and
                    // ObjPath. If none has that name, the reason is an invalid name. If one could
                    // handle it (so the exception came from the handler itself), or if the handler
                    // list is null, the reason stays empty.
                    if (_commandHandlers.Object != null)
                    {
                        var theCmdHandlers = _commandHandlers.Object.Where(h => string.Compare(h.CommandName, cmd, StringComparison.OrdinalIgnoreCase) == 0);
                        if (theCmdHandlers.Any())
                        {
                            bool isMatched = theCmdHandlers.Any(h => h.CanHandle(cmd, request));
                            if (!isMatched)
                            {
                                reason = string.Format("due to Either DN or ObjPath is not matched: DN={0}, ObjPath={1} or Domain is not accessible.",
                                    request.ReadLine("dn"), request.ReadLine("objpath"));
                            }
                        }
                        else
                        {
                            reason = "due to an invalid command name or ADC has not been intialized completely.";
                        }
                    }

                    // Example: command "foo" with no handler of that name gives "Unable to process
                    // unknown command [foo] due to an invalid command name ...".
                    var msg = string.Format("Unable to process unknown command [{0}] {1}", cmd, reason);
                    Logger.Error(msg);
                    _muxHealth.ReportError(msg);
                    var unknownCmd = JObject.FromObject(new MuxResponse(null, msg)
                    {
                        message_id = messageId
                    });
                    SendResponse(unknownCmd, cmd, messageId, e.ArrivedAt);
                }
                catch (Exception ex)
                {
                    // Any other failure is reported back with the exception's message, so every
                    // queued request that reaches this block gets a reply.
                    var msg = string.Format("Unable to process command [{0}] due to error '{1}'", cmd, ex.Message);
                    Logger.Error(msg, ex);
                    _muxHealth.ReportError(msg);
                    var response = JObject.FromObject(new MuxResponse(null, msg)
                    {
                        message_id = messageId
                    });
                    SendResponse(response, cmd, messageId, e.ArrivedAt);
                }
                // SendResponse only enqueues, so this timing is taken when the reply enters the
                // send queue, not when it goes out on the socket.
                Logger.DebugFormat("#{0}: [{1}] - [Enqueued], Elapsed: {2} ms", messageId, cmd, e.ArrivedAt.ElapsedMilliseconds);
                request = null;

            }, request);

        }


        /// <summary>
        /// Wraps the response in a Socket.IO "message" event and enqueues it. Exceptions are logged
        /// and reported, never rethrown to the caller.
        /// </summary>
        private void SendResponse(JObject data, string command, string messageId, Stopwatch arrivedAt)
        {
            try
            {
                // The lock is held only while the frame is encoded and enqueued, because the
                // actual send happens on WebSocketWrapper's send loop.
                lock (_socketLock)
                {
                    SuMuxCommunication.Send(data, command, messageId, arrivedAt);
                }
            }
            catch (Exception ex)
            {
                var msg = "Error Sending Supermux Response";
                Logger.Error(msg, ex);
                _muxHealth.ReportErrorFormat("{0} due to error '{1}'", msg, ex.Message);
            }
        }
        
        /// <summary>
        /// Disconnects the current wrapper, unhooks it and installs a fresh, unconnected one.
        /// Disconnect runs before the handlers are removed, so a Disconnected event raised during
        /// it still reaches this worker.
        /// </summary>
        private void CloseAndDisposeConnection()
        {
            Logger.DebugFormat("Close and Dispose connection with AldaNex SuperMux {0}...", _config.SuperMuxUri);
            SuMuxCommunication.Disconnect();
            SuMuxCommunication.OnMessageArrived -= SuMuxCommunication_OnMessageArrived;
            SuMuxCommunication.OnDisconnected -= SuMuxCommunication_OnDisconnected;
            SuMuxCommunication.OnConnected -= SuMuxCommunication_OnConnected;
            InitSumuxConnector();
        }

        /// <summary>
        /// Opens the current wrapper if it is not connected, checking again under _socketLock so
        /// that only one caller connects. It returns true only after the connected event arrives
        /// within 5000 ms, the directory token is registered and OnReconnect has been raised;
        /// exceptions are reported and give false.
        /// </summary>
        private bool TryCreateConnection()
        {
            try
            {
                if (!SuMuxCommunication.IsConnected)
                {
                    lock (_socketLock)
                    {
                        if (!SuMuxCommunication.IsConnected)
                        {
                            // Cleared first, so that a Set left over from an earlier attempt is
                            // not mistaken for this connection.
                            connectedEvent.Reset();
                            // InitConnection raises OnConnected on this thread before it returns,
                            // so the wait below normally finds the event already set. If it
                            // throws, the wait is skipped and the catch reports the error.
                            SuMuxCommunication.InitConnection(_config.SuperMuxUri.Host);

                            //wait until SuperMux Connected event.
                            if (connectedEvent.WaitOne(5000))
                            {
                                // Registration is sent immediately, before subscribers of
                                // OnReconnect run.
                                SuMuxCommunication.RegisterDirectory(_config.DirectoryToken);
                                Logger.InfoFormat("## Connection to AldaNex SuperMux {0} => Established", _config.SuperMuxUri.Host);

                                OnReconnect?.Invoke(this, EventArgs.Empty);

                                return true;
                            }
                            else
                            {
                                Logger.Warn("Connection Attempt Timeout!");
                            }
                        }
                        else
                        {
                            Logger.Warn("Connection Already Created!");
                        }
                    }
                }
                else
                {
                    Logger.Warn("Connection Already Created!");
                }
            }

            catch (Exception ex)
            {
                var msg = string.Format("Error creating sumux Connection due to '{0}'", ex.Message);
                Logger.Error(msg);
                _muxHealth.ReportError(msg);
            }

            return false;
        }

        //SuperMux connection established.
        private void SuMuxCommunication_OnConnected(object sender, EventArgs e)
        {
            //notify. keep in mind here we may catch one more connection.open event when there has been more than one attempt happened between ADC/Mux.
            //That will make sure our above method catchs the closest one to system now.
            connectedEvent.Set();
        }

        /// <summary>
        /// Only signals; the worker loop decides when to rebuild the connection.
        /// </summary>
        private void SuMuxCommunication_OnDisconnected(object sender, EventArgs e)
        {
            disconnectedEvent.Set();
        }

        /// <summary>
        /// Runs on the WebSocket receive thread. Every arriving message restarts the back-off, and
        /// then the request is processed.
        /// </summary>
        private void SuMuxCommunication_OnMessageArrived(object sender, EventArgs e)
        {
            _backOffTime.ResetTime();
            ProcessRequest(sender as SocketIOwrapper, e as SocketIOwrapper.SocketIOMessageEvent);
        }

        #endregion

        /// <summary>
        /// A Reconnect operation forces the connection to be dropped and rebuilt. disconnectedEvent
        /// is cleared even when TryCreateConnection fails; in that case OnLoopAction still sees
        /// IsConnected false and retries.
        /// </summary>
        public override void Handle(AldaNex.Enterprise.Connector.Messages.ConnectorOperationMessage message)
        {
            if (message != null && message.Operation == ConnectorOperation.Reconnect)
            {
                Logger.Debug("Processing reconnect message...");
                Logger.WarnFormat("_isConnectionValid = false - 6");
                CloseAndDisposeConnection();
                TryCreateConnection();
                disconnectedEvent.Reset();
            }
        }

        /// <summary>
        /// Only later reads see the new settings; an open connection keeps its current host until
        /// it is rebuilt.
        /// </summary>
        public override void Handle(ConfigurationUpdateMessage message)
        {
            if (message != null)
                _config = message.UpdatedConfig.Connector;
        }

        #region BaseWorker (StartStop Implementation)

        /// <summary>
        /// The first connection attempt; a failure does not stop the worker from starting, because
        /// OnLoopAction retries.
        /// </summary>
        protected override bool OnBeforeStart()
        {
            TryCreateConnection();
            return true;
        }

        /// <summary>
        /// Runs once per loop pass. WaitOne(0) polls the disconnect signal without blocking and
        /// without clearing it. A broken connection is rebuilt; the pause is then taken from the
        /// back-off after a failure, or set to LoopTime while the connection is healthy.
        /// </summary>
        protected override void OnLoopAction(System.Threading.EventWaitHandle stopHandle)
        {
            if (!SuMuxCommunication.IsConnected || disconnectedEvent.WaitOne(0))
            {
                Logger.InfoFormat("SSL/TLS connection with AldaNex SuperMux {0} is not valid or disconnected, reconnecting...", _config.SuperMuxUri.Host);

                CloseAndDisposeConnection();

                bool success = TryCreateConnection();
                if (!success)
                    CloseAndDisposeConnection();
                else
                    disconnectedEvent.Reset();

                // HasAnyErrors is static and stays true after the server sent a registration
                // message, so even a successful reconnect then waits for the back-off time.
                if (!success || SocketIOwrapper.HasAnyErrors)
                {
                    PauseMillisecondsBetweenLoop = _backOffTime.CurrentTime;
                    // Integer division: a CurrentTime of 8500 ms is logged as 8 sec.
                    Logger.WarnFormat("SuperMux Connection Failed! watiing {0} sec to try again...", PauseMillisecondsBetweenLoop / 1000);
                }
            }
            else
            {
                PauseMillisecondsBetweenLoop = _backOffTime.LoopTime;
            }
        }

        /// <summary>
        /// Drops the connection, which also leaves a new unconnected wrapper in the field, and then
        /// clears the command handlers. A failure while clearing is swallowed, and base.Dispose
        /// always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CloseAndDisposeConnection();

                    Helpers.noexception(() =>
                    {
                        if (_commandHandlers.Object != null)
                        {
                            _commandHandlers.Call(x => x.Clear());
                            _commandHandlers.Object = null; //dispose is important in here.
                        }
                    });
                }
                finally { base.Dispose(disposing); }
            }
        }

        #endregion

        /// <summary>
        /// Wrapper for TWO Objects that need similar in init and dispose when init different connection types (i.e. socketIO, websocket...)
        /// </summary>
        public class SocketIOwrapper
        {
            #region Private Variables
            /// <summary>
            /// Logger named after this nested type.
            /// </summary>
            private readonly log4net.ILog Logger;

            /// <summary>
            /// Passed to WebSocketWrapper as its external token. Cancelling it also cancels that
            /// wrapper's sends and stops the ping loop's delay.
            /// </summary>
            private CancellationTokenSource _cancel;
            /// <summary>
            /// Used both as the longest wait for a pong and as the target period between pings.
            /// </summary>
            private static readonly TimeSpan pingInterval = TimeSpan.FromMilliseconds(25000);
            /// <summary>
            /// One UTF-8 encoder, shared by all wrappers for encoding and decoding frames.
            /// </summary>
            private static System.Text.UTF8Encoding encoder = new UTF8Encoding();

            #region Events

            public event EventHandler OnMessageArrived;
            public event EventHandler OnDisconnected;
            public event EventHandler OnConnected;
            #endregion

            #endregion

            #region Custom propeties
            /// <summary>
            /// Created once in the constructor and never replaced, so each SocketIOwrapper can be
            /// connected only once.
            /// </summary>
            private WebSocketWrapper webSocket;
            /// <summary>
            /// Static across all wrappers: set to true when a READY frame mentions registration,
            /// and set back to false before each event frame is parsed.
            /// </summary>
            public static bool HasAnyErrors { get; set; } = false;
            #endregion

            #region Sub Custom Classes && data types



            #region Custom Event Arguments

            public class SocketIOEventArgs : EventArgs
            {
                public SocketIOEventArgs() { }
            }

            /// <summary>
            /// Carries the parsed event array together with the stopwatch started when the frame
            /// was read.
            /// </summary>
            public class SocketIOMessageEvent : EventArgs
            {
                public Stopwatch ArrivedAt { get; }
                public JArray Message { get; private set; }

                public SocketIOMessageEvent(JArray message, Stopwatch arrivedAt)
                {
                    Message = message;
                    ArrivedAt = arrivedAt;
                }
            }

            #endregion

            /// <summary>
            /// Handshake state. It moves from INITIALIZED to WAITING_INITAL_PING, then
            /// WAITING_UPGRADE, then READY in doUpgrade, and to DISCONNECTED when the socket goes
            /// away; frames received in INITIALIZED or DISCONNECTED are ignored.
            /// </summary>
            private enum SocketIOState
            {
                INITIALIZED = 0,
                WAITING_INITAL_PING = 1,
                WAITING_UPGRADE = 2,
                READY = 3,
                DISCONNECTED = 4
            }
            #endregion

            #region Class Public Functions

            /// <summary>
            /// Sets up the WebSocketWrapper with the system proxy and wires its events; nothing is
            /// sent yet.
            /// </summary>
            public SocketIOwrapper()
            {
                Logger = log4net.LogManager.GetLogger(GetType());
                
                InternalState = SocketIOState.INITIALIZED;

                _cancel = new CancellationTokenSource();

                webSocket = new WebSocketWrapper(_cancel.Token, getProxy());

                webSocket.Disconnected += WebSocket_Disconnected;
                webSocket.ReceivedMessage += WebSocket_ReceivedMessage;
            }

            /// <summary>
            /// System proxy with the current user's default credentials; used for both the polling
            /// handshake and the WebSocket.
            /// </summary>
            public static IWebProxy getProxy()
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                return proxy;
            }

            /// <summary>
            /// Does the Engine.IO polling handshake with a synchronous GET. The reply may have
            /// framing around the JSON, so the text from the first "{" to the last "}" is parsed.
            /// It returns "&amp;sid=" plus the session id, ready to append to the WebSocket query;
            /// any failure throws.
            /// </summary>
            public string getSID(string url)
            {
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url + "/socket.io/?EIO=3&transport=polling");
                request.Proxy = getProxy();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        string responseText = reader.ReadToEnd();

                        var jsonStart = responseText.IndexOf("{");
                        var jsonEnd = responseText.LastIndexOf("}") + 1;
                        var jsonStr = responseText.Substring(jsonStart, jsonEnd - jsonStart);

                        var json = JObject.Parse(jsonStr);
                        return "&sid=" + json.Property("sid").Value.ToString();
                    }
                }
            }

            /// <summary>
            /// Gets a session id over HTTP, then opens the WebSocket with that same sid, finishes
            /// the probe and upgrade exchange, starts pinging and raises OnConnected. Every failure
            /// comes out as an ApplicationException.
            /// </summary>
            public void InitConnection(string uri)
            {
                try
                {
                    int port = Connector.Properties.Settings.Default.SuperMuxPort;
                    // Hosts starting with "local" use plain http for the handshake. Only
                    // "local.aldanex" hosts add the configured port; all other hosts use https on
                    // the default port.
                    var sid = getSID((uri.StartsWith("local") ? "http://" : "https://") + uri + (uri.StartsWith("local.aldanex") ? ":" + port.ToString() : ""));
                    // For the exact name "localhost", the handshake uses plain http without a port
                    // and the socket uses ws without a port. For hosts starting with
                    // "local.aldanex.local", both use http or ws on SuperMuxPort. All other hosts
                    // use wss on the default port, including "local.aldanex..." hosts whose
                    // handshake went to the port.
                    string url;
                    if (uri == "localhost")
                    {
                        //Implicitly specify port 80 because localhost throws a TCP error of "not found"
                        url = "ws://localhost/socket.io/?EIO=3&transport=websocket" + sid;
                    }
                    else if (uri.StartsWith("local.aldanex.local"))
                    {
                        url = "ws://" + uri + ":" + port + "/socket.io/?EIO=3&transport=websocket" + sid;
                    }
                    else
                        url = "wss://" + uri + "/socket.io/?EIO=3&transport=websocket" + sid;

                    // Connect returns false on a failed connect. That failure, and a timeout in
                    // doUpgrade, are both wrapped again by the catch below.
                    if (webSocket.Connect(new Uri(url)))
                    {
                        doUpgrade();
                        PingLoop = StartPingLoop();
                        OnConnected?.Invoke(this, new SocketIOEventArgs());
                        
                    }
                    else
                    {
                        throw new ApplicationException("Error opening connection to supermux!");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Exception Connecting: " + ex.Message);
                    throw new ApplicationException("Error opening connection to supermux!", ex);
                }
            }

            /// <summary>
            /// Runs on the receive loop's thread, so nothing is read from the socket until it
            /// returns. A Close frame disconnects. Otherwise the frame is decoded as text and then
            /// handled according to InternalState.
            /// </summary>
            private void WebSocket_ReceivedMessage(object sender, WebSocketWrapper.MessageEntry e)
            {
                if (e.MessageType == WebSocketMessageType.Close)
                {
                    Logger.Warn("SuperMux received WebSocket close message");
                    webSocket.Disconnect();
                    return;
                }

                LogStatus(true, e.Data.Array, e.Data.Count);
                // The byte array belongs to the receive loop, which reuses it for the next
                // message, so the text is decoded before the buffer is cleared.
                string msg = encoder.GetString(e.Data.Array, 0, e.Data.Count).Trim();
                //Clear the buffer as you don't have to wait for the GC to be run
                for (int i = 0; i < e.Data.Count; i++)
                {
                    e.Data.Array[i] = 0x00;
                }
                Array.Clear(e.Data.Array, 0, e.Data.Array.Length);

                switch (InternalState)
                {
                    case SocketIOState.WAITING_INITAL_PING:
                        // "3probe" answers the "2probe" sent by doUpgrade.
                        if (msg.StartsWith("3probe"))
                        {
                            initalPingReceived.Set();
                        }
                        break;
                    case SocketIOState.WAITING_UPGRADE:
                        // In this state, any frame starting with "4" counts as confirmation of the
                        // "5" upgrade.
                        if (msg.StartsWith("4"))
                        {
                            connectionUpgraded.Set();
                        }
                        break;
                    case SocketIOState.READY:
                        // In READY, frames longer than five characters are treated as events.
                        // Substring(2) drops the two-character "42" prefix so the rest parses as a
                        // JSON array. A short frame starting with "3" is a pong.
                        if (msg.Length > 5)
                        {
                            //HACK: The MUX is thinking that it's still connected to the Enterprise and needs to restart until it thinks it's not connected to ADC

                            if (msg.ToLower().Contains("registration"))
                            {
                                // Cancelling the token also cancels pending sends, and the throw
                                // goes to the receive loop, which reports it and disconnects
                                // again.
                                _cancel.Cancel();
                                HasAnyErrors = true;
                                webSocket.Disconnect();
                                throw new ApplicationException("Mux thinks it is still connected to ADC");
                            }
                            try
                            {
                                HasAnyErrors = false;
                                JArray arr = JArray.Parse(msg.Substring(2));
                                OnMessageArrived?.Invoke(this, new SocketIOMessageEvent(arr, e.ArrivedAt));
                            }
                            catch (Exception ex)
                            {
                                string msgs = string.Format("Error parsing or processing SuperMux request message: {0}", ex.Message);
                                _muxHealth.ReportError(msgs);
                                Logger.Warn(string.Format("{0}{1}{2}", msgs, System.Environment.NewLine, ex.StackTrace));
                            }
                        }
                        else if (msg.StartsWith("3"))
                        {
                            // Wakes the ping loop that is waiting on responseFound.
                            responseFound.Set();
                        }
                        break;
                }

                msg = new string(' ', msg.Length);
                msg = null;
                e = null;
            }

            /// <summary>
            /// Setting DISCONNECTED makes the ping loop leave its loop; the event is then passed on
            /// to the worker.
            /// </summary>
            private void WebSocket_Disconnected(object sender, EventArgs e)
            {
                InternalState = SocketIOState.DISCONNECTED;
                OnDisconnected?.Invoke(this, new SocketIOEventArgs());
            }

            /// <summary>
            /// Encodes the text as one complete UTF-8 text frame and only queues it. Command,
            /// messageId and arrivedAt are used only for logging in the send loop; protocol frames
            /// leave arrivedAt null, so no timing lines are logged for them.
            /// </summary>
            private void SendString(String message, string command = "", string messageId = "", Stopwatch arrivedAt = null)
            {
                byte[] bytes = encoder.GetBytes(message);
                message = null;
                var entry = new WebSocketWrapper.MessageEntry(command, messageId, arrivedAt)
                {
                    Data = new ArraySegment<byte>(bytes),
                    MessageType = WebSocketMessageType.Text,
                    EndOfMessage = true
                };

                webSocket.Send(entry);
                LogStatus(false,  bytes, bytes.Length);
            }

            /// <summary>
            /// Runs the probe and upgrade exchange in order, waiting up to 25000 ms for each reply
            /// before throwing. The receive thread sets the two events that it waits on.
            /// </summary>
            private void doUpgrade()
            {
                InternalState = SocketIOState.WAITING_INITAL_PING;
                SendString("2probe");
                if (!initalPingReceived.WaitOne(25000))
                {
                    throw new ApplicationException("timed out waiting for initial ping");
                }

                InternalState = SocketIOState.WAITING_UPGRADE;
                SendString("5");
                if (!connectionUpgraded.WaitOne(25000))
                {
                    throw new ApplicationException("timed out waiting for upgrade");
                }
                InternalState = SocketIOState.READY;
            }

            public void RegisterDirectory(string directoryToken)
            {
                // Sends a "register" event whose single argument is the token, e.g.
                // 42["register","T"] for token T.
                SendString(registerTokenMessage(directoryToken));
            }

            private string registerTokenMessage(string token)
            {
                return "42[\"register\",\"" + token + "\"]";
            }

            public void Send(JObject msg, string command, string messageId, Stopwatch arrivedAt)
            {
                // The response object becomes the second element of a "message" event array:
                // 42["message",{...}].
                SendString("42[\"message\"," + msg.ToString() + "]", command, messageId, arrivedAt);
            }
            #endregion

            #region Class Private Functions
            // Web Socket ping / response
            private Task StartPingLoop()
            {
                // Long-running loop: send "2", wait up to 25 s for a "3", then wait out the rest
                // of the 25 s period. Example: a pong after 300 ms gives a 24.7 s delay, so pings
                // go out about every 25 s. A missing pong, a pong that took the full period,
                // cancellation of the delay, or the loop ending for any other reason all end in
                // Disconnect.
                return Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (webSocket.IsConnected && InternalState != SocketIOState.DISCONNECTED)
                        {
                            // Cleared before each ping so that a pong from an earlier round cannot
                            // satisfy this wait.
                            responseFound.Reset();
                            SendString("2"); //ping
                            Stopwatch w = new Stopwatch();
                            w.Start();

                            if (!responseFound.WaitOne(pingInterval))
                            {
                                Logger.Warn("Connection Timeout Reached");
                                Disconnect();
                                return;
                            }
                            w.Stop();
                            if ((pingInterval - w.Elapsed).TotalMilliseconds > 0)
                            {
                                Task.Delay(pingInterval - w.Elapsed, _cancel.Token).Wait(); //send a ping 25 seconds after we get the last response. 
                            }
                            else
                            {
                                var warning = string.Format("Recieving ping response taking more than {0}ms", pingInterval);
                                Logger.Warn(warning);
                                _muxHealth.ReportWarning(warning);
                                Disconnect();
                                return;
                            }
                        }
                        Disconnect();
                    }
                    catch (Exception ex)
                    {
                        var msg = string.Format("Ping Exception: {0} : {1}", ex.GetType().FullName, ex.Message);
                        Logger.ErrorFormat("{0} \r\n {1}", msg, ex.StackTrace);
                        _muxHealth.ReportError(msg);
                        Disconnect();
                    }
                }, TaskCreationOptions.LongRunning);
            }

            /// <summary>
            /// Writes the decoded frame text at debug level for both directions.
            /// </summary>
            private void LogStatus(bool receiving, byte[] buffer, int length)
            {
                Logger.Debug(encoder.GetString(buffer, 0, length));
            }
            #endregion

            #region Getters and Setters
            /// <summary>
            /// Written by doUpgrade and the disconnect handler on other threads, and read by the
            /// receive thread to decide how to handle each frame.
            /// </summary>
            private SocketIOState InternalState;

            /// <summary>
            /// True only while the underlying ClientWebSocket reports Open.
            /// </summary>
            public bool IsConnected => webSocket.IsConnected;

            public void Disconnect()
            {
                webSocket.Disconnect();
            }

            #endregion

            #region Private Variables
            private Task PingLoop;

            #region ManualResetEvents
            /// <summary>
            /// Set by the receive thread when "3probe" arrives.
            /// </summary>
            private readonly EventWaitHandle initalPingReceived = new ManualResetEvent(false);

            /// <summary>
            /// Set by the receive thread when the upgrade reply arrives.
            /// </summary>
            private readonly EventWaitHandle connectionUpgraded = new ManualResetEvent(false);

            /// <summary>
            /// Set on each pong; the ping loop resets it before every ping.
            /// </summary>
            private readonly ManualResetEvent responseFound = new ManualResetEvent(false);

            #endregion //ManualResetEvents

            #endregion //Private Variables
        }

        /// <summary>
        /// Owns a single ClientWebSocket for one connection: after Disconnect, State is
        /// Disconnected and Connect throws. Outgoing entries are queued and sent by the send loop,
        /// and incoming messages are raised on the receive loop's thread.
        /// </summary>
        public class WebSocketWrapper
        {
            #region Custom data types

            public enum WebSocketWrapperState
            {
                Initialized = 0,
                Open = 1,
                Disconnected = 2
            }

            /// <summary>
            /// Used in both directions. Outgoing entries carry command, id and stopwatch for
            /// logging; received entries use the parameterless constructor.
            /// </summary>
            public class MessageEntry
            {
                public string Command { get; private set; }
                public string MessageId { get; private set; }
                public Stopwatch ArrivedAt { get; private set; }

                public ArraySegment<byte> Data { get; set; }
                public WebSocketMessageType MessageType { get; set; }
                public bool EndOfMessage { get; set; }

                public MessageEntry(string command, string messageId, Stopwatch arrivedAt)
                {
                    Command = command;
                    MessageId = messageId;
                    ArrivedAt = arrivedAt;
                }

                /// <summary>
                /// Starts the stopwatch at construction; the receive loop builds the entry after
                /// the whole message is read, so timing starts there.
                /// </summary>
                public MessageEntry() : this(string.Empty, string.Empty, Stopwatch.StartNew())
                {

                }
            }
            #endregion

            /// <summary>
            /// Makes Connect fail fast instead of waiting when another connect is in progress.
            /// </summary>
            private object _connectLock = new object();
            /// <summary>
            /// Keeps SendAsync and CloseAsync from overlapping, since ClientWebSocket allows only
            /// one outstanding send at a time.
            /// </summary>
            private object _sendLock = new object();
            /// <summary>
            /// Lock used with the guarded state change at the end of Disconnect.
            /// </summary>
            private object _disconnectedLock = new object();
            /// <summary>
            /// Signalled by Send to wake the send loop early.
            /// </summary>
            private readonly EventWaitHandle _newQueueItem = new ManualResetEvent(false);
            /// <summary>
            /// Entries are sent in the order they were queued; items queued after the socket closes
            /// are never sent.
            /// </summary>
            private ConcurrentQueue<MessageEntry> sendMessageQueue = new ConcurrentQueue<MessageEntry>();
            private ClientWebSocket _websocket;
            private Task _sendLoopTask;
            private Task _receiveLoopTask;
            /// <summary>
            /// External token from SocketIOwrapper; used for the connect and receive calls.
            /// </summary>
            private CancellationToken _cancel = CancellationToken.None;
            /// <summary>
            /// Cancels sends. It is cancelled when the external token is cancelled or when a send
            /// takes longer than 10 s.
            /// </summary>
            private CancellationTokenSource _SendCancel = new System.Threading.CancellationTokenSource();
            /// <summary>
            /// Passed to both loop tasks at start.
            /// </summary>
            private CancellationTokenSource _cancelSendReceive = new CancellationTokenSource();
            /// <summary>
            /// Kept so that Disconnect can remove exactly this delegate from the static event.
            /// </summary>
            private EventHandler<UnobservedTaskExceptionEventArgs> _unobservedHandler;
            public readonly log4net.ILog Logger;

            #region Events

            public event EventHandler<MessageEntry> ReceivedMessage;

            public event EventHandler Disconnected;
            #endregion

            /// <summary>
            /// Creates the ClientWebSocket, sets the proxy when one is given, links the external
            /// token to send cancellation, and subscribes the unobserved-exception logger.
            /// </summary>
            public WebSocketWrapper(CancellationToken cancelToken, IWebProxy proxy = null)
            {
                State = WebSocketWrapperState.Initialized;
                Logger = log4net.LogManager.GetLogger(GetType());
                _websocket = new ClientWebSocket();
                if (proxy != null)
                {
                    _websocket.Options.Proxy = proxy;
                }
                _cancel = cancelToken;

                // Cancelling the external token cancels pending and future SendAsync calls.
                _cancel.Register(() =>
                {
                    _SendCancel.Cancel();
                });

                // This handler is static and is added once per wrapper. It is removed again
                // in Disconnect, so only the current wrapper logs unobserved exceptions.
                _unobservedHandler = (object sender, UnobservedTaskExceptionEventArgs args) =>
                {
                    var msg = "Unobserved Task Exception";
                    Logger.ErrorFormat("{0} due to - {1}", msg, args.Exception);
                    _muxHealth.ReportErrorFormat("{0} due to error '{1}'", msg, args.Exception.Message);
                };
                TaskScheduler.UnobservedTaskException += _unobservedHandler;
            }

            #region Connect

            /// <summary>
            /// Connects to a web socket uri
            /// </summary>
            /// <param name="url"></param>
            /// <exception cref="ApplicationException">When websocket is disconnected</exception>
            /// <returns></returns>
            public bool Connect(Uri url)
            {
                // A wrapper that has been disconnected cannot be reused.
                if (State == WebSocketWrapperState.Disconnected)
                {
                    throw new ApplicationException("Websocket disconnected and disposed");
                }
                // TryEnter does not block: a second caller gets an exception right away instead of
                // waiting.
                if (Monitor.TryEnter(_connectLock))
                {
                    try
                    {
                        // A failed connect surfaces as an exception from Wait, is logged at debug
                        // level, and the method returns false.
                        _websocket.ConnectAsync(url, _cancel).Wait();
                        State = WebSocketWrapperState.Open;
                        _muxHealth.LastConnectedAt = DateTime.Now;
                        // The loops start only after State is Open, because both loops run only
                        // while State is Open.
                        _sendLoopTask = StartSendLoop();
                        _receiveLoopTask = StartReceiveLoop();
                        
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex);
                    }
                    finally
                    {
                        Monitor.Exit(_connectLock);
                    }
                }
                else
                {
                    throw new ApplicationException("Error: Attempted to connect to SuperMux while already connecting");
                }

                return false;
            }

            #endregion Connect

            #region Send

            /// <summary>
            /// Never blocks: the entry is queued and the send loop is woken.
            /// </summary>
            public void Send(MessageEntry entry)
            {
                if (entry.ArrivedAt != null && entry.ArrivedAt.ElapsedMilliseconds >= MAX_ELLAPSE_TIME_IN_MS)
                {
                    Logger.InfoFormat("#{0}: [Enqueuing], QSize: {1},  Elapsed: {2} ms", entry.MessageId, sendMessageQueue.Count, entry.ArrivedAt.ElapsedMilliseconds);
                }
                sendMessageQueue.Enqueue(entry);
                _newQueueItem.Set();
            }

            #endregion Send

            #region Receive loop

            /// <summary>
            /// Reads whole messages one at a time and raises ReceivedMessage for each, on this
            /// loop's thread. Any way out of the loop ends in Disconnect.
            /// </summary>
            private Task StartReceiveLoop()
            {
                return Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // 1024-byte buffer that grows as needed: fragments are joined until the
                        // end of the message, and the whole message is passed on as one entry.
                        byte[] bytes = new byte[1024];

                        while (_websocket.State == WebSocketState.Open && State == WebSocketWrapperState.Open)
                        {
                            // Clears the reused buffer so that bytes from an earlier, longer
                            // message do not linger.
                            Array.Clear(bytes, 0, bytes.Length);

                            int count = 0;
                            WebSocketReceiveResult read;
                            do
                            {
                                // Doubles the buffer when a fragment has filled it. Example: a
                                // 1500-byte message first fills 1024 bytes, the buffer grows to
                                // 2048, the next read adds 476, and count ends at 1500. The larger
                                // size is kept for later messages.
                                if (count == bytes.Length)
                                    Array.Resize(ref bytes, bytes.Length * 2);
                                read = _websocket.ReceiveAsync(new ArraySegment<byte>(bytes, count, bytes.Length - count), _cancel).Result;
                                count += read.Count;
                            } while (!read.EndOfMessage && read.MessageType != WebSocketMessageType.Close);

                            // Disconnect sets State to Disconnected, so the loop ends after this
                            // pass; the Close entry is still passed on, and the handler calls
                            // Disconnect again.
                            if (read.MessageType == WebSocketMessageType.Close)
                            {
                                Logger.Info("#SuperMux received close message from backend.");
                                Disconnect();
                            }

                            _muxHealth.LastMessageReceivedAt = DateTime.Now;

                            var entry = new MessageEntry()
                            {
                                Data = new ArraySegment<byte>(bytes, 0, count),
                                MessageType = read.MessageType,
                                EndOfMessage = read.EndOfMessage
                            };

                            // Runs the handler on this thread, so the next ReceiveAsync waits for
                            // it; the entry's Data points into the reused buffer.
                            ReceivedMessage?.Invoke(this, entry);
                        }
                    }
                    catch (AggregateException ex)
                    {
                        var msg = "Aggregate Exception in Websocket Receive Thread";
                        Logger.ErrorFormat("{0}\r\n{1}Exception End", msg, ex.GetInnerExceptionDetails());
                        _muxHealth.ReportError(msg);
                    }
                    catch (Exception ex)
                    {
                        var msg = string.Format("Websocket Receive Exception: {0} : {1}", ex.GetType().FullName, ex.Message);
                        Logger.ErrorFormat("{0}\r\n{1}", msg, ex.StackTrace);
                        _muxHealth.ReportError(msg);
                    }
                    finally
                    {
                        Disconnect();
                    }
                }, _cancelSendReceive.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            #endregion Receive loop

            #region Send loop

            /// <summary>
            /// Drains the queue while the socket is open, sending one entry at a time under
            /// _sendLock. It sleeps on _newQueueItem when the queue is empty and always ends in
            /// Disconnect.
            /// </summary>
            private Task StartSendLoop()
            {
                return Task.Factory.StartNew(() =>
                 {
                     try
                     {
                         while (_websocket.State == WebSocketState.Open && State == WebSocketWrapperState.Open)
                         {
                             // The socket state is checked again for every entry so that draining
                             // stops as soon as the connection closes.
                             while (!sendMessageQueue.IsEmpty && _websocket.State == WebSocketState.Open && State == WebSocketWrapperState.Open)
                             {
                                 MessageEntry entry = null;
                                 if (sendMessageQueue.TryDequeue(out entry))
                                 {
                                     if (entry.ArrivedAt != null && entry.ArrivedAt.ElapsedMilliseconds >= MAX_ELLAPSE_TIME_IN_MS)
                                     {
                                         Logger.InfoFormat("#{0}: [{1}] - [Send], QSize: {2}, Elapsed: {3} ms", entry.MessageId, entry.Command, sendMessageQueue.Count, entry.ArrivedAt.ElapsedMilliseconds);
                                     }

                                     lock (_sendLock)
                                     {
                                         // Each send may take up to 10000 ms. After a timeout,
                                         // pending sends are cancelled, the socket is closed, and
                                         // the rest of the queue is left unsent.
                                         if (!_websocket.SendAsync(entry.Data, entry.MessageType, entry.EndOfMessage, _SendCancel.Token).Wait(10000))
                                         {
                                             // Without a stopwatch, 10000 is logged as the elapsed
                                             // time.
                                             Logger.WarnFormat(@"#{0}: [{1}] - [Send WaitTimout] - Cancel, Elapsed: {2} ms", entry.MessageId, entry.Command, entry.ArrivedAt?.ElapsedMilliseconds ?? 10000);
                                             _SendCancel.Cancel();
                                             Disconnect();
                                             return;
                                         }
                                         _muxHealth.LastMessageSentAt = DateTime.Now;
                                         if (entry.ArrivedAt != null)
                                         {
                                             Logger.InfoFormat("#{0}: [{1}] - [Complete], Elapsed: {2} ms", entry.MessageId, entry.Command, entry.ArrivedAt.ElapsedMilliseconds);
                                         }
                                     }
                                 }
                             }

                             _newQueueItem.Reset();
                             // The 2500 ms timeout also means a closed socket is noticed within
                             // about 2.5 s even when nothing is queued.
                             _newQueueItem.WaitOne(2500); //make sure we enqueue one more item while send loops checks and exits.
                         }

                     }
                     catch (AggregateException ex)
                     {
                         var msg = "Aggregate Exception in Websocket Send Thread";
                         Logger.ErrorFormat("{0}\r\n{1}Exception End", msg, ex.GetInnerExceptionDetails());
                         _muxHealth.ReportError(msg);
                     }
                     catch (Exception ex)
                     {
                         var msg = string.Format("Websocket Send Exception: {0} : {1}", ex.GetType().FullName, ex.Message);
                         Logger.ErrorFormat("{0} \r\n {1}", msg, ex.StackTrace);
                         _muxHealth.ReportError(msg);
                     }
                     finally
                     {
                         Disconnect();
                     }
                 }, _cancelSendReceive.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            #endregion Send loop

            #region Disconnect and other functions

            /// <summary>
            /// Can be reached many times from several threads: the loops, the ping loop and the
            /// wrappers. The socket is closed only when it is not already closed, aborted or
            /// closing, and it is then disposed. The state change and the Disconnected event are
            /// guarded by the check that State is not already Disconnected.
            /// </summary>
            public void Disconnect()
            {
                //send close message if websocket is open
                if (_websocket != null && _websocket.State != WebSocketState.Closed && _websocket.State != WebSocketState.Aborted && _websocket.State != WebSocketState.CloseSent)
                {
                    try
                    {
                        lock (_sendLock)
                        {
                            try
                            {
                                // The close runs under _sendLock so that it never overlaps a
                                // SendAsync. It gets 10 s, after which the socket is aborted.
                                if (!_websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnecting", CancellationToken.None).Wait(10000))
                                {
                                    _websocket.Abort();
                                }
                            }
                            catch (Exception ex)
                            {
                                _websocket.Abort();
                                Logger.Debug("Websocket Disconnecting error: " + ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Websocket Disconnecting error: " + ex);
                    }
                    finally
                    {
                        Helpers.noexception(() => _websocket.Dispose());
                    }
                }

                // Removing a delegate that is no longer subscribed does nothing, so repeated calls
                // are harmless.
                TaskScheduler.UnobservedTaskException -= _unobservedHandler;

                // Helpers.locked is called with _disconnectedLock and a check that State is not
                // already Disconnected before the state is changed and the event is raised.
                Helpers.locked(_disconnectedLock, () => State != WebSocketWrapperState.Disconnected, () =>
                {
                    State = WebSocketWrapperState.Disconnected;

                    _muxHealth.LastDisconnectedAt = DateTime.Now;

                    if (Disconnected != null)
                    {
                        Disconnected(this, EventArgs.Empty);
                    }
                });
            }

            /// <summary>
            /// Based on the ClientWebSocket's own state, not on the wrapper's State property.
            /// </summary>
            public bool IsConnected => _websocket != null && _websocket.State == WebSocketState.Open;

            /// <summary>
            /// Initialized until Connect succeeds, then Open, then Disconnected for good.
            /// </summary>
            public WebSocketWrapperState State { get; private set; }

            #endregion

        }
    }
}
