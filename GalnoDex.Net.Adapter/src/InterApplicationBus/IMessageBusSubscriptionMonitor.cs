namespace GalnoDex.Net.Adapter.InterApplicationBus
{
    /// <summary>
    /// A watch over the subscribers of a topic of the Inter-Application MessageBus.
    /// </summary>
    public interface IMessageBusSubscriptionMonitor
    {
    }
}
