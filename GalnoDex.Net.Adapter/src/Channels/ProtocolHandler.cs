/*
 * Base for channel protocol handlers, which agree on a protocol for a connection and then carry
 * its messages. A client builds its connect request with GetChannelConnectPayload, which awaits
 * InitializeClientAsync and then wraps the handler's offer protocol. A provider answers with
 * ProcessConnectOfferAsync: it picks the offered protocol matching HandlerProtocolType, accepts
 * that protocol's payload, and returns the handler's answer protocol. Subclasses supply the
 * protocol-specific steps and message sending.
 */
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Channels
{
    internal abstract class ProtocolHandler : IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ProtocolHandler));

        internal ChannelEndpoint EndpointIdentity { get; set; }

        internal ChannelEndpoint ClientIdentity { get; set; }

        internal bool IsProvider { get; set; }
        internal MessageChannel Channel { get; private set; }

        private bool disposed;

        internal ProtocolHandler(MessageChannel channel)
        {
            Channel = channel;
        }

        /// <summary>
        /// Marks this handler as the provider side and records its own endpoint and the connecting
        /// client's endpoint.
        /// </summary>
        internal void InitializeProvider(ChannelEndpoint providerEndpoint, ChannelEndpoint clientEndpoint)
        {
            IsProvider = true;
            EndpointIdentity = providerEndpoint;
            ClientIdentity = clientEndpoint;
        }

        internal abstract Task SendChannelMessageAsync(ChannelEndpoint destinationIdentity, ChannelEndpoint providerIdentity, string action, object payload);

        internal abstract Task<TResult> SendChannelMessageAsync<TResult>(ChannelEndpoint destinationIdentity, ChannelEndpoint providerIdentity, string action, object payload);

        internal abstract ProtocolType HandlerProtocolType { get; }
        internal abstract void CreateOffer();
        internal abstract Task<bool> ProcessConnectAnswerAsync(JsonNode response);

        internal abstract Task AcceptOfferAsync(JsonNode offer);

        internal abstract JsonNode GetSupportedOfferProtocol();

        internal abstract JsonNode GetSupportedAnswerProtocol();

        internal abstract void CreateAnswer();
        internal abstract Task InitializeClientAsync();


        /// <summary>
        /// Compares each "supportedProtocols" entry's "type" with the enum name, ignoring case, and
        /// returns the first match; for example, Classic matches "classic". A null offer returns
        /// false. A missing array, or an entry without "type", throws.
        /// </summary>
        internal static bool GetOfferProtocolByType(JsonNode offer, ProtocolType type, out JsonNode clientProtocol)
        {
            if (offer == null)
            {
                clientProtocol = null;
                return false;
            }
            var protocols = offer["supportedProtocols"].AsArray();
            clientProtocol = protocols.FirstOrDefault(proto => string.Compare(proto["type"].ToString(), type.ToString(), StringComparison.OrdinalIgnoreCase) == 0);
            return clientProtocol != null;
        }

        internal async Task<JsonNode> ProcessConnectOfferAsync(JsonNode offer)
        {
            try
            {
                // The boolean result is ignored. With no match, chosenProtocol is null and only
                // the answer is built.
                GetOfferProtocolByType(offer, HandlerProtocolType, out var chosenProtocol);

                var payload = chosenProtocol?["payload"];
                if (payload != null)
                {
                    Logger.Debug($"offer payload - {payload} for protocol {HandlerProtocolType}");
                    // Runs only when the chosen protocol carries a payload.
                    await AcceptOfferAsync(payload);
                }

                var supportedProtocols = new JsonArray
                    {
                        GetSupportedAnswerProtocol()
                    };

                // The answer lists just this handler's protocol, in the form {
                // "supportedProtocols": [ answer ] }.
                var result = JsonUtils.EmptyNode;
                result["supportedProtocols"] = supportedProtocols;
                return result;
            }
            catch (Exception e)
            {
                // Logs at debug level, then rethrows with the original stack trace preserved.
                Logger.Debug("Error accepting offer - " + e);
                throw;
            }
        }

        internal async Task<JsonNode> GetChannelConnectPayload()
        {
            // Client initialization is awaited first, so any failure there propagates before a
            // payload is built.
            await InitializeClientAsync();
            var payload = new JsonObject
            {
                ["channelName"] = Channel.ChannelName
            };
            // The client's option payload is added only for an IChannelClient whose options and
            // payload are non-null; otherwise the key is omitted.
            if (Channel is IChannelClient clientChannel &&
                clientChannel.Options != null &&
                clientChannel.Options.Payload != null)
            {
                payload["payload"] = JsonUtils.FromObject(clientChannel.Options.Payload);
            }
            var offer = new JsonObject
            {
                ["supportedProtocols"] = new JsonArray
                {
                    GetSupportedOfferProtocol()
                },
                ["maxProtocols"] = 2
            };

            payload["offer"] = offer;

            return payload;

        }

        /// <summary>
        /// Only sets the disposed flag, and repeat calls return early. Overrides can release their
        /// own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
