using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter
{
    /// <summary>Class representing a wrapper around an EventHandler.</summary>
    /// <remarks>Exists to subscribe to events over the websocket and remove/resubscribe them.</remarks>
    /// <typeparam name="TEventArgs">A subclass of EventArgs used to track the events.</typeparam>
    [ExcludeFromCodeCoverage]
    internal class MappedEvent<TEventArgs> : IDisposable
        where TEventArgs : EventArgs
    {
        /// <summary>
        /// True while EventListener is registered with eventCallbacks; it keeps the callback from
        /// being added or removed twice.
        /// </summary>
        private bool _subscribed = false;

        private EventHandler<TEventArgs>? _eventHandlers = null;

        private readonly IAdapterFactory adapterFactory;
        private readonly string eventTopic;
        private readonly string uuid;
        private readonly string name;
        private readonly object sender;
        private readonly IRuntime runtime;
        private readonly IEventCallbacks eventCallbacks;


        /// <summary>Initializes a new instance of the MappedEvent class.</summary>
        /// <param name="adapterFactory">Factory to create new instances.</param>
        /// <param name="eventTopic">The topic that's used to subscribe to events.</param>
        /// <param name="uuid">The UUID of the parent entity to subscribe to.</param>
        /// <param name="name">The name of the window to subscribe to.</param>
        /// <param name="sender">The custom object to use as the event source.</param>
        /// <param name="eventType">The event type to subscribe to.</param>
        public MappedEvent(IAdapterFactory adapterFactory, string eventTopic, string uuid, string name, object sender, string eventType)
        {
            this.adapterFactory = adapterFactory;
            this.eventTopic = eventTopic;
            this.uuid = uuid;
            this.name = name;
            this.sender = sender;
            // Both services come from the factory once; the runtime is kept so Dispose can detach
            // the Connected and Disconnected handlers.
            runtime = adapterFactory.GetInstance<IRuntime>();
            eventCallbacks = adapterFactory.GetInstance<IEventCallbacks>();
            EventType = eventType;
            // Subscriptions follow the connection: they are added again on connect and dropped on
            // disconnect.
            runtime.Connected += DesktopConnection_Connected;
            runtime.Disconnected += DesktopConnection_Disconnected;
        }

        /// <summary>Raised when a mapped event happens.</summary>
        public event EventHandler<TEventArgs>? Value
        {
            // The first handler subscribes at once if the runtime is connected; otherwise
            // Connected subscribes later.
            add { _eventHandlers += value; SubscribeIfNeeded(); }

            // The subscription is removed only after the last handler is gone.
            remove { _eventHandlers -= value; UnsubscribeIfNeeded(); }
        }

        public string EventType
        {
            get;
            protected set;
        }

        void SubscribeIfNeeded()
        {
            // All three must hold: no subscription while offline, without handlers, or a second
            // time.
            if (runtime.IsConnected && _eventHandlers != null && !_subscribed)
            {
                Subscribe();
            }
        }

        void UnsubscribeIfNeeded()
        {
            if (_eventHandlers == null && _subscribed)
            {
                Unsubscribe();
            }
        }

        /// <summary>
        /// EventListener is passed as the callback here and in Unsubscribe; delegates from the same
        /// method group compare equal, so the removal matches the add.
        /// </summary>
        void Subscribe()
        {
            eventCallbacks.AddMappedEventCallback(eventTopic, uuid, name, EventType, EventListener);
            _subscribed = true;
        }

        void Unsubscribe()
        {
            eventCallbacks.RemoveMappedEventCallback(eventTopic, uuid, name, EventType, EventListener);
            _subscribed = false;
        }

        /// <summary>
        /// Each payload is converted to TEventArgs, and the sender given to the constructor is the
        /// event source, not the runtime.
        /// </summary>
        private void EventListener(JsonNode payload)
        {
            var typedJsonObject = JsonUtils.FromNode<TEventArgs>(payload);
            _eventHandlers?.Invoke(sender, typedJsonObject);
        }

        /// <summary>
        /// A reconnect restores the subscription if handlers are still attached.
        /// </summary>
        private void DesktopConnection_Connected(object? sender, EventArgs e)
        {
            SubscribeIfNeeded();
        }

        private void DesktopConnection_Disconnected(object? sender, EventArgs e)
        {
            // Handlers are kept, so the next Connected subscribes again.
            Unsubscribe();
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Handlers are cleared first so that UnsubscribeIfNeeded removes a live
                // subscription.
                _eventHandlers = null;
                UnsubscribeIfNeeded();
                _subscribed = false;
                // Detaching here keeps the runtime from calling back into a disposed instance.
                runtime.Connected -= DesktopConnection_Connected;
                runtime.Disconnected -= DesktopConnection_Disconnected;

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        ~MappedEvent()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
