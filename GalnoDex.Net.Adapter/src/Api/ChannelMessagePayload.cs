/*
 * Maps a channel message to JSON: the action name, its payload, and the provider, sender and
 * intended target identities. Unlike the connection payload, the identities stay as raw JSON nodes
 * rather than typed endpoints.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    class ChannelMessagePayload
    {
        [JsonPropertyName("ackToSender")]
        public JsonNode AckToSender { get; set; }

        [JsonPropertyName("providerIdentity")]
        public JsonNode ProviderIdentity { get; set; }

        [JsonPropertyName("senderIdentity")]
        public JsonNode SenderIdentity { get; set; }

        [JsonPropertyName("intendedTargetIdentity")]
        public JsonNode IntendedTargetIdentity { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("payload")]
        public JsonNode Payload { get; set; }

    }
}
