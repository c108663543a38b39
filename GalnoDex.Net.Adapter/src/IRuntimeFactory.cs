/*
 * Creates runtime instances from options, optionally bound to a SynchronizationContext. It also
 * installs service types and configures logging, returning the factory so calls can be chained.
 */
using System.Threading;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter
{
    public interface IRuntimeFactory
    {
        IRuntime GetRuntimeInstance(RuntimeOptions runtimeOptions);
        IRuntime GetRuntimeInstance(RuntimeOptions runtimeOptions, SynchronizationContext synchronizationContext);
        void InstallService(System.Type itf, System.Type impl);
        IRuntimeFactory SetupLogging(ILoggingImplementation loggingImplementation);
    }
}
