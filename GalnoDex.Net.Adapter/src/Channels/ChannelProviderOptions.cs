/*
 * Provider settings: the channel name and the protocol types the provider accepts. The protocol
 * list defaults to only Classic, and it is checked when a client's offer is matched.
 */
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    public class ChannelProviderOptions
    {
        public ChannelProviderOptions(string channelName)
        {
            ChannelName = channelName;
            SupportedProtocols = new List<ProtocolType> { ProtocolType.Classic };
        }

        [JsonPropertyName("channelName")]
        public string ChannelName { get; }

        public IEnumerable<ProtocolType> SupportedProtocols { get; set; }
    }
}
