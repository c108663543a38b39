/*
 * Owns one connection to the desktop runtime: it finds or launches the runtime, opens a websocket,
 * authorizes, and reports connection events to an optional listener through a private
 * ActionDispatcher. ConnectToVersion either connects straight away to a manual port or leaves the
 * state at Initializing until a port discoverer raises RuntimeDiscovered; both paths reach
 * StartConnection, which hands openWebSocket, closeWebSocket and cleanUpWebSocket to an
 * IRuntimeConnectionMaintainer. Once the socket opens, authorization runs as a chain of runtime
 * actions: request-external-authorization, its response, request-authorization, and the
 * authorization-response whose success moves the state to Connected. The state manager is shared
 * with the maintainer, which waits on the states this class sets.
 */
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Interop;
using GalnoDex.Net.Adapter.InterApplicationBus;
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;
using GalnoDex.Net.Adapter.PortDiscovery;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;

namespace GalnoDex.Net.Adapter
{
    internal class RuntimeConnectionImpl : IRuntimeConnection, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RuntimeConnectionImpl));
        private readonly IAdapterFactory adapterFactory;
        private String? configUrl;

        /// <summary>
        /// Shared with the maintainer, which blocks on its states; the transitions made here
        /// (Initializing, Initialized, Closing, Closed, Connected) drive the maintainer's connect
        /// and teardown.
        /// </summary>
        private IRuntimeConnectionStateManager connectionStateManager;
        private IRuntimeAPIMessaging apiMessaging;
        private IInterApplicationBus iab;
        private IChannels channels;
        private IInterop interop;
        private IConnectionStateListener? listener;

        private readonly string runtimeId;
        /// <summary>
        /// A nonzero manual port overrides any discovered port; see Port.
        /// </summary>
        private int manualPort = 0;
        private string? uuid;
        private int discoveredPort = 0;
        private IRuntimeConnectionMaintainer? runtimeConnectionMaintainer = null;
        private IWebSocket? websocket;
        private string? host;
        private bool disposedValue;
        /// <summary>
        /// Sent as the "type" of both authorization requests; only "file-token" makes
        /// ProcessExternalAuthorizationResponse take a uuid and write the token file.
        /// </summary>
        private string externalAuthorizationType = "file-token";
        /// <summary>
        /// Listener callbacks are queued on this dispatcher instead of being called directly on
        /// socket, timer or thread-pool threads.
        /// </summary>
        private ActionDispatcher desktopStateDispatcher;

        public RuntimeOptions RuntimeOptionsInUse { get; private set; } = new RuntimeOptions();

        public RuntimeConnectionImpl(IAdapterFactory adapterFactory, IConnectionStateListener? listener, string runtimeId)
        {
            this.adapterFactory = adapterFactory;
            this.listener = listener;
            this.runtimeId = runtimeId;

            // The dispatcher is started before any handler is registered, because those handlers
            // queue listener calls on it.
            desktopStateDispatcher = new ActionDispatcher("RuntimeConnectionImpl:DesktopStateDispatcher");
            desktopStateDispatcher.Start();
            IActionResultDispatcher actionResultDispatcher = adapterFactory.GetInstance<IActionResultDispatcher>();
            actionResultDispatcher.RegisterActionHandler("external-authorization-response", typeof(RuntimeConnectionImpl), ProcessExternalAuthorizationResponse);
            actionResultDispatcher.RegisterActionHandler("authorization-response", typeof(RuntimeConnectionImpl), ProcessAuthorizationResponse);
            actionResultDispatcher.RegisterActionHandler("ping", typeof(RuntimeConnectionImpl), RespondToPing);
            connectionStateManager = adapterFactory.CreateInstance<IRuntimeConnectionStateManager>();
            // The messaging instance gets the same dispatcher and listener, so its
            // outgoing-message and error notifications go through the same queue as this class's
            // own.
            apiMessaging = adapterFactory.GetOrCreateInstance<IRuntimeAPIMessaging>(adapterFactory, desktopStateDispatcher, listener);
            iab = adapterFactory.GetOrCreateInstance<IInterApplicationBus>(adapterFactory, apiMessaging);
            channels = adapterFactory.GetOrCreateInstance<IChannels>(adapterFactory, apiMessaging);
            interop = adapterFactory.GetOrCreateInstance<IInterop>(adapterFactory);
            adapterFactory.GetOrCreateInstance<IEventCallbacks>(adapterFactory);
        }

        public bool IsConnected => connectionStateManager.State == RuntimeConnectionState.Connected;

        /// <summary>
        /// Returns the manual port unless it is 0; e.g. manual 0 and discovered 9696 gives 9696,
        /// while manual 9000 gives 9000 whatever was discovered.
        /// </summary>
        public int Port
        {
            get
            {
                if (manualPort == 0)
                {
                    return discoveredPort;
                }
                return manualPort;
            }
        }

        public string Host
        {
            get { return RuntimeOptionsInUse.Host ?? "127.0.0.1"; }
        }

        /// <summary>
        /// Set after the first RVM launch; later launches pass the launch flag only when the
        /// options have changed.
        /// </summary>
        private bool _rvmLaunched = false;

        public void ConnectToVersion(RuntimeOptions options)
        {
            // Resetting discoveredPort keeps a port from an earlier connection out of this one
            // when no manual port is set.
            manualPort = options.Port;
            uuid = options.UUID;
            discoveredPort = 0;
            // True when the new options differ from those in use; it sets the RVM launch flag even
            // after an earlier launch.
            bool isNonOptionsChange = !RuntimeOptionsInUse.Equals(options);
            RuntimeOptionsInUse = options;

            if (options.PortDiscoveryMode.HasFlag(PortDiscoveryMode.WindowClass))
            {
                // Discoverers are keyed by the options object; only a newly created one is
                // subscribed and allowed to rewrite the launch arguments, so reusing the same
                // options does not add a second RuntimeDiscovered handler.
                IWindowClassDiscoverer windowClassDiscoverer = adapterFactory.GetOrCreateKeyedInstance<IWindowClassDiscoverer>(options, out bool isInstance, options);
                if (isInstance)
                {
                    windowClassDiscoverer.RuntimeDiscovered += PortDiscoverer_RuntimeDiscovered;
                    options.Arguments = windowClassDiscoverer.UpdateRuntimeArguments(options.Arguments);
                }
                windowClassDiscoverer.DiscoverRuntime();
            }

            if (options.PortDiscoveryMode.HasFlag(PortDiscoveryMode.NamedPipes))
            {
                INamedPipeDiscoverer namedPipeDiscoverer = adapterFactory.GetOrCreateKeyedInstance<INamedPipeDiscoverer>(options, out bool isInstance, options);
                if (isInstance)
                {
                    namedPipeDiscoverer.RuntimeDiscovered += PortDiscoverer_RuntimeDiscovered;
                    options.Arguments = namedPipeDiscoverer.UpdateRuntimeArguments(options.Arguments);
                }
                namedPipeDiscoverer.DiscoverRuntime();
            }

            // Without DirectLaunch the RVM starts the runtime and returns configUrl, later sent as
            // "file" in the external authorization request. DirectLaunch is accepted only together
            // with UseExternal, which skips launching.
            if (!options.RuntimeConnectOptions.HasFlag(RuntimeConnectOptions.DirectLaunch))
            {
                var rvmServices = this.adapterFactory.CreateInstance<IRVMServices>();
                rvmServices.Launch(options, !_rvmLaunched || isNonOptionsChange, out configUrl, () => { });
                _rvmLaunched = true;
            }
            else if (!options.RuntimeConnectOptions.HasFlag(RuntimeConnectOptions.UseExternal))
            {
                throw new NotSupportedException("Direct launching of the runtime is not supported in the .NET adapter");
            }

            // With no discovery mode the manual port must already be set, since Connect throws on
            // port 0; otherwise the state becomes Initializing and the connection continues in
            // PortDiscoverer_RuntimeDiscovered.
            if (PortDiscoveryMode.None == options.PortDiscoveryMode)
            {
                RuntimeOptionsInUse = options;
                Connect();
            }
            else if (!connectionStateManager.TrySetState(RuntimeConnectionState.Initializing))
            {
                throw new System.InvalidOperationException("The Runtime Connection not ready to Initialize a new connection.");
            }

        }

        public void Disconnect()
        {
            // Only requests Closing; the maintainer's state-change handler performs the close and
            // cleanup.
            connectionStateManager.TrySetState(RuntimeConnectionState.Closing);
        }

        private void Connect(string type = "file-token")
        {
            ThrowIfDisposed();

            // Checked and advanced under SyncRoot: the state must be Uninitialized and is moved
            // through Initializing to Initialized, which releases the maintainer's wait while
            // Initializing.
            lock (connectionStateManager.SyncRoot)
            {
                if (connectionStateManager.State != RuntimeConnectionState.Uninitialized)
                {
                    throw new System.InvalidOperationException("The DesktopConnection is not in a state to open a new connection.");
                }

                if (this.Port == 0)
                {
                    throw new System.InvalidOperationException("Invalid port settings specified, cannot connect to runtime.");
                }

                connectionStateManager.TrySetState(RuntimeConnectionState.Initializing);
                connectionStateManager.TrySetState(RuntimeConnectionState.Initialized);
            }

            externalAuthorizationType = type;

            StartConnection(RuntimeOptionsInUse);
        }

        internal void StartConnection(RuntimeOptions? options)
        {
            // Created once and reused for later connections; its close and error callbacks queue
            // OnClosed and OnError on the dispatcher.
            runtimeConnectionMaintainer ??= adapterFactory.CreateInstance<IRuntimeConnectionMaintainer>(adapterFactory,
                connectionStateManager,
                new Action(delegate
                {
                    desktopStateDispatcher.InvokeAction(delegate { listener?.OnClosed(); });

                }),
                new Action<string>(delegate (string error)
                {
                    desktopStateDispatcher.InvokeAction(delegate { listener?.OnError(error); });
                })
                );

            // Without options the maintainer's default timeout,
            // RuntimeOptions.DefaultRuntimeConnectTimeoutMs, applies.
            if (options != null)
            {
                runtimeConnectionMaintainer.Start(openWebSocket, closeWebSocket, cleanUpWebSocket, options.RuntimeConnectTimeout);
            }
            else
            {
                runtimeConnectionMaintainer.Start(openWebSocket, closeWebSocket, cleanUpWebSocket);
            }
        }

        private void openWebSocket()
        {
            websocket = adapterFactory.CreateInstance<IWebSocket>($"ws://{Host}:{Port}/", null);
            apiMessaging.SetSocket(websocket);

            websocket.Opened += websocketOpened;
            websocket.Error += websocketError;
            websocket.Closed += websocketClosed;
            websocket.MessageReceived += websocketMessageReceived;

            Logger.Debug($"WebSocket opening...");
            websocket.Open();
        }

        private void cleanUpWebSocket()
        {
            websocket?.Dispose();
            websocket = null;
        }

        private void closeWebSocket()
        {
            // With no socket, or one already closed, no Closed event will follow, so the state is
            // set to Closed here to release the maintainer, which waits while Closing.
            if (websocket == null || websocket.IsClosed)
            {
                connectionStateManager.TrySetState(RuntimeConnectionState.Closed);
                return;
            }
            websocket?.Close();
        }

        private void PortDiscoverer_RuntimeDiscovered(object? sender, RuntimeDiscoveredEventArgs e)
        {
            Logger.Information($"Runtime {e.RuntimeDiscoveryPayload.Version} discovered on port {e.RuntimeDiscoveryPayload.Port} via {sender.GetType()}");
            // When both discovery modes are on, the first discovery to take the lock wins; later
            // ones find a state other than Initializing and are ignored.
            lock (connectionStateManager.SyncRoot)
            {
                if (connectionStateManager.State != RuntimeConnectionState.Initializing)
                {
                    Logger.Information("DesktopConnection is not in an Initializing state. Ignoring RuntimeDiscovery event.");
                    return;
                }

                // Update port and options
                discoveredPort = e.RuntimeDiscoveryPayload.Port;
                // The options reported by the discoverer replace those in use, so settings such as
                // the connect timeout come from the discovered request.
                RuntimeOptionsInUse = e.RequestedRuntimeOptions;
                connectionStateManager.TrySetState(RuntimeConnectionState.Initialized);

                StartConnection(RuntimeOptionsInUse);
            }
        }

        private void websocketOpened(object? sender, EventArgs args)
        {
            Logger.Debug($"Runtime Websocket Opened");
            RequestExternalAuthorization();
        }

        private void websocketError(object? sender, IWebSocket.ErrorEventArgs e)
        {
            Logger.Debug($"websocketError ");
            // A socket error is reported to the listener and the state goes straight to Closed.
            desktopStateDispatcher.InvokeAction(delegate { listener?.OnError(e.ToString()); });
            connectionStateManager.TrySetState(RuntimeConnectionState.Closed);
        }

        private void websocketClosed(object? sender, EventArgs e)
        {
            Logger.Information($"websocketClosed");
            connectionStateManager.TrySetState(RuntimeConnectionState.Closed);
        }

        private void websocketMessageReceived(object? sender, IWebSocket.MessageReceivedEventArgs e)
        {
            if (LogManager.Configuration.RuntimeTraceMessages)
            {
                Logger.Debug("Receiving: " + e.Message);
            }
            // The listener receives every raw message, including one that then fails to parse.
            desktopStateDispatcher.InvokeAction(() => listener?.OnMessage(e.Message));

            try
            {
                var rootNode = JsonNode.Parse(e.Message);
                adapterFactory.GetInstance<IActionResultDispatcher>().Dispatch(rootNode);
            }
            catch (Exception ex)
            {
                // A message that cannot be parsed or dispatched is dropped after its stack trace
                // is logged.
                Logger.Information(ex.StackTrace ?? "");
            }
        }

        private void RequestExternalAuthorization()
        {
            // Runs only while Connecting, which also ends the nak retry loop below once the
            // connection has moved on or closed.
            if (connectionStateManager.State != RuntimeConnectionState.Connecting)
            {
                return;
            }

            var payload = new
            {
                uuid = uuid,
                type = externalAuthorizationType,
                managed = (string?)null,
                licenseKey = RuntimeOptionsInUse.LicenseKey,
                file = configUrl,
                pid = Process.GetCurrentProcess().Id,
                os = new
                {
                    type = "dotnet",
                    version = Assembly.GetExecutingAssembly().GetName().Version,
                    hostVersion = Environment.Version
                }
            };

            // No success callback is given because the runtime answers with an
            // "external-authorization-response" action, handled by
            // ProcessExternalAuthorizationResponse.
            apiMessaging.SendAction("request-external-authorization", JsonValue.Create(payload),
                null,
                delegate (Ack nak)
                {
                    Timer? retryAuthorizationTimer = null;
                    // On a nak the request is retried after 200 ms by a one-shot timer that
                    // disposes itself before retrying.
                    retryAuthorizationTimer = new Timer((Object? o) => { retryAuthorizationTimer?.Dispose(); RequestExternalAuthorization(); }, null, 200, Timeout.Infinite);
                }, null);
        }

        private void ProcessExternalAuthorizationResponse(string actionName, JsonNode? payload, JsonNode? raw)
        {
            // With "file-token" a uuid from the runtime replaces the current one, and the token is
            // written to the given file only when both token and file are non-empty; authorization
            // then continues for any type.
            if (externalAuthorizationType.Equals("file-token"))
            {
                string? newUuid = payload?["uuid"]?.GetValue<string>();
                string? token = payload?["token"]?.GetValue<string>();
                string? file = payload?["file"]?.GetValue<string>();

                if (newUuid != null)
                {
                    this.uuid = newUuid;
                    RuntimeOptionsInUse.UUID = newUuid;
                }

                if (token != null && file != null && file.Length > 0 && token.Length > 0)
                {
                    using StreamWriter outputFile = new StreamWriter(file);
                    outputFile.Write(token);
                }
            }
            RequestAuthorization();
        }

        private void RequestAuthorization()
        {
            var payload = new
            {
                uuid = uuid,
                type = externalAuthorizationType,
                disableHistoryLoad = RuntimeOptionsInUse.RuntimeConnectOptions.HasFlag(RuntimeConnectOptions.NonPersistent)
            };

            apiMessaging.SendAction("request-authorization", JsonValue.Create(payload),
                        null,
                        (Ack nack) =>
                        {
                            // A nak moves the state to Closing, which starts the maintainer's
                            // teardown.
                            connectionStateManager.TrySetState(RuntimeConnectionState.Closing);
                        }, null);
        }

        private void ProcessAuthorizationResponse(string actionName, JsonNode? payload, JsonNode? raw)
        {
            if (JsonUtils.getJSONBool(payload, "success", false))
            {
                // Setting Connected ends the maintainer's wait while Connecting; OnReady fires
                // only if the state manager accepted the transition.
                if (connectionStateManager.TrySetState(RuntimeConnectionState.Connected))
                {
                    desktopStateDispatcher.InvokeAction(delegate { listener?.OnReady(); });
                }
            }
            else if (connectionStateManager.State != RuntimeConnectionState.Closing)
            {
                string? reason = JsonUtils.getJSONString(payload, "reason");
                desktopStateDispatcher.InvokeAction(delegate { listener?.OnError(reason); });
            }
        }

        protected void RespondToPing(string actionName, JsonNode? payload, JsonNode? raw)
        {
            var pongPayload = JsonUtils.EmptyNode;
            try
            {
                // A missing pingId gives correlationId 0. pingedBefore is false only in the first
                // pong, and the pong is sent even if building its payload failed.
                long pingId = JsonUtils.getJSONLong(payload, "pingId", 0);
                JsonUtils.updateJSONValue(pongPayload, "correlationId", pingId);
                JsonUtils.updateJSONValue(pongPayload, "pingedBefore", pingedBefore);
            }
            catch (Exception ex)
            {
                Logger.Information(ex.StackTrace ?? "");
            }
            apiMessaging.SendAction("pong", pongPayload);
            pingedBefore = true;
        }

        private void ThrowIfDisposed()
        {
            if (disposedValue)
            {
                throw new ObjectDisposedException(nameof(RuntimeConnectionImpl));
            }
        }

        private bool pingedBefore = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Removes every handler registered under this owner type, including the "ack"
                    // handler of RuntimeAPIMessaging, then disposes the dispatcher, state manager
                    // and socket.
                    var resultDispatcher = adapterFactory.GetInstance<IActionResultDispatcher>();

                    resultDispatcher.UnRegisterByOwner(typeof(RuntimeConnectionImpl));
                    desktopStateDispatcher.Dispose();
                    connectionStateManager.Dispose();
                    websocket?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
