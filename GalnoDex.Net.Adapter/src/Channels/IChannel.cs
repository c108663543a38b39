namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// Members shared by clients and providers. Each topic holds at most one listener.
    /// </summary>
    public interface IChannel
    {
        event EventHandler Opened;

        event EventHandler Closed;

        string ChannelName { get; }

        string ChannelID { get; }

        void RegisterTopic(string topic, Action listener);

        void RegisterTopic<T>(string topic, Action<T> listener);

        void RegisterTopic<TResult>(string topic, Func<TResult> listener);

        void RegisterTopic<T, TResult>(string topic, Func<T, TResult> listener);

        bool UnregisterTopic(string topic);
    }
}
