namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Registry of open channels. Remote lookups match only ChannelClientImpl instances, and adding
    /// never overwrites an existing key.
    /// </summary>
    internal interface IChannelsRegistrations
    {
        bool GetByRemoteUUID(string uuid, out MessageChannel channel);

        bool GetByRemoteEndpointId(string endpointId, out MessageChannel channel);

        bool GetByChannelKey(string channelKey, out MessageChannel channel);

        void AddChannel(string channelKey, MessageChannel channel);

        void ReplaceChannel(string channelKey, ChannelClientImpl channel);

        void RemoveChannel(string channelKey);

        IEnumerable<IChannelClient> GetAllChannelClients();
    }
}
