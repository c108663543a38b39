namespace GalnoDex.Net.Adapter.Interop
{
    public interface IInterop
    {
        Task<IInteropClient> ConnectAsync(string brokerName, object interopConfig = null);

        Task<IInteropBroker> CreateAsync(string brokerName, IInteropBrokerProvider provider = null);
    }
}
