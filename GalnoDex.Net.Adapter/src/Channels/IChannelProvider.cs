namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Provider end of a channel. Listener overloads taking IChannelClient get the calling client,
    /// resolved from the sender's endpoint id or uuid.
    /// </summary>
    public interface IChannelProvider : IChannel
    {
        event EventHandler<ChannelConnectedEventArgs>? ClientConnected;

        event EventHandler<ChannelDisconnectedEventArgs>? ClientDisconnected;

        Task OpenAsync();

        void RegisterTopic<T>(string topic, Action<T, IChannelClient> listener);

        void RegisterTopic(string topic, Action<IChannelClient> listener);

        void RegisterTopic<TResult>(string topic, Func<IChannelClient, TResult> listener);

        void RegisterTopic<T, TResult>(string topic, Func<T, IChannelClient, TResult> listener);

        Task DispatchAsync<T>(ChannelEndpoint targetChannel, string topic, T payload);

        IEnumerable<Task> Broadcast(string topic, object? payload);

        Task BroadcastAsync(string topic, object? payload);
    }
}
