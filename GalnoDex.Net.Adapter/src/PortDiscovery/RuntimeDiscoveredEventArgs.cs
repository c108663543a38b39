/*
 * Carries what the runtime reported about itself together with the RuntimeOptions the discoverer
 * was built with, so a handler sees both.
 */
using GalnoDex.Net.Adapter.Api;

namespace GalnoDex.Net.Adapter.PortDiscovery
{
    internal class RuntimeDiscoveredEventArgs : EventArgs
    {
        public RuntimeDiscoveredEventArgs(RuntimeDiscoveryPayload runtimeDiscoveryPayload, RuntimeOptions requestedRuntimeOptions)
        {
            RuntimeDiscoveryPayload = runtimeDiscoveryPayload;
            RequestedRuntimeOptions = requestedRuntimeOptions;
        }

        public RuntimeDiscoveryPayload RuntimeDiscoveryPayload { get; }

        public RuntimeOptions RequestedRuntimeOptions { get; }
    }
}
