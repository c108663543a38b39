using System;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Disposable as well as disconnectable, so owners should dispose it even after calling
    /// Disconnect.
    /// </summary>
    interface IRuntimeConnection : IDisposable
    {
        /// <summary>
        /// Whether we are currently connected or not
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Retrieve the RuntimeOptions used by the current connection for rvm services.
        /// </summary>
        RuntimeOptions RuntimeOptionsInUse { get; }

        /// <summary>
        /// If connected, which port is the connection using
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Establish a connection to the given GalnoDex Runtime version.
        /// </summary>
        void ConnectToVersion(RuntimeOptions options);


        /// <summary>
        /// Disconnect from the active GalnoDex Runtime.
        /// </summary>
        void Disconnect();
    }
}
