/*
 * Runs queued actions one at a time, in the order they were added, on a single long-running task.
 * Start must run before QueueAction because it creates the token, queue and task. Before Start the
 * queue is null, so queued actions are silently dropped. Stop cancels the token and waits for the
 * loop to end.
 */
using System.Collections.Concurrent;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Implementation of queued dispatching all actions on own thread
/// </summary>
internal sealed class ActionDispatcher : IDisposable
{
	public ActionDispatcher(string dispatchThreadName)
	{
		this.dispatchThreadName = dispatchThreadName;
	}

	public void Start()
	{
		tokenSource = new CancellationTokenSource();
		cancelToken = tokenSource.Token;
		actionQueue = new BlockingCollection<Action>(new ConcurrentQueue<Action>());
		dispatchTask = Task.Factory.StartNew(DispatchThread,
		                                     cancelToken,
		                                     TaskCreationOptions.LongRunning,
		                                     TaskScheduler.Default);
	}

	public void Stop()
	{
		tokenSource.Cancel();
		// Wait gives up after 2000 ms without throwing, so Stop can return while an action is
		// still running.
		dispatchTask.Wait(2000);
	}

	public void QueueAction(Action action)
	{
		actionQueue?.Add(action);
	}

	public void InvokeAction(Action action)
	{
		QueueAction(action);
	}

	private void DispatchThread()
	{
		Logger.Debug("Starting Dispatch Thread for " + dispatchThreadName);
		while (!cancelToken.IsCancellationRequested)
		{
			try
			{
				// Take blocks until an action arrives, and throws OperationCanceledException once
				// the token is cancelled, which ends the loop.
				Action a = actionQueue.Take(cancelToken);
				Logger.Debug($"Dispatch on {dispatchThreadName} Remaining {actionQueue.Count}");
				a();
			}
			catch (OperationCanceledException)
			{
				Logger.Debug($"Dispatch Thread for {dispatchThreadName} cancelled");
				break;
			}
			catch (Exception e)
			{
				// Any other exception from an action is logged and the loop goes on, so one
				// failing action does not stop later ones.
				Logger.Error($"Dispatch on {dispatchThreadName} failed: {e}");
			}
		}

		Logger.Debug("Stopping Dispatch Thread for " + dispatchThreadName);
	}

	#region IDisposable support
	private bool disposedValue;

	private void Dispose(bool disposing)
	{
		if (!disposedValue)
		{
			if (disposing)
			{
				Stop();
			}

			disposedValue = true;
		}
	}

	public void Dispose()
	{
		Dispose(true);
	}
	#endregion

	private CancellationTokenSource    tokenSource;
	private CancellationToken          cancelToken;
	private BlockingCollection<Action> actionQueue;
	private Task                       dispatchTask;
	private string                     dispatchThreadName;
	private static readonly ILogger Logger = LogManager.GetLogger(typeof(ActionDispatcher));
}
