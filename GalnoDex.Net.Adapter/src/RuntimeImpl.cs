/*
 * Creates its connection through the adapter factory, with itself as the state listener. It turns
 * listener callbacks into Connected and Disconnected events and completes the tasks of
 * ConnectAsync and DisconnectAsync. OnReady completes connect; OnClosed fails a pending connect
 * and completes disconnect; OnError fails a pending connect. Events are posted to the
 * synchronization context when one was given.
 */
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// A runtime connection with its own adapter factory, which creates it and holds it as the IRuntime.
/// </summary>
internal class RuntimeImpl : IRuntime, IConnectionStateListener
{
	private static readonly ILogger Logger = LogManager.GetLogger(typeof(RuntimeImpl));

	private readonly IAdapterFactory adapterFactory;
	private readonly SynchronizationContext? synchronizationContext;
	private readonly string runtimeId = Guid.NewGuid().ToString();
	private readonly IRuntimeConnection connection;
	private TaskCompletionSource? connectTaskCompletionSource;
	private TaskCompletionSource? disconnectTaskCompletionSource;

	public RuntimeImpl(IAdapterFactory adapterFactory, RuntimeOptions runtimeOptions, SynchronizationContext? synchronizationContext)
	{
		this.adapterFactory         = adapterFactory;
		this.synchronizationContext = synchronizationContext;
		RuntimeOptions              = runtimeOptions;
		adapterFactory.GetOrCreateInstance<IActionResultDispatcher>(runtimeId);
		connection = adapterFactory.GetOrCreateInstance<IRuntimeConnection>(adapterFactory, this, runtimeId);
	}

	public event EventHandler? Connected;

	public event EventHandler? Disconnected;

	public RuntimeOptions RuntimeOptions { get; }

	/// <summary>
	/// Null instead of the id while not connected.
	/// </summary>
	public string RuntimeID => IsConnected ? runtimeId : null!;

	public bool IsConnected => connection.IsConnected;

	public void RegisterService<TQueryInterface, TImplType>() => adapterFactory.RegisterService<TQueryInterface, TImplType>();

	public T GetService<T>()
	{
		try
		{
			// If this call with the factory throws InvalidOperationException, the type is created
			// again with no extra argument.
			return (T)adapterFactory.GetOrCreateInstance(typeof(T), adapterFactory);
		}
		catch (InvalidOperationException)
		{
			return (T)adapterFactory.GetOrCreateInstance(typeof(T));
		}
	}

	public async Task ConnectAsync()
	{
		// A new source is made per call; running continuations asynchronously keeps awaiting code
		// out of the listener callback that completes it.
		connectTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		connection.ConnectToVersion(RuntimeOptions);
		await connectTaskCompletionSource.Task.ConfigureAwait(false);
	}

	public Task DisconnectAsync()
	{
		if (!IsConnected)
		{
			return Task.CompletedTask;
		}
		disconnectTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// Disconnect runs on the thread pool so the task returns at once; OnClosed completes it.
		Task.Run(connection.Disconnect);
		return disconnectTaskCompletionSource.Task;
	}

	void IConnectionStateListener.OnReady()
	{
		Raise(Connected);
		connectTaskCompletionSource?.TrySetResult();
	}

	void IConnectionStateListener.OnClosed()
	{
		// TrySet calls do nothing on a finished task, so a connect that already succeeded is
		// unaffected by a later close.
		connectTaskCompletionSource?.TrySetException(new InvalidOperationException("The runtime connection closed."));
		Raise(Disconnected);
		disconnectTaskCompletionSource?.TrySetResult();
	}

	void IConnectionStateListener.OnError(string reason)
	{
		Logger.Warning($"Runtime connection error: {reason}");
		connectTaskCompletionSource?.TrySetException(new InvalidOperationException(reason));
	}

	void IConnectionStateListener.OnMessage(string message)
	{
	}

	void IConnectionStateListener.OnOutgoingMessage(string message)
	{
	}

	private void Raise(EventHandler? handler)
	{
		if (synchronizationContext != null)
		{
			synchronizationContext.Post(_ => handler?.Invoke(this, EventArgs.Empty), null);
		}
		else
		{
			handler?.Invoke(this, EventArgs.Empty);
		}
	}
}
