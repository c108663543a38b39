/*
 * Gives each event name its own MappedEvent, created on the first add or remove for that name and
 * cached. Every handler for a name therefore shares one MappedEvent, built with this mapper's
 * topic, uuid, name and sender. Enum keys are converted to names through their EnumMember
 * attribute. Disposing disposes each cached MappedEvent and clears the cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    internal class EventMapper : IDisposable
    {
        private readonly IAdapterFactory adapterFactory;
        private bool disposedValue;
        /// <summary>
        /// Values are stored as IDisposable so that one dictionary can hold MappedEvent instances
        /// of different argument types; they are cast back on lookup.
        /// </summary>
        private readonly Dictionary<string, IDisposable> events = new();

        public EventMapper(IAdapterFactory adapterFactory, object sender, string eventTopic, string uuid, string name)
        {
            this.adapterFactory = adapterFactory;
            Sender = sender;
            EventTopic = eventTopic;
            Uuid = uuid;
            Name = name;
        }

        public object Sender { get; protected set; }
        public string EventTopic { get; protected set; }
        public string Uuid { get; protected set; }
        public string Name { get; protected set; }

        public void Add<TEventArgs>(Enum eventKey, EventHandler<TEventArgs> value) where TEventArgs : EventArgs
        {
            var key = GetEventName(eventKey);
            // Subscribes through the MappedEvent's Value event, so the MappedEvent decides what
            // happens when the first handler is attached.
            GetMappedEvent<TEventArgs>(key).Value += value;
        }

        public void Add<TEventArgs>(string eventKey, EventHandler<TEventArgs> value) where TEventArgs : EventArgs => GetMappedEvent<TEventArgs>(eventKey).Value += value;

        public void Remove<TEventArgs>(Enum eventKey, EventHandler<TEventArgs> value) where TEventArgs : EventArgs
        {
            var key = GetEventName(eventKey);
            GetMappedEvent<TEventArgs>(key).Value -= value;
        }

        /// <summary>
        /// Removing from a name that was never added still creates and caches a MappedEvent for it.
        /// </summary>
        public void Remove<TEventArgs>(string eventKey, EventHandler<TEventArgs> value) where TEventArgs : EventArgs => GetMappedEvent<TEventArgs>(eventKey).Value -= value;

        private MappedEvent<TEventArgs> GetMappedEvent<TEventArgs>(string eventKey) where TEventArgs : EventArgs
        {
            if (!events.TryGetValue(eventKey, out var mappedEvent))
            {
                mappedEvent = new MappedEvent<TEventArgs>(adapterFactory, EventTopic, Uuid, Name, Sender, eventKey);
                events[eventKey] = mappedEvent;
            }

            // Every use of one name must use the same TEventArgs; a different type for a cached
            // name fails this cast with InvalidCastException.
            return (MappedEvent<TEventArgs>)mappedEvent;
        }

        private static string GetEventName(Enum eventType)
        {
            // Finds the enum field by its name, for example ChannelEventType.Created gives the
            // field "Created", and reads the attribute from it.
            var memberInfo = eventType.GetType().GetMember(eventType.ToString());
            var attributes = memberInfo[0].GetCustomAttributes(typeof(EnumMemberAttribute), true);

            // Enum members without an EnumMember attribute cannot be mapped, so they are rejected
            // rather than falling back to the member name.
            if (attributes.Length == 0)
            {
                throw new InvalidOperationException($"Enum value does not have corresponding EnumMemberAttribute declared.");
            }

            return ((EnumMemberAttribute)attributes[0]).Value!;
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    foreach (var devent in events.Values)
                    {
                        devent.Dispose();
                    }
                }

                // The cache is cleared on either path, but the MappedEvent instances are disposed
                // only when disposing is true.
                events.Clear();

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }
}
