/*
 * Describes a change in a topic's subscribers, tagged with the runtime ID. The C# names differ
 * from the JSON: SubscriberUuid reads "uuid", SubscriberName reads "targetName", and
 * SubscriptionUuid and SubscriptionName read "senderUuid" and "senderName".
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class SubscriberChangedPayload
    {
        [JsonPropertyName("_runtimeID")]
        public string RuntimeID
        {
            get; set;
        }

        [JsonPropertyName("uuid")]
        public string SubscriberUuid { get; set; }

        [JsonPropertyName("targetName")]
        public string SubscriberName { get; set; }

        [JsonPropertyName("senderUuid")]
        public string SubscriptionUuid { get; set; }

        [JsonPropertyName("senderName")]
        public string SubscriptionName { get; set; }

        [JsonPropertyName("topic")]
        public string Topic { get; set; }

    }
}
