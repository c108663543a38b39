namespace GalnoDex.Net.Adapter.InterApplicationBus
{
    /// <summary>
    /// A typed subscription to a topic of the Inter-Application MessageBus.
    /// </summary>
    public interface IMessageBusSubscription
    {
    }
}
