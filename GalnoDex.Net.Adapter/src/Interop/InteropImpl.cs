/*
 * Creates interop endpoints on each call, with nothing cached. ConnectAsync builds a client for
 * the broker name and returns it once its channel connection completes. CreateAsync builds a
 * broker with an optional provider and returns the result of that broker's InitAsync.
 */
using GalnoDex.Net.Adapter.Interfaces;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Interop
{
    internal class InteropImpl : IInterop, IAPIService
    {
        private readonly IAdapterFactory adapterFactory;

        internal InteropImpl(IAdapterFactory adapterFactory)
        {
            this.adapterFactory = adapterFactory;
        }

        public async Task<IInteropClient> ConnectAsync(string brokerName, object interopConfig = null)
        {
            var client = new InteropClientImpl(adapterFactory, brokerName);
            return await client.ConnectAsync(interopConfig).ConfigureAwait(false);
        }

        public async Task<IInteropBroker> CreateAsync(string brokerName, IInteropBrokerProvider provider = null)
        {
            var broker = new InteropBroker(adapterFactory, brokerName, provider);
            return await broker.InitAsync().ConfigureAwait(false);
        }
    }

}
