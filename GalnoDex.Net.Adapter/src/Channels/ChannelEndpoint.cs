/*
 * Identifies one channel participant by uuid, name, channel name, channel ID and endpoint ID,
 * mapped to JSON through a JsonUtils converter. Name and EndpointId are internal, and ToString
 * prints <null> for each missing field.
 */
using GalnoDex.Net.Adapter.Json;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    [JsonConverter(typeof(JsonUtils.NonPublicPropertyClassConverter<ChannelEndpoint>))]
    public class ChannelEndpoint
    {
        public override string ToString()
        {
            return $"ChannelEndpoint: Uuid: {Uuid ?? "<null>"} Name: {Name ?? "<null>"} ChannelName: {ChannelName ?? "<null>"} ChannelID: {ChannelID ?? "<null>"} EndpointId: {EndpointId ?? "<null>"}";
        }

        [JsonPropertyName("uuid")]
        public string? Uuid { get; set; }

        [JsonPropertyName("name")]
        internal string? Name { get; set; }

        [JsonPropertyName("channelName")]
        public string? ChannelName { get; set; }

        [JsonPropertyName("channelId")]
        public string? ChannelID { get; set; }

        /// <summary>
        /// Client-side instances take their ChannelID from this value.
        /// </summary>
        [JsonPropertyName("endpointId")]
        internal string? EndpointId { get; set; }
    }
}
