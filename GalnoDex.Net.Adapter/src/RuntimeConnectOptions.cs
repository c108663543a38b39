using System;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Values are powers of two and may be combined, e.g. DirectLaunch | NonPersistent = 5.
    /// </summary>
    [Flags]
    public enum RuntimeConnectOptions
    {
        /// <summary>Connect to the runtime without launching it through the RVM.</summary>
        DirectLaunch = 1 << 0,

        /// <summary>The runtime is started by someone else, on a known port.</summary>
        UseExternal = 1 << 1,

        /// <summary>Ask the runtime not to load this connection's history.</summary>
        NonPersistent = 1 << 2
    }
}
