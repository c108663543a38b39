/*
 * Runs the connect and disconnect sequences of a runtime connection against a shared state
 * manager, using comms actions supplied to Start. Start runs Connect on the thread pool: it waits
 * while Initializing, sets Connecting, opens comms, then waits until another party moves the state
 * out of Connecting and fails unless it is Connected. When the state later leaves Connected,
 * OnConnectionStateChanged closes comms, waits out Closing, reports the close and cleans up. Start
 * must have stored the actions before the state leaves Connected, because the handler calls them.
 */
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter
{
    internal class RuntimeConnectionMaintainer : IRuntimeConnectionMaintainer
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RuntimeConnectionMaintainer));

        private Thread? connectionMainThread = null;
        private Action? openComms;
        private Action? closeComms;
        private readonly IAdapterFactory adapterFactory;
        private readonly IRuntimeConnectionStateManager connectionStateManager;
        private readonly Action onClosed;
        private readonly Action<String> onError;
        private Action? cleanupComms;
        private Timer? connectionTimer;

        public RuntimeConnectionMaintainer(IAdapterFactory adapterFactory, IRuntimeConnectionStateManager connectionStateManager, Action onClosed, Action<string> onError)
        {
            this.adapterFactory = adapterFactory;
            this.connectionStateManager = connectionStateManager;
            this.onClosed = onClosed;
            this.onError = onError;
            this.connectionStateManager.StateChanged += OnConnectionStateChanged;
        }

        private void OnConnectionStateChanged(object? sender, RuntimeConnectionStateChangedEventArgs e)
        {
            // Only transitions out of Connected start a teardown; failures while connecting are
            // handled in Connect.
            if (e.PreviousState != RuntimeConnectionState.Connected) return;

            try
            {
                // Reaching Uninitialized straight from Connected is reported as an unexpected
                // close before the normal teardown.
                if (RuntimeConnectionState.Uninitialized == connectionStateManager.State)
                {
                    onError("Runtime connection closed unexpectedly.");
                }
                closeComms();
                // Blocks until closeComms or the socket's Closed event moves the state past
                // Closing.
                connectionStateManager.WaitWhilstState(RuntimeConnectionState.Closing);
                Logger.Information($"Connect ending");
                this.onClosed();
            }
            catch (Exception ex)
            {
                String error = $"Fatal Error in ${nameof(Connect)} after connection disconnection :\n" + $"${ex}";
                Logger.Information(error);
                this.onError(error);
                return;
            }
            finally
            {
                // Comms are cleaned up on every path, including after an error.
                this.cleanupComms();
            }
        }

        public void Start(Action openComms, Action closeComms, Action cleanupComms, int connectionTimeoutMs = RuntimeOptions.DefaultRuntimeConnectTimeoutMs)
        {
            this.openComms = openComms;
            this.closeComms = closeComms;
            this.cleanupComms = cleanupComms;
            TimeSpan connectionTimeout = TimeSpan.FromMilliseconds(connectionTimeoutMs);
            // WaitAsync stops waiting after the timeout, e.g. 5000 ms, and faults the continuation
            // with a TimeoutException while Connect keeps running; because Connect catches its own
            // errors, a fault here normally means the timeout was hit. The continuation reports it
            // and sets the state to Closed.
            Task.Run(Connect).WaitAsync(connectionTimeout).ContinueWith(t =>
            {
                if (!t.IsFaulted)
                {
                    return;
                }
                String errorMessage = t.Exception?.InnerException?.Message ?? "Unknown error";
                Logger.Information("Error connecting to GalnoDex Runtime: " + errorMessage);
                this.onError(errorMessage);
                this.connectionStateManager.TrySetState(RuntimeConnectionState.Closed);
            });
        }

        private void Connect()
        {
            try
            {
                Logger.Information($"Connect starting...");
                connectionStateManager.WaitWhilstState(RuntimeConnectionState.Initializing);

                // Attempt to connect to the desktop runtime.
                if (connectionStateManager.TrySetState(RuntimeConnectionState.Connecting))
                {
                    openComms();
                }
                // connected can be set by callback during above step
                connectionStateManager.WaitWhilstState(RuntimeConnectionState.Connecting);
                if (connectionStateManager.State != RuntimeConnectionState.Connected)
                {
                    throw new InvalidOperationException("Unable to connect");
                }
            }
            catch (Exception ex)
            {
                String error = $"Fatal Error in ${nameof(Connect)}:\n" + $"${ex}";
                Logger.Information(error);
                this.onError(error);
                this.cleanupComms();
                return;
            }
        }

    }

    /// <summary>
    /// Carries the state before and after one transition; the maintainer reads PreviousState to
    /// detect leaving Connected.
    /// </summary>
    internal sealed class RuntimeConnectionStateChangedEventArgs : EventArgs
    {
        public RuntimeConnectionStateChangedEventArgs(
           RuntimeConnectionState previousState, RuntimeConnectionState currentState)
        {
            this.PreviousState = previousState;
            this.CurrentState = currentState;
        }

        public RuntimeConnectionState PreviousState { get; }

        public RuntimeConnectionState CurrentState { get; }
    }
}
