namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Client end of a channel, created through IChannels.CreateClient and connected with
    /// ConnectAsync.
    /// </summary>
    public interface IChannelClient : IChannel
    {
        ChannelEndpoint RemoteEndpoint { get; }

        ChannelConnectOptions Options { get; }

        Task ConnectAsync();

        Task DisconnectAsync();

        Task DispatchAsync(string topic);

        Task DispatchAsync(string topic, object payload);

        Task<TResult> DispatchAsync<TResult>(string topic);

        Task<TResult> DispatchAsync<TResult>(string topic, object payload);
    }
}
