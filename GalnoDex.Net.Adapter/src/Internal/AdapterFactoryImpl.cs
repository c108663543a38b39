/*
 * Maps service interface types to implementation types and builds instances by reflection from
 * caller-supplied constructor arguments. CreateInstance builds a new object on every call.
 * GetOrCreateInstance caches one object per service type, and GetOrCreateKeyedInstance caches one
 * per type and key. GetInstance only returns an object already cached per type. The map starts
 * with built-in pairs; constructor extras add to it and RegisterService overwrites entries.
 */
using System.Reflection;
using GalnoDex.Net.Adapter.Analytics;
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Net.Adapter.InterApplicationBus;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Interop;
using GalnoDex.Net.Adapter.Logging;
using GalnoDex.Net.Adapter.PortDiscovery;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Simple Class Factory Implementation that supports Singletons and non singleton instances of registered services.  
/// </summary>
internal class AdapterFactoryImpl : IAdapterFactory
{
	private IEnumerable<(Type, Type)>? extraExtensionServices;

	/// <summary>
	/// Leaves the extension list null, so GetRegisteredExtensionServices returns null.
	/// </summary>
	public AdapterFactoryImpl()
	{}

	public AdapterFactoryImpl(IEnumerable<(Type, Type)>? extraExtensionServices)
	{
		this.extraExtensionServices = extraExtensionServices;
		// The sequence must not be null. Add throws ArgumentException when a pair repeats an
		// interface type already mapped, so extras can only introduce new types.
		foreach ((Type, Type) extraExtensionService in extraExtensionServices)
		{
			typeMap.Add(extraExtensionService.Item1, extraExtensionService.Item2);
		}
	}

	public Type? GetRegistration<TQuery>()
	{
		if (typeMap.TryGetValue(typeof(TQuery), out Type? registrationType))
		{
			return registrationType;
		}

		return null;
	}

	public void RegisterService<TQuery, TImpl>()
	{
		// Indexer assignment replaces any existing mapping, and an instance already cached for
		// TQuery is kept.
		typeMap[typeof(TQuery)] = typeof(TImpl);
	}

	public T? CreateInstance<T>(params object[] args) where T : class
	{
		// The cast yields null only when the implementation does not derive from T, since the call
		// below otherwise returns or throws.
		return CreateInstance(typeof(T), args) as T;
	}

	public object CreateInstance(Type serviceType, params object[] args)
	{
		if (!typeMap.TryGetValue(serviceType, out Type? implType))
		{
			throw new ArgumentException("Type " + serviceType.Name + " not registered with the factory");
		}

		try
		{
			// Non-public constructors are allowed, and the runtime types of args select the
			// constructor; with no args the parameterless constructor is used.
			object? instance = Activator.CreateInstance(implType,
			                                            BindingFlags.Public
			                                            | BindingFlags.NonPublic
			                                            | BindingFlags.Instance,
			                                            null,
			                                            args,
			                                            null);

			if (instance == null)
			{
				throw new InvalidOperationException("Unable to create type " + implType.Name + " for " + serviceType.Name);
			}

			return instance;
		}
		catch (MissingMethodException)
		{
			// No constructor matched the argument count and types, so the error is rethrown with
			// both type names.
			throw new InvalidOperationException(
				$"Unable to create type {implType.Name} for {serviceType.Name} - No matching constructor");
		}
	}

	public T GetOrCreateInstance<T>(params object[] args) where T : class
	{
		return GetOrCreateInstance(typeof(T), args) as T;
	}

	public TInstance? GetOrCreateKeyedInstance<TInstance>(object key, out bool created, params object[] args)
		where TInstance : class
	{
		var type = typeof(TInstance);

		// Each instance type gets its own key dictionary, created on first use.
		if (!keyedSingletons.TryGetValue(type, out Dictionary<object, object> dict))
		{
			dict = new Dictionary<object, object>();
			keyedSingletons.Add(type, dict);
		}

		// A cached instance is returned without using args; created tells the caller whether the
		// args were applied.
		if (dict.TryGetValue(key, out object existingInstance))
		{
			created = false;
			return existingInstance as TInstance;
		}

		// If creation throws, nothing is stored for this key.
		TInstance instance = CreateInstance(type, args) as TInstance;
		dict.Add(key, instance);
		created = true;
		return instance;
	}

	public object GetOrCreateInstance(Type serviceType, params object[] args)
	{
		// Only the first call's args are used; later calls return the cached object and ignore
		// their args.
		if (singletons.TryGetValue(serviceType, out object? instance))
		{
			return instance;
		}

		instance             = CreateInstance(serviceType, args);
		singletons[serviceType] = instance;
		return instance;
	}

	public T? GetInstance<T>() where T : class
	{
		return GetInstance(typeof(T)) as T;
	}

	public object GetInstance(Type serviceType)
	{
		if (singletons.TryGetValue(serviceType, out object? instance))
		{
			return instance;
		}

		// For a type that was never registered, typeMap[serviceType] throws KeyNotFoundException
		// before this message is built.
		throw new InvalidOperationException("No existing instance of " + typeMap[serviceType].Name + " for " +
		                                    serviceType.Name);
	}

	/// <summary>
	/// Returns only the constructor's extra pairs, not later RegisterService mappings.
	/// </summary>
	public IEnumerable<(Type, Type)>? GetRegisteredExtensionServices() => this.extraExtensionServices;

	//value field impl for IAdapterFactory instance type
	private readonly Dictionary<Type, Type> typeMap = new Dictionary<Type, Type>()
	                                                  {
		                                                  { typeof(IRuntime), typeof(RuntimeImpl) },
		                                                  { typeof(IRuntimeConnection), typeof(RuntimeConnectionImpl) },
		                                                  { typeof(INamedPipeDiscoverer), typeof(NamedPipeDiscoverer) },
		                                                  { typeof(IWindowClassDiscoverer), typeof(WindowClassDiscoverer) },
		                                                  { typeof(IRuntimeConnectionMaintainer), typeof(RuntimeConnectionMaintainer) },
		                                                  { typeof(IRuntimeConnectionStateManager), typeof(RuntimeConnectionStateManager) },
		                                                  { typeof(IWebSocket), typeof(WebSocketImpl) },
		                                                  { typeof(IRuntimeAPIMessaging), typeof(RuntimeAPIMessaging) },
		                                                  { typeof(IActionResultDispatcher), typeof(ActionResultDispatcher) },
		                                                  { typeof(IInterApplicationBus), typeof(InterApplicationBusImpl) },
		                                                  { typeof(IChannels), typeof(ChannelsImpl) },
		                                                  { typeof(IEventCallbacks), typeof(EventCallbacksImpl) },
		                                                  { typeof(IInterop), typeof(InteropImpl) },
		                                                  { typeof(IRVMServices), typeof(RVMServicesImpl) },
		                                                  { typeof(ILogManager), typeof(LogManagerImpl) },
		                                                  { typeof(IRegisterUsage), typeof(RegisterUsageImpl) }
	                                                  };

	//Value Field to Cache Singletons.
	private readonly Dictionary<Type, object>  singletons    = new Dictionary<Type, object>();
	/// <summary>
	/// Keyed instances are held apart from singletons, so GetInstance never returns them.
	/// </summary>
	private readonly Dictionary<Type, Dictionary<object, object>> keyedSingletons = new();
}
