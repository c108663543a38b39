namespace GalnoDex.Net.Adapter.InterApplicationBus
{
    public interface IInterApplicationBus
    {
        /// <summary>
        /// Used together with a callback key, so added and removed watchers on the same key stay
        /// apart.
        /// </summary>
        enum SubscriptionChangeType
        {
            SubscriberAdded,
            SubscriberRemoved
        }

        /// <summary>
        /// Listeners get the subscriber uuid and topic for every subscriber the runtime reports.
        /// </summary>
        void AddSubscribeListener(InterAppSubscriptionListener listener);

        void AddUnsubscribeListener(InterAppSubscriptionListener listener);

        void RemoveSubscribeListener(InterAppSubscriptionListener listener);

        void RemoveUnsubscribeListener(InterAppSubscriptionListener listener);

        void Publish(string topic, object message);

        /// <summary>
        /// Without a sender, every sender's messages on the topic are received.
        /// </summary>
        void Subscribe(string topic, InterAppMessageHandler listener);

        void Subscribe(string senderUuid, string topic, InterAppMessageHandler listener);

        void Subscribe(string senderUuid, string sourceWindowName, string topic, InterAppMessageHandler listener);

        void Unsubscribe(string topic, InterAppMessageHandler listener);

        void Unsubscribe(string senderUuid, string topic, InterAppMessageHandler listener);

        void Unsubscribe(string senderUuid, string sourceWindowName, string topic, InterAppMessageHandler listener);
    }
}
