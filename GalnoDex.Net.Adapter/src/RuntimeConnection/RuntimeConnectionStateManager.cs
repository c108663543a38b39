namespace GalnoDex.Net.Adapter;

/// <summary>
/// Holds the state of a runtime connection and lets threads wait on it.
/// Uninitialized, Initializing, Initialized, Connecting, Connected and Closing follow each other in turn;
/// Closing may also come while Connecting. Closed may come from any other state and leaves the
/// connection Uninitialized, ready for a new one.
/// </summary>
internal class RuntimeConnectionStateManager : IRuntimeConnectionStateManager
{
	private RuntimeConnectionState state = RuntimeConnectionState.Uninitialized;

	public RuntimeConnectionStateManager()
	{}

	public event EventHandler<RuntimeConnectionStateChangedEventArgs>? StateChanged;

	public RuntimeConnectionState State
	{
		get
		{
			lock (SyncRoot)
			{
				return state;
			}
		}
	}

	public object SyncRoot { get; } = new object();

	public bool TrySetState(RuntimeConnectionState newState)
	{
		RuntimeConnectionState previous;
		// Closed is checked as requested, but it is stored and passed to StateChanged as
		// Uninitialized.
		var current = newState == RuntimeConnectionState.Closed ? RuntimeConnectionState.Uninitialized : newState;
		lock (SyncRoot)
		{
			previous = state;
			if (!IsAllowed(previous, newState))
			{
				return false;
			}
			state = current;
			// Wakes every WaitWhilstState caller so each rechecks the state.
			Monitor.PulseAll(SyncRoot);
		}
		// Raised outside the lock, so other threads are not held up by handlers; with concurrent
		// callers, events may arrive out of order.
		StateChanged?.Invoke(this, new RuntimeConnectionStateChangedEventArgs(previous, current));
		return true;
	}

	public void WaitWhilstState(RuntimeConnectionState waitState)
	{
		lock (SyncRoot)
		{
			// Returns at once if the state already differs; after Dispose, no call blocks.
			while (state == waitState && !disposed)
			{
				Monitor.Wait(SyncRoot);
			}
		}
	}

	/// <summary>
	/// Closed is refused only from Uninitialized, so a second close in a row returns false.
	/// </summary>
	private static bool IsAllowed(RuntimeConnectionState from, RuntimeConnectionState to) => to switch
	{
		RuntimeConnectionState.Initializing => from == RuntimeConnectionState.Uninitialized,
		RuntimeConnectionState.Initialized => from == RuntimeConnectionState.Initializing,
		RuntimeConnectionState.Connecting => from == RuntimeConnectionState.Initialized,
		RuntimeConnectionState.Connected => from == RuntimeConnectionState.Connecting,
		RuntimeConnectionState.Closing => from is RuntimeConnectionState.Connecting or RuntimeConnectionState.Connected,
		RuntimeConnectionState.Closed => from != RuntimeConnectionState.Uninitialized,
		_ => false
	};

	private bool disposed;

	public void Dispose()
	{
		lock (SyncRoot)
		{
			disposed = true;
			// Releases waiters that would otherwise block forever.
			Monitor.PulseAll(SyncRoot);
		}
	}
}
