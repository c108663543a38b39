/*
 * Options for a client connect request: the channel name, an optional payload left out of JSON
 * when null, and the protocol type. Wait defaults to true and makes ChannelClientImpl keep a
 * connect pending through an internal nack until the channel is created.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    [ExcludeFromCodeCoverage]
    public class ChannelConnectOptions
    {
        [JsonPropertyName("wait")]
        public bool Wait { get; set; }  = true;
        /// <summary>
        /// Leaves Protocol at the enum's default value.
        /// </summary>
        public ChannelConnectOptions(string channelName, object? payload = null)
        {
            ChannelName = channelName;
            Payload = payload;
        }

        public ChannelConnectOptions(string channelName, ProtocolType protocol, object? payload = null)
        {
            ChannelName = channelName;
            Protocol = protocol;
            Payload = payload;
        }

        [JsonPropertyName("endpointId")]
        internal string? EndpointId { get; set; }

        [JsonPropertyName("channelName")]
        public string ChannelName { get; }
        [JsonPropertyName("payload")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object? Payload { get; set; }

        public ProtocolType Protocol { get; set; }
    }
}
