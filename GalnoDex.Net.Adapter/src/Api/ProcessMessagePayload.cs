/*
 * JSON body of an inter-application message: runtime ID, source and destination uuids and window
 * names, topic, and the message content as a JSON node.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class ProcessMessagePayload
    {
        [JsonPropertyName("_runtimeID")]
        public string RuntimeID {get;set;}

        [JsonPropertyName("destinationUuid")]
        public string DestinationUuid { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, so uuid-only addressing serializes without a window
        /// name.
        /// </summary>
        [JsonPropertyName("destinationWindowName")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string DestinationWindowName { get; set; }

        [JsonPropertyName("sourceUuid")]
        public string SourceUuid { get; set; }

        [JsonPropertyName("sourceWindowName")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SourceWindowName { get; set; }

        [JsonPropertyName("topic")]
        public string Topic { get; set; }

        [JsonPropertyName("message")]
        public JsonNode Message { get; set; }

        /// <summary>
        /// Mirrors Message as text. Reading returns Message.ToString() and throws if Message is
        /// null. Setting parses the string into a new node, so an incoming "messageString" field
        /// fills Message.
        /// </summary>
        [JsonPropertyName("messageString")]
        public string MessageString
        {
            get { return Message.ToString(); }
            set { Message = JsonNode.Parse(value); }
        }
    }
}
