/*
 * Keeps a process-wide list of service overrides. Each GetRuntimeInstance call builds a fresh
 * adapter factory from a snapshot of that list and asks it for an IRuntime. Services installed
 * later affect only runtimes created afterwards.
 */
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// The entry point of the adapter: <c>RuntimeFactory.Instance.GetRuntimeInstance(options)</c>.
/// </summary>
public class RuntimeFactory : IRuntimeFactory
{
	private readonly List<(Type, Type)> installedServices = new();

	private RuntimeFactory()
	{}

	public static IRuntimeFactory Instance { get; } = new RuntimeFactory();

	public IRuntime GetRuntimeInstance(RuntimeOptions runtimeOptions) => GetRuntimeInstance(runtimeOptions, null!);

	public IRuntime GetRuntimeInstance(RuntimeOptions runtimeOptions, SynchronizationContext synchronizationContext)
	{
		IAdapterFactory adapterFactory;
		lock (installedServices)
		{
			adapterFactory = new AdapterFactoryImpl(installedServices.ToList());
		}
		return adapterFactory.GetOrCreateInstance<IRuntime>(adapterFactory, runtimeOptions, synchronizationContext);
	}

	public void InstallService(Type itf, Type impl)
	{
		lock (installedServices)
		{
			// Installing an interface again replaces its earlier implementation, so the list holds
			// at most one entry per interface.
			installedServices.RemoveAll(service => service.Item1 == itf);
			installedServices.Add((itf, impl));
		}
	}

	public IRuntimeFactory SetupLogging(ILoggingImplementation loggingImplementation)
	{
		LogManager.Manager.SetupLogging(loggingImplementation);
		return this;
	}
}
