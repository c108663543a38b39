/*
 * Event data for a client disconnect. The constructor takes the concrete ChannelClientImpl but
 * exposes it only as IChannelClient.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Channels
{
    [ExcludeFromCodeCoverage]
    public class ChannelDisconnectedEventArgs : EventArgs
    {
        internal ChannelDisconnectedEventArgs(ChannelClientImpl client)
        {
            Client = client;
        }
        public IChannelClient Client { get; protected set; }
    }
}
