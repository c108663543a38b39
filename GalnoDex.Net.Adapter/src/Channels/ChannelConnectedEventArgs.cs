/*
 * Event data given to provider code when a client connects: the client and the JSON payload it
 * sent, set by the internal constructor.
 */
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Channels
{
    public class ChannelConnectedEventArgs : EventArgs
    {
        internal ChannelConnectedEventArgs(IChannelClient client, JsonNode payload)
        {
            Client = client;
            Payload = payload;
        }
        public IChannelClient Client { get; protected set; }
        public JsonNode Payload { get; protected set; }
    }
}
