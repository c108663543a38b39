/*
 * JSON body for subscribing to a topic, naming the source uuid and window name whose messages are
 * wanted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class SubscribeMessagePayload
    {
        [JsonPropertyName("sourceUuid")]
        public string SourceUuid { get; set; }

        [JsonPropertyName("sourceWindowName")]
        public string SourceWindowName { get; set; }

        [JsonPropertyName("topic")]
        public string Topic { get; set; }

        [JsonPropertyName("messageKey")]
        public const string MessageKey = "messageString";
    }
}
