/*
 * Tracks runtime connection state. Callers can attempt transitions, block while a given state
 * holds, lock on SyncRoot, and observe changes.
 */
using System;

namespace GalnoDex.Net.Adapter
{
    interface IRuntimeConnectionStateManager : IDisposable
    {
        RuntimeConnectionState State { get; }

        object SyncRoot { get; }

        bool TrySetState(RuntimeConnectionState state);

        void WaitWhilstState(RuntimeConnectionState state);

        event EventHandler<RuntimeConnectionStateChangedEventArgs> StateChanged;
    }
}
