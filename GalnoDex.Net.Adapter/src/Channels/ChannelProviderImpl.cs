using System.Collections.Concurrent;
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Accepts client connections for one channel and keeps one protocol handler per client
    /// endpoint.
    /// </summary>
    internal class ChannelProviderImpl : MessageChannel, IChannelProvider
    {
        public event EventHandler<ChannelConnectedEventArgs>? ClientConnected;
        public event EventHandler<ChannelDisconnectedEventArgs>? ClientDisconnected;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ChannelProviderImpl));

        // Used to manage concurrent connections (not used for concurrent Connected/Disconnected events)
        private ConcurrentDictionary<string, ProtocolHandler> protocolHandlerMap = new ConcurrentDictionary<string, ProtocolHandler>();
        /// <summary>
        /// Filled only in ProcessConnection. Broadcast snapshots its values with ToArray before
        /// dispatching.
        /// </summary>
        private Dictionary<string, MessageChannel> connectedClients = new Dictionary<string, MessageChannel>();

        private readonly IAdapterFactory adapterFactory;
        private readonly ChannelProviderOptions options;
        private readonly IRuntimeAPIMessaging runtimeAPIMessaging;

        public ChannelProviderImpl(IChannels channels, IAdapterFactory adapterFactory, IRuntimeAPIMessaging runtimeAPIMessaging, ChannelProviderOptions options) :
            base(channels, adapterFactory, options.ChannelName)
        {
            this.adapterFactory = adapterFactory;
            this.runtimeAPIMessaging = runtimeAPIMessaging;
            this.options = options;

            ((IChannelsInternalEvents)channels).ChannelClientDisconnected += ChannelEvents_ChannelClientDisconnected;
        }

        private void ChannelEvents_ChannelClientDisconnected(object? sender, ChannelEventArgs e)
        {
            // Disconnect events for other channels are ignored.
            if (e.ChannelName != ChannelName)
            {
                return;
            }
            MessageChannel clientChannel;
            // Only registered clients get their handler disposed and ClientDisconnected raised.
            // The removal below runs either way.
            if (((IChannelsRegistrations)Channels).GetByChannelKey(e.EndPointId, out clientChannel))
            {
                // clients connected via a provider listener
                ((IChannelsRegistrations)Channels).RemoveChannel(e.EndPointId);
                ProtocolHandler protocolHandler;
                if (protocolHandlerMap.TryRemove(e.EndPointId, out protocolHandler))
                {
                    protocolHandler.Dispose();
                }

                ClientDisconnected?.Invoke(this, new ChannelDisconnectedEventArgs((ChannelClientImpl)clientChannel));
            }
            // clients connected via register topic
            connectedClients.Remove(e.EndPointId);
        }

        public ChannelProviderOptions Options { get { return options; } }

        // We don't allow users to create channel clients, but providers are still created in this case
        public async Task OpenAsync()
        {
            CreateMessageChannelPayload payload = new CreateMessageChannelPayload { ChannelName = options.ChannelName };
            // The runtime returns this provider's endpoint. ChannelID is taken from it before
            // listeners hear OnOpened.
            this.ProviderEndpoint = await runtimeAPIMessaging.SendActionAsync<ChannelEndpoint>("create-channel", payload, null).ConfigureAwait(false);
            ChannelID = ProviderEndpoint.ChannelID;

            OnOpened();
        }

        // All RegisterTopic methods override global RegisterTopic ensuring clients are only invoked when they specify the same channel name
        public void RegisterTopic<T>(string topic, Action<T, IChannelClient> listener)
        {
            // A null type means the listener takes no payload or returns no result.
            RegisterTopicInternal(topic, listener, typeof(T), null);
        }

        public void RegisterTopic(string topic, Action<IChannelClient> listener)
        {
            RegisterTopicInternal(topic, listener, null, null);
        }

        public void RegisterTopic<TResult>(string topic, Func<IChannelClient, TResult> listener)
        {
            RegisterTopicInternal(topic, listener, null, typeof(TResult));
        }
        
        public void RegisterTopic<T, TResult>(string topic, Func<T, IChannelClient, TResult> listener)
        {
            RegisterTopicInternal(topic, listener, typeof(T), typeof(TResult));
        }

        internal void ProcessConnection(ChannelConnectionPayload payload)
        {
            var providerIdentity = payload.ProviderIdentity;
            var clientIdentity = payload.ClientIdentity;
            var offer = payload.Offer;
            // Without an endpoint id the handshake is skipped: no handler, no answer in the ACK,
            // no ClientConnected.
            if (!String.IsNullOrEmpty(clientIdentity.EndpointId))
            {
                ProtocolOption requestedProtocol;
                ProtocolOption selectedOption;
                if (!SelectRequestedProtocol(offer, out requestedProtocol, out selectedOption))
                {
                    Logger.Warning($"The provider does not support the requested protocol {requestedProtocol?.Protocol}");
                    // Send a NAK that the protocol is not supported
                    throw new Exception($"The provider does not support the requested protocol {requestedProtocol?.Protocol}");
                }
                // EndpointId is non-empty here, so it is always the key.
                string clientKey = clientIdentity.EndpointId ?? clientIdentity.ChannelID ?? clientIdentity.Name!;    // Map ClientIDEndpoint to ClientChannel
                MessageChannel clientChannel;
                if (!((IChannelsRegistrations)Channels).GetByChannelKey(clientKey, out clientChannel))
                {
                    // Lazy create the client
                    clientChannel = new ChannelClientImpl(Channels, adapterFactory, this, clientIdentity, selectedOption);
                    // TryAdd keeps any existing entry for this key.
                    connectedClients.TryAdd(clientKey, clientChannel);
                    ((IChannelsRegistrations)Channels).AddChannel(clientKey, clientChannel);
                }
                // Normally you would look up the handler by channel and endpoint, however it is legal to initiate
                // a connection to a channel participant that is not a client or provider.   We can tell the difference.
                ProtocolHandler protocolHandler = ProtocolHandlerFactory.CreateProtocolHandler(adapterFactory, selectedOption.Protocol, this);
                protocolHandler.InitializeProvider(providerIdentity, clientIdentity);
                // TryAdd leaves an existing handler for this endpoint in place.
                protocolHandlerMap.TryAdd(clientIdentity.EndpointId!, protocolHandler);
                // Blocks on the asynchronous offer processing, because this method is synchronous.
                JsonNode answer = protocolHandler.ProcessConnectOfferAsync(offer).Result;
                // Writes into payload.payload.answer of the pending ACK, so both levels must
                // already exist.
                payload.AckToSender["payload"]!["payload"]!["answer"] = answer;
                // Raised only after the answer has been placed in the ACK.
                ClientConnected?.Invoke(this, new ChannelConnectedEventArgs((ChannelClientImpl)clientChannel, payload.Payload));
            }
            else
            {
                // Endpoint id not specified, we will treat it as a client using the register topic method
                Logger.Warning("Received a connection request without an endpointId");
                // Using base RegisterTopic
            }
        }

        /// <summary>
        /// Returns the first protocol, in SupportedProtocols order, that the offer contains, the
        /// options allow and the version check passes. requestedProtocol keeps the last match found
        /// in the offer, for the warning.
        /// </summary>
        private bool SelectRequestedProtocol(JsonNode offer, out ProtocolOption requestedProtocol, out ProtocolOption selectedOption)
        {
            requestedProtocol = null!;

            if (offer != null)
            {
                var protocols = ProtocolHandlerFactory.SupportedProtocols;
                foreach (var supportedProtocol in protocols)
                {
                    JsonNode targetProtocol;
                    if (ProtocolHandler.GetOfferProtocolByType(offer, supportedProtocol, out targetProtocol))
                    {
                        (int minVersion, int maxVersion) = ProtocolHandlerFactory.ProtocolVersions[supportedProtocol];

                        // construct a requested protocol that reports protocol version we speak
                        requestedProtocol = ProtocolHandlerFactory.GetProtocolOption(supportedProtocol);

                        // make sure provider supports the protocol type provided and agrees with the version
                        if (options.SupportedProtocols.Any(x => x == supportedProtocol))
                        {
                            // Example: with a local range of 1 to 2, an offer of version 2 with
                            // minimumVersion 1 passes, while version 1 fails.
                            int offeredVersion = (int)targetProtocol["version"];
                            // A missing minimumVersion counts as 0. version has no such fallback.
                            int offeredMinVersion = (int?)targetProtocol["minimumVersion"] ?? 0;

                            // Version check, we need to ensure that the provided version meets minimum we support and is within our reported range
                            if (offeredVersion >= maxVersion && minVersion >= offeredMinVersion)
                            {
                                selectedOption = ProtocolHandlerFactory.GetProtocolOption(supportedProtocol);
                                return true;
                            }
                        }
                    }
                }

                selectedOption = null;
                return false;
            }
            else
            {
                // Done for backwards compatibility support with runtime pre 38.76
                selectedOption = ProtocolHandlerFactory.GetProtocolOption(ProtocolType.Classic);
                return true;
            }
        }

        /// <summary>
        /// Returns one task per client in connectedClients, so each client's failure surfaces
        /// separately. BroadcastAsync faults if any of them fails.
        /// </summary>
        public IEnumerable<Task> Broadcast(string topic, object? payload)
        {
            List<Task> results = new List<Task>();
            foreach(var connectedClient in connectedClients.Values.ToArray())
            {
                results.Add(DispatchAsync<object>(((IChannelClient)connectedClient).RemoteEndpoint, topic, payload!));
            }
            return results;
        }
        public Task BroadcastAsync(string topic, object? payload)
        {
            return Task.WhenAll(Broadcast(topic, payload));
        }

        public Task DispatchAsync<T>(ChannelEndpoint targetChannel, string topic, T payload)
        {
            // This provider's endpoint is always the sender. The returned Task exposes no reply.
            return SendAsync<object>(targetChannel, ProviderEndpoint, topic, payload);
        }
    }
}
