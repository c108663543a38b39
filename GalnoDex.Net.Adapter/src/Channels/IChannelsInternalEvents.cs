namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Adapter-wide channel lifecycle events, all backed by one shared EventMapper.
    /// </summary>
    internal interface IChannelsInternalEvents
    {
        event EventHandler<ChannelEventArgs> ChannelCreated;

        event EventHandler<ChannelEventArgs> ChannelDestroyed;

        event EventHandler<ChannelEventArgs> ChannelClientDisconnected;
    }
}
