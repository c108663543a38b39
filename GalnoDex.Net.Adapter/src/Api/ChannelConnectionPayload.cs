/*
 * Maps a channel connection request to JSON: provider and client endpoints, an ack-to-sender node,
 * the client's payload, and the protocol offer built on the client side.
 */
using GalnoDex.Net.Adapter.Channels;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    class ChannelConnectionPayload
    {
        [JsonPropertyName("ackToSender")]
        public JsonNode AckToSender { get; set; }

        [JsonPropertyName("providerIdentity")]
        public ChannelEndpoint ProviderIdentity { get; set; }

        [JsonPropertyName("clientIdentity")]
        public ChannelEndpoint ClientIdentity { get; set; }

        [JsonPropertyName("payload")]
        public JsonNode Payload { get; set; }

        [JsonPropertyName("offer")]
        public JsonNode Offer { get; set; }

    }
}
