/*
 * Lets a discoverer add its command-line argument, then report the runtime by event.
 */
namespace GalnoDex.Net.Adapter.PortDiscovery
{
    internal interface INamedPipeDiscoverer
    {
        event EventHandler<RuntimeDiscoveredEventArgs> RuntimeDiscovered;

        string UpdateRuntimeArguments(string arguments);

        void DiscoverRuntime();
    }
}
