/*
 * Starts upkeep of a runtime connection from open, close and cleanup callbacks, with a default
 * timeout.
 */
using System;

namespace GalnoDex.Net.Adapter
{
    interface IRuntimeConnectionMaintainer
    {
        void Start(Action openComms, Action closeComms, Action cleanupComms, int connectionTimeoutMs = RuntimeOptions.DefaultRuntimeConnectTimeoutMs);
    }
}
