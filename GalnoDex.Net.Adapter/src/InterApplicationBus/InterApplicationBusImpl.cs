/*
 * Connects an in-process publish/subscribe API to the runtime's message bus. Publish sends its
 * payload straight out. Subscribe and Unsubscribe keep a handler delegate per key built from
 * sender uuid, optional window name and topic, and they message the runtime only when a key gains
 * its first handler or loses its last. The constructor registers handlers for three incoming
 * runtime actions. Each handler deserializes its payload and queues the remaining work on a
 * dedicated dispatcher. That work gathers the delegates under every key that could match and
 * invokes them together. Separate locks guard the untyped-handler, typed-handler and monitor maps.
 */
using System;
using System.Collections.Generic;
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace GalnoDex.Net.Adapter.InterApplicationBus
{
    internal class InterApplicationBusImpl : IInterApplicationBus, IAPIService
    {
        /// <summary>
        /// Multicast delegates raised after the monitor callbacks for each subscriber-added or
        /// subscriber-removed action; they receive only the subscriber uuid and topic.
        /// </summary>
        private InterAppSubscriptionListener subscribeCallbacks;
        private InterAppSubscriptionListener unsubscribeCallbacks;

        private readonly IRuntimeAPIMessaging runtimeAPIMessaging;

        // Concurrency Locks
        private readonly ActionDispatcher messageBusDispatcher;
        /// <summary>
        /// Guards subscriptionCallbackMap and is held while subscribe and unsubscribe payloads are
        /// sent, so the map and what the runtime was told change together for a key.
        /// </summary>
        private readonly object subscriptionAccessLock = new object();
        /// <summary>
        /// Maps a GenerateCallbackKey string to the combined handler delegate for that key; an
        /// entry exists only while at least one handler remains, and that is what decides when
        /// payloads go to the runtime.
        /// </summary>
        private readonly Dictionary<string, InterAppMessageHandler> subscriptionCallbackMap = new Dictionary<string, InterAppMessageHandler>();


        #region Typed IMessageBusSubscription

        private readonly object typedSubscriptionAccessLock = new object();
        private readonly Dictionary<Tuple<string, Type>, IMessageBusSubscription> typedSubscriptions = new Dictionary<Tuple<string, Type>, IMessageBusSubscription>();
        /// <summary>
        /// Looked up by ProcessMessage with the same keys as subscriptionCallbackMap; its callbacks
        /// receive the whole ProcessMessagePayload rather than a JsonElement.
        /// </summary>
        private readonly Dictionary<string, Action<ProcessMessagePayload>> typedSubscriptionCallbackMap = new Dictionary<string, Action<ProcessMessagePayload>>();

        #endregion

        #region IMessageBusSubscriptionMonitor

        private readonly object subscriptionMonitorAccessLock = new object();
        private readonly Dictionary<string, IMessageBusSubscriptionMonitor> subscriptionMonitors = new Dictionary<string, IMessageBusSubscriptionMonitor>();
        /// <summary>
        /// Keyed by callback key plus change type, so one key can hold separate callbacks for added
        /// and removed subscribers.
        /// </summary>
        private readonly Dictionary<Tuple<string, IInterApplicationBus.SubscriptionChangeType>, Action<SubscriberChangedPayload>> subscriptionMonitorCallbackMap = new Dictionary<Tuple<string, IInterApplicationBus.SubscriptionChangeType>, Action<SubscriberChangedPayload>>();

        #endregion

        public InterApplicationBusImpl(IAdapterFactory adapterFactory, IRuntimeAPIMessaging runtimeAPIMessaging)
        {
            this.runtimeAPIMessaging = runtimeAPIMessaging;

            // Created and started before the action handlers below are registered, because each of
            // those handlers hands its work to this dispatcher.
            messageBusDispatcher = new ActionDispatcher(nameof(InterApplicationBusImpl) + ":MessageBusDispatcher");
            messageBusDispatcher.Start();

            var actionResultDispatcher = adapterFactory.GetInstance<IActionResultDispatcher>();

            // Routes the three runtime action names to the handlers below; the handlers ignore
            // actionName and raw and use only payload.
            actionResultDispatcher.RegisterActionHandler("process-message", typeof(InterApplicationBusImpl), ProcessMessageBusMessage);
            actionResultDispatcher.RegisterActionHandler("subscriber-added", typeof(InterApplicationBusImpl), ProcessSubscriberAdded);
            actionResultDispatcher.RegisterActionHandler("subscriber-removed", typeof(InterApplicationBusImpl), ProcessSubscriberRemoved);
        }

        public void AddSubscribeListener(InterAppSubscriptionListener listener)
        {
            subscribeCallbacks += listener;
        }

        public void AddUnsubscribeListener(InterAppSubscriptionListener listener)
        {
            unsubscribeCallbacks += listener;
        }

        public void RemoveSubscribeListener(InterAppSubscriptionListener listener)
        {
            // Delegate subtraction removes the last matching entry, so a listener added twice
            // stays registered until it is removed twice.
            subscribeCallbacks -= listener;
        }

        public void RemoveUnsubscribeListener(InterAppSubscriptionListener listener)
        {
            unsubscribeCallbacks -= listener;
        }

        public void Publish(string topic, object message)
        {
            var payload = new PublishMessagePayload
            {
                Topic = topic,
                Message = message
            };

            // Sent directly; this method does not look at local subscriptions.
            runtimeAPIMessaging.SendPayload(payload);
        }

        public void Subscribe(string topic, InterAppMessageHandler listener)
        {
            Subscribe("*", null, topic, listener);
        }

        public void Subscribe(string senderUuid, string topic, InterAppMessageHandler listener)
        {
            Subscribe(senderUuid, null, topic, listener);
        }

        public void Subscribe(string senderUuid, string sourceWindowName, string topic, InterAppMessageHandler listener)
        {
            // For example, sender "app1", window "main" and topic "prices" give
            // "app1:main/prices"; with no window the key is "app1/prices".
            var callbackKey = GenerateCallbackKey(senderUuid, sourceWindowName, topic);

            lock (subscriptionAccessLock)
            {
                // Later handlers for an existing key only join its delegate; the runtime is told
                // once per key, on the first handler.
                if (subscriptionCallbackMap.TryGetValue(callbackKey, out InterAppMessageHandler _listeners))
                {
                    subscriptionCallbackMap[callbackKey] = (_listeners + listener);
                }
                else
                {
                    subscriptionCallbackMap.Add(callbackKey, listener);

                    var payload = new SubscribeMessagePayload
                    {
                        SourceUuid = senderUuid,
                        SourceWindowName = sourceWindowName,
                        Topic = topic
                    };

                    // Sent while the lock is held, so a concurrent Unsubscribe for the same key
                    // cannot send its payload between this map change and this send.
                    runtimeAPIMessaging.SendPayload(payload);
                }
            }
        }

        public void Unsubscribe(string topic, InterAppMessageHandler listener)
        {
            Unsubscribe("*", null, topic, listener);
        }

        public void Unsubscribe(string senderUuid, string topic, InterAppMessageHandler listener)
        {
            Unsubscribe(senderUuid, null, topic, listener);
        }

        public void Unsubscribe(string senderUuid, string sourceWindowName, string topic, InterAppMessageHandler listener)
        {
            var callbackKey = GenerateCallbackKey(senderUuid, sourceWindowName, topic);

            lock (subscriptionAccessLock)
            {
                if (subscriptionCallbackMap.TryGetValue(callbackKey, out InterAppMessageHandler _listeners))
                {
                    // If the listener was never part of the delegate, subtraction returns it
                    // unchanged and the entry is rewritten as it was.
                    var newValue = (_listeners - listener);

                    if (newValue != null)
                    {
                        subscriptionCallbackMap[callbackKey] = newValue;
                    }
                    else
                    {
                        // Last handler removed: the key is dropped and the runtime unsubscribed,
                        // mirroring the first-handler rule in Subscribe.
                        subscriptionCallbackMap.Remove(callbackKey);

                        var payload = new UnsubscribeMessagePayload
                        {
                            SourceUuid = senderUuid,
                            SourceWindowName = sourceWindowName,
                            Topic = topic
                        };

                        runtimeAPIMessaging.SendPayload(payload);
                    }
                }
            }
        }

        private void DispatchMessageToCallbacks(string sourceUuid, string topic, string sourceWindowName, System.Text.Json.JsonElement message)
        {
            var callbackKeys = GenerateCallbackKeys(sourceUuid, sourceWindowName, topic);
            InterAppMessageHandler dispatchCallbacks = null;

            // Make a pass through all possible callback keys and combine all available delegates
            lock (subscriptionAccessLock)
            {
                foreach (var key in callbackKeys)
                {
                    if (subscriptionCallbackMap.TryGetValue(key, out var callback))
                    {
                        dispatchCallbacks += callback;
                    }
                }
            }

            // Invoke the combined delegates
            dispatchCallbacks?.Invoke(sourceUuid, topic, message);
        }

        /// <summary>
        /// Uses the same key matching as DispatchMessageToCallbacks, but reads
        /// typedSubscriptionCallbackMap under its own lock and passes the full payload.
        /// </summary>
        private void ProcessMessage(ProcessMessagePayload processMessagePayload)
        {
            var callbackKeys = GenerateCallbackKeys(processMessagePayload.SourceUuid, processMessagePayload.SourceWindowName, processMessagePayload.Topic);
            Action<ProcessMessagePayload> dispatchResultCallback = null;

            // Make a pass through all possible callback keys and combine all available delegates
            lock (typedSubscriptionAccessLock)
            {
                foreach (var key in callbackKeys)
                {
                    if (typedSubscriptionCallbackMap.TryGetValue(key, out Action<ProcessMessagePayload> callback))
                    {
                        dispatchResultCallback += callback;
                    }
                }
            }

            // Invoke the combined delegates
            dispatchResultCallback?.Invoke(processMessagePayload);
        }

        private void NotifySubscriberChanged(SubscriberChangedPayload subscriberChangedPayload, IInterApplicationBus.SubscriptionChangeType changeType)
        {
            // anyTopic is true so that monitors keyed without a topic also match; each key is then
            // paired with changeType for the lookup.
            var callbackKeys = GenerateCallbackKeys(subscriberChangedPayload.SubscriberUuid, subscriberChangedPayload.SubscriberName, subscriberChangedPayload.Topic, true);
            Action<SubscriberChangedPayload> dispatchResultCallback = null;

            // Make a pass through all possible callback keys and combine all available delegates
            lock (subscriptionMonitorAccessLock)
            {
                foreach (var key in callbackKeys)
                {
                    var tupleKey = new Tuple<string, IInterApplicationBus.SubscriptionChangeType>(key, changeType);
                    if (subscriptionMonitorCallbackMap.TryGetValue(tupleKey, out Action<SubscriberChangedPayload> eventCallback))
                    {
                        dispatchResultCallback += eventCallback;
                    }
                }
            }

            // Invoke the combined delegates
            dispatchResultCallback?.Invoke(subscriberChangedPayload);
        }

        private void ProcessMessageBusMessage(string actionName, JsonNode payload, JsonNode raw)
        {
            // Deserialized on the calling thread before queueing; if deserialization throws,
            // nothing is queued.
            var messagePayload = JsonSerializer.Deserialize<ProcessMessagePayload>(payload);

            messageBusDispatcher.InvokeAction(() => {

                // Typed callbacks run before untyped ones; Message is re-serialized to a
                // JsonElement for the untyped handler signature.
                ProcessMessage(messagePayload);
                var jsonElement = JsonSerializer.SerializeToElement(messagePayload.Message);
                DispatchMessageToCallbacks(messagePayload.SourceUuid, messagePayload.Topic, messagePayload.SourceWindowName, jsonElement);

            });
        }

        private void ProcessSubscriberAdded(string actionName, JsonNode payload, JsonNode raw)
        {
            var subscribePayload = JsonSerializer.Deserialize<SubscriberChangedPayload>(payload);

            messageBusDispatcher.InvokeAction(() => {

                NotifySubscriberChanged(subscribePayload, IInterApplicationBus.SubscriptionChangeType.SubscriberAdded);
                // Monitor callbacks run first, then the plain subscribe listeners.
                subscribeCallbacks?.Invoke(subscribePayload.SubscriberUuid, subscribePayload.Topic);

            });
        }
        
        private void ProcessSubscriberRemoved(string actionName, JsonNode payload, JsonNode raw)
        {
            var unsubscribePayload = JsonSerializer.Deserialize<SubscriberChangedPayload>(payload);

            messageBusDispatcher.InvokeAction(() => {

                NotifySubscriberChanged(unsubscribePayload, IInterApplicationBus.SubscriptionChangeType.SubscriberRemoved);
                unsubscribeCallbacks?.Invoke(unsubscribePayload.SubscriberUuid, unsubscribePayload.Topic);

            });
        }

        /// <param name="anyTopic">
        /// If <c>true</c>, will use null value for <paramref name="topic"/> when generated keys.
        /// This is useful when relating to the topic monitors, where all messages are potentially related.
        /// </param>
        private static IEnumerable<string> GenerateCallbackKeys(string uuid, string windowName, string topic, bool anyTopic = false)
        {
            if (!anyTopic)
            {
                return new string[]
                {
                    GenerateCallbackKey("*", null, topic), // Any (uuid) with Any (window) and a matching topic
                    GenerateCallbackKey(uuid, null, topic), // A (uuid), Any window, matching topic
                    GenerateCallbackKey(uuid, windowName, topic), // Equals (uuid), equals (window), and a matching topic
                }.Distinct(); // with no window name, the keys that differ only by window are the same
            }
            else
            {
                // Adds three topic-less keys ahead of the three topic keys, so a monitor
                // registered for a sender without a topic matches changes on any topic.
                return new string[]
                {
                    GenerateCallbackKey("*", null, null), // Any (uuid) with Any (window) and any topic
                    GenerateCallbackKey(uuid, null, null), // A (uuid), Any window, any topic
                    GenerateCallbackKey(uuid, windowName, null), // Equals (uuid), equals (window), any topic
                    GenerateCallbackKey("*", null, topic), // Any (uuid), Any window, and a matching topic
                    GenerateCallbackKey(uuid, null, topic), // A (uuid), Any window, matching topic
                    GenerateCallbackKey(uuid, windowName, topic), // Equals (uuid), equals (window), and a matching topic
                }.Distinct(); // with no window name, the keys that differ only by window are the same
            }
        }

        private static string GenerateCallbackKey(string uuid, string windowName, string topic)
        {
            // The colon is written only when a window is given, so the key without a window and
            // the key with a window differ for the same uuid and topic.
            return (windowName == null ? $"{uuid}/{topic}" : $"{uuid}:{windowName}/{topic}");
        }
    }
}
