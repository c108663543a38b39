/*
 * Implements the classic channel protocol, where there is no offer or answer exchange and messages
 * travel as runtime actions. The connect acknowledgement alone completes the connection:
 * ProcessConnectAnswerAsync builds the endpoint identity from it and reports success. One-way
 * sends post a "send-channel-message" action through runtime messaging. Sends that expect a result
 * are passed to the owning channel's SendAsync, which completes from the ack callbacks.
 */
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Channels
{
    internal class ClassicProtocolHandler : ProtocolHandler
    {
        /// <summary>
        /// Used on each send to resolve the runtime messaging service.
        /// </summary>
        private readonly IAdapterFactory adapterFactory;

        internal ClassicProtocolHandler(IAdapterFactory adapterFactory, MessageChannel channel) : base(channel)
        {
            this.adapterFactory = adapterFactory;
        }

        /// <summary>
        /// Identifies this handler as the classic protocol to the code that selects handlers.
        /// </summary>
        internal override ProtocolType HandlerProtocolType => ProtocolType.Classic;

        // Classic handlers have no offer or answer of their own: the runtime's acknowledgement connects them.
        internal override void CreateOffer() { }

        internal override void CreateAnswer() { }

        internal override Task AcceptOfferAsync(JsonNode offer)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Offer and answer return the same object: the lowercased protocol name (for example
        /// Classic gives "classic") and its configured version.
        /// </summary>
        internal override JsonNode? GetSupportedAnswerProtocol()
        {
            var protocol = ProtocolHandlerFactory.GetProtocolOption(ProtocolType.Classic);

            return new JsonObject
            {
                { "type", protocol.Protocol.ToString().ToLower() },
                { "version", protocol.Version }
            };
        }

        internal override JsonNode? GetSupportedOfferProtocol()
        {
            var protocol = ProtocolHandlerFactory.GetProtocolOption(ProtocolType.Classic);

            return new JsonObject
            {
                { "type", protocol.Protocol.ToString().ToLower() },
                { "version", protocol.Version }
            };
        }

        /// <summary>
        /// Nothing to set up, so the returned task completes at once.
        /// </summary>
        internal override async Task InitializeClientAsync()
        {
        }

        /// <summary>
        /// Each of the five fields must be present in the response, because each one is read with
        /// ToString without a null check.
        /// </summary>
        internal override Task<bool> ProcessConnectAnswerAsync(JsonNode response)
        {
            // Classic handlers have no communication aside from the initial WebSocket connection
            // Once a connect-to-provider acknowledgement is received, we are connected.
            this.EndpointIdentity = new ChannelEndpoint()
            {
                ChannelID = response["channelId"].ToString(),
                EndpointId = response["endpointId"].ToString(),
                Uuid = response["uuid"].ToString(),
                ChannelName = response["channelName"].ToString(),
                Name = response["name"].ToString(),
            };

            // Always reports connected, since there is nothing further to negotiate.
            return Task.FromResult(true);
        }

        internal override async Task SendChannelMessageAsync(ChannelEndpoint destinationIdentity, ChannelEndpoint providerIdentity, string action, object payload)
        {
            var messaging = adapterFactory.GetInstance<IRuntimeAPIMessaging>();

            var channelPayload = GenerateChannelPayload(destinationIdentity, providerIdentity, action, payload);

            // Passes this handler as the context argument of the action.
            await messaging.SendActionAsync("send-channel-message", channelPayload, this).ConfigureAwait(false);
        }

        internal override async Task<TResult> SendChannelMessageAsync<TResult>(ChannelEndpoint destinationIdentity, ChannelEndpoint providerIdentity, string action, object payload)
        {
            // Goes through the channel's ack-callback path so the reply's result can be
            // deserialized to TResult.
            return await Channel.SendAsync<TResult>(destinationIdentity, providerIdentity, action, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// The top level holds the destination identity's fields, with providerIdentity, action and
        /// payload added beside them. This is the same shape MessageChannel.SendAsync builds.
        /// </summary>
        private JsonNode GenerateChannelPayload(ChannelEndpoint destinationIdentity, ChannelEndpoint providerIdentity, string action, object payload)
        {
            var node = JsonUtils.FromObject(destinationIdentity);

            node!["providerIdentity"] = JsonUtils.FromObject(providerIdentity);
            node!["action"] = action;
            node!["payload"] = JsonUtils.FromObject(payload);
            return node;
        }
    }
}
