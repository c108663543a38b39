using GalnoDex.Net.Adapter.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class PublishMessagePayload
    {
        [JsonPropertyName("topic")]
        public string Topic { get; set; }

        /// <summary>
        /// Not serialized directly. It travels only as the encoded string in messageString.
        /// </summary>
        [JsonIgnore]
        public object Message { get; set; }

        /// Just an string. Don't attempt to serialize it - we need to send an encoded string
        [JsonPropertyName("messageString")]
        public string MessageString
        {
            get
            {
                // A null Message gives a null messageString. Otherwise Message is encoded with
                // JsonUtils.JsonOptions.
                return Message != null ? JsonValue.Create(Message).ToJsonString(JsonUtils.JsonOptions) : null;
            }
        }

        // marker for what to send as (and parse) the message field property
        [JsonPropertyName("messageKey")]
        [JsonInclude]
        public readonly string MessageKey = "messageString";

        /// <summary>
        /// Compares both the raw Message and its encoded string, along with the topic and key.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PublishMessagePayload p &&
                   MessageKey == p.MessageKey &&
                   Topic == p.Topic
                   && EqualityComparer<object>.Default.Equals(Message, p.Message)
                   && MessageString == p.MessageString;
                }
    }
}
