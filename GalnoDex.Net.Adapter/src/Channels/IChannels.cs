namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Creates channel ends. A blank client channel name throws ArgumentException.
    /// </summary>
    public interface IChannels
    {
        IChannelClient CreateClient(string channelName, object interopConfig = null);

        IChannelClient CreateClient(ChannelConnectOptions options);

        IChannelProvider CreateProvider(string channelName);

        IChannelProvider CreateProvider(ChannelProviderOptions options);
    }
}
