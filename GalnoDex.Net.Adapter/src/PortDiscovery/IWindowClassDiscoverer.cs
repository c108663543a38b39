/*
 * Same members as the pipe discoverer: amend runtime arguments, discover, raise RuntimeDiscovered.
 */
namespace GalnoDex.Net.Adapter.PortDiscovery
{
    internal interface IWindowClassDiscoverer
    {
        event EventHandler<RuntimeDiscoveredEventArgs> RuntimeDiscovered;

        string UpdateRuntimeArguments(string arguments);

        void DiscoverRuntime();
    }
}
