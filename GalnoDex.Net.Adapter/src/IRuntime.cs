using System;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Obtained from IRuntimeFactory.GetRuntimeInstance. Connected fires before the ready event,
    /// and Disconnected may fire before the runtime has actually exited.
    /// </summary>
    public interface IRuntime
    {
        /// <summary>
        /// Fires after the Runtime successfully connects, but before the Runtime ready
        /// event is emitted.
        /// </summary>
        event EventHandler Connected;

        /// <summary>
        /// Fires after the Runtime disconnects from the Runtime exited event is
        /// emitted. Emitted when the runtime exits gracefully or ungracefully.
        /// </summary>
        /// <remarks>
        /// In rare cases where there may be connectivity issues between
        /// the adapter and the Runtime this event may fire prematurely. You should
        /// also register a listener against the Runtime exited event to ensure
        /// that the runtime has actually exited.
        /// </remarks>
        event EventHandler Disconnected;

        /// <summary>
        /// Gets the RuntimeOptions this instance is initialized with
        /// </summary>
        RuntimeOptions RuntimeOptions { get; }

        /// <summary>
        /// Gets the runtime ID once connected or <see langword="null"/> otherwise
        /// </summary>
        string RuntimeID { get; }

        /// <summary>
        /// Gets whether this instance is connected or not
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Registers an <see cref="IAPIService"/> for the given interface with the given implementation type, replacing a previous
        /// registration with the same interface if present.
        /// </summary>
        /// <typeparam name="TQueryInterface">The interface type to register the implementation type against</typeparam>
        /// <typeparam name="TImplType">The implementing type. A new instance of this type will be created by the framework at the time of API service requests</typeparam>
        void RegisterService<TQueryInterface, TImplType>();

        /// <summary>
        /// Gets an instance of the service implementation registered under this interface type
        /// </summary>
        /// <typeparam name="T">The type for which to request an instance</typeparam>
        /// <returns>The service instance, with all dependencies resolved</returns>
        T GetService<T>();

        /// <summary>
        /// Connect to the session's runtime using the RuntimeOptions specified when creating this instance
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/></returns>
        Task ConnectAsync();

        /// <summary>
        /// Disconnect from the session's runtime
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/></returns>
        Task DisconnectAsync();
    }
}
