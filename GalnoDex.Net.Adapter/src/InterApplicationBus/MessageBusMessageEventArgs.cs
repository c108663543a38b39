using GalnoDex.Net.Adapter.Interfaces;
using System;
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.InterApplicationBus
{
    /// <summary>
    /// Provides the information pertaining to the message that is being receives over the Inter-Application MessageBus.
    /// </summary>
    /// <typeparam name="TMessage">The type of object that is to be the message contents.</typeparam>
    [ExcludeFromCodeCoverage]
    public class MessageBusMessageEventArgs<TMessage> : EventArgs
    {
        /// <summary>
        /// Arguments are stored as given with no null or empty check, so handlers must allow for a
        /// null source, destination, topic or message.
        /// </summary>
        public MessageBusMessageEventArgs(IGalnodexEntity source, IGalnodexEntity destination, string topic, TMessage message)
        {
            Topic = topic;
            Source = source;
            Destination = destination;
            Message = message;
        }

        /// <summary>
        /// Setters are protected: handlers cannot reassign these values, but derived event args
        /// can.
        /// </summary>
        public IGalnodexEntity Source { get; protected set; }

        public IGalnodexEntity Destination { get; protected set; }

        public string Topic { get; protected set; }

        public TMessage Message { get; protected set; }
    }

    /// <summary>
    /// Provides the information pertaining to a subscription change on the Inter-Application MessageBus.
    /// </summary>
    public class MessageBusSubscriptionEventArgs : EventArgs
    {
        /// <summary>
        /// As with the message args, nothing is validated here.
        /// </summary>
        public MessageBusSubscriptionEventArgs(IGalnodexEntity subscriber, IGalnodexEntity subscription, string topic)
        {
            Subscriber = subscriber;
            Subscription = subscription;
            Topic = topic;
        }

        public IGalnodexEntity Subscriber { get; protected set; }

        public IGalnodexEntity Subscription { get; protected set; }

        public string Topic { get; protected set; }
    }
}
