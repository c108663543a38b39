/*
 * Shared JSON fields for desktop event payloads: topic, event type, and the uuid and name the
 * event concerns. The class is abstract, so only its subclasses are instantiated.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    abstract class DesktopEventPayload
    {
        [JsonPropertyName("topic")]
        public string Topic { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("uuid")]
        public string Uuid { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
