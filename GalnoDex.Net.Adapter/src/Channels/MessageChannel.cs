/*
 * Base for channel clients and providers. It stores topic listeners, dispatches incoming channel
 * messages to them, and sends messages to the other side through the runtime. Each listener is
 * stored by topic with its argument and result types. ProcessChannelMessage deserializes the
 * payload to the argument type, can append the sender's client, invokes the listener dynamically,
 * and turns its result, awaited if it is a Task, into JSON. SendAsync posts "send-channel-message"
 * and completes from the ack or nak callback. Subclasses raise Opened and Closed, which
 * ChannelsImpl uses to add the channel to and remove it from its registry.
 */
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Channels
{
    public abstract class MessageChannel : IChannel
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(MessageChannel));
        private readonly IRuntimeAPIMessaging runtimeAPIMessaging;
        private readonly IAdapterFactory adapterFactory;
        /// <summary>
        /// Identity of the provider end. ChannelsImpl derives the registry keys from it, and the
        /// copying constructor takes it from the provider.
        /// </summary>
        internal ChannelEndpoint ProviderEndpoint { get; set; }

        protected IChannels Channels { get; }

        private class ChannelSubscription
        {
            public Type ArgumentType { get; set; }
            public Type ResultType { get; set; }
            public Delegate Listener { get; set; }

            /// <summary>
            /// True for Task and any subclass; for example a ResultType of Task&lt;int&gt; counts
            /// as async.
            /// </summary>
            public bool IsAsync => (ResultType != null) && (ResultType.Equals(typeof(Task)) || ResultType.IsSubclassOf(typeof(Task)));
        }

        /// <summary>
        /// One listener per topic.
        /// </summary>
        private Dictionary<string, ChannelSubscription> subscriptions = new();

        internal MessageChannel(IChannels channels, IAdapterFactory adapterFactory, string channelName)
        {
            Channels = channels;
            this.adapterFactory = adapterFactory;
            runtimeAPIMessaging = adapterFactory.GetInstance<IRuntimeAPIMessaging>();

            ChannelName = channelName;
        }

        /// <summary>
        /// Builds a channel from a provider. The subscription dictionary is a new copy holding the
        /// same entries, so later registrations on either channel do not affect the other.
        /// </summary>
        internal MessageChannel(IChannels channels, IAdapterFactory adapterFactory, MessageChannel provider)
        {
            Channels = channels;
            this.adapterFactory = adapterFactory;
            runtimeAPIMessaging = adapterFactory.GetInstance<IRuntimeAPIMessaging>();
            this.ProviderEndpoint = provider.ProviderEndpoint;
            this.subscriptions = new Dictionary<string, ChannelSubscription>(provider.subscriptions);
            this.ChannelName = ProviderEndpoint.ChannelName;
        }

        public event EventHandler Opened;

        public event EventHandler Closed;

        public string ChannelName { get; private set; }

        public string ChannelID { get; internal set; }

        /// <summary>
        /// The event name is prefixed, so an event type "x" is sent as "channel/x", with the given
        /// object as eventArgs.
        /// </summary>
        internal Task<Ack> RaiseEventAsync(string eventType, JsonNode eventObject)
        {
            var eventPayload = new JsonObject
            {
                { "eventName", $"channel/{eventType}" },
                { "eventArgs", eventObject }
            };

            return runtimeAPIMessaging.SendActionAsync("raise-event", eventPayload, this);
        }

        public void RegisterTopic(string topic, Action listener)
        {
            // Null types mean the listener gets no deserialized argument and no result is sent
            // back.
            RegisterTopicInternal(topic, listener, null, null);
        }

        public void RegisterTopic<T>(string topic, Action<T> listener)
        {
            RegisterTopicInternal(topic, listener, typeof(T), null);
        }

        public void RegisterTopic<TResult>(string topic, Func<TResult> listener)
        {
            RegisterTopicInternal(topic, listener, null, typeof(TResult));
        }

        public void RegisterTopic<T, TResult>(string topic, Func<T, TResult> listener)
        {
            RegisterTopicInternal(topic, listener, typeof(T), typeof(TResult));
        }

        internal void RegisterTopicInternal(string topic, Delegate listener, Type argumentType, Type resultType)
        {
            // A topic holds a single listener; registering it twice throws until UnregisterTopic
            // is called.
            if (subscriptions.ContainsKey(topic))
            {
                throw new InvalidOperationException("Subscription already registered for topic: " + topic + ". Unsubscribe before adding a new subscription");
            }

            subscriptions[topic] = new ChannelSubscription()
            {
                Listener = listener,
                ArgumentType = argumentType,
                ResultType = resultType
            };
        }

        public bool UnregisterTopic(string topic)
        {
            // Returns false when the topic had no listener.
            return subscriptions.Remove(topic);
        }

        internal Task<JsonNode> ProcessChannelMessage(string topic, JsonNode payload, object sender)
        {
            var tcs = new TaskCompletionSource<JsonNode>();
            var isMatchingSubscription = false;

            // The sender is either a ChannelEndpoint already or an object whose ToString text is
            // that endpoint as JSON.
            ChannelEndpoint senderIdentity = sender is ChannelEndpoint ? (ChannelEndpoint)sender : JsonUtils.FromString<ChannelEndpoint>(sender.ToString());
            ChannelSubscription subscription;
            // A channel with no subscriptions of its own uses those of the client registered for
            // the sender's endpoint id. If no such client exists, it logs a warning and completes
            // with null instead of faulting.
            if (this.subscriptions.Count != 0)
            {
                isMatchingSubscription = this.subscriptions.TryGetValue(topic, out subscription);
            }
            else
            {
                if (!((IChannelsRegistrations)Channels).GetByRemoteEndpointId(senderIdentity.EndpointId, out MessageChannel remoteChannel))
                {
                    Logger.Warning("Unable to locate channel with ID " + senderIdentity.EndpointId + " in the ChannelMap while processing a provider broadcast");
                    return Task.FromResult((JsonNode)null);
                }

                isMatchingSubscription = remoteChannel.subscriptions.TryGetValue(topic, out subscription);
            }

            try
            {
                // A missing listener is thrown inside the try, so the caller gets a faulted task
                // rather than an exception.
                if (!isMatchingSubscription)
                {
                    throw new Exception("No registered action.");
                }

                var argumentType = subscription.ArgumentType;
                // The payload is deserialized into the declared argument type; for a listener
                // without an argument, args stays null.
                List<object> args = (argumentType == null) ? null : new List<object> { JsonUtils.FromNode(payload, argumentType) };

                // if the listener expects the remote channel client as an argument add it to the args list.
                if (subscription.Listener.Method.GetParameters().ToList().Any(x => x.ParameterType == typeof(IChannelClient)))
                {
                    if (!((IChannelsRegistrations)Channels).GetByRemoteEndpointId(senderIdentity.EndpointId, out MessageChannel remoteClient))
                    {
                        ((IChannelsRegistrations)Channels).GetByRemoteUUID(senderIdentity.Uuid, out remoteClient);
                    }

                    if (args == null)
                    {
                        args = new List<object> { remoteClient };
                    }
                    else
                    {
                        args.Add(remoteClient);
                    }
                }

                // Exceptions from the listener come out of DynamicInvoke wrapped in
                // TargetInvocationException and go to the catch below.
                var response = subscription.Listener.DynamicInvoke(args == null ? null : args.ToArray());

                // For a Task result, the returned task completes only when the listener's task
                // does, carrying over a fault or cancellation.
                if ((response != null) && (response is Task t))
                {
                    t.ContinueWith((Task task) =>
                        {
                            if (task.IsFaulted)
                            {
                                tcs.SetException(task.Exception!);
                            }
                            else if (task.IsCanceled)
                            {
                                tcs.SetCanceled();
                            }
                            else
                            {
                                // Result is read by reflection because the task's generic type is
                                // not known here. A null ResultType still yields null.
                                var prop = task.GetType().GetProperty("Result");
                                if (prop != null)
                                {
                                    var o = prop.GetValue(task);
                                    tcs.SetResult(subscription.ResultType == null ? null : JsonUtils.FromObject(o));
                                }
                                else
                                {
                                    tcs.SetResult(null);
                                }
                            }
                        });
                }
                else
                {
                    // A synchronous result becomes JSON only when a result type was declared and
                    // the listener returned a value.
                    tcs.SetResult(subscription.ResultType == null ? null : response == null ? null : JsonUtils.FromObject(response));
                }
            }
            catch (Exception e)
            {
                // Any failure, including a listener exception, faults the returned task.
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Sends a message to the destination through the runtime and completes with the reply's
        /// result deserialized to TResult.
        /// </summary>
        internal Task<TResult> SendAsync<TResult>(ChannelEndpoint destination, ChannelEndpoint provider, string topic, object payload)
        {
            var tcs = new TaskCompletionSource<TResult>();

            var channelPayload = JsonUtils.FromObject(destination);
            channelPayload!["providerIdentity"] = JsonUtils.FromObject(provider);
            channelPayload!["action"] = topic;
            // A null payload is sent as a JSON null rather than being serialized.
            channelPayload!["payload"] = payload == null ? null : JsonUtils.FromObject(payload);

            this.runtimeAPIMessaging.SendAction("send-channel-message", channelPayload, new AckCallback(ack =>
            {
                // The reply value is read from the ack data's "result"; when it is absent, the
                // task completes with default(TResult).
                var data = ack.getData()["result"];
                tcs.SetResult(data != null ? JsonUtils.FromNode<TResult>(data) : default);
                try
                {
                    if (data is JsonObject)
                    {
                        var correlationValue = (data != null ? data["correlationId"]?.GetValue<long>() : ack.getData()["correlationId"]?.GetValue<long>());
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Error clearing error_callback map within send-channel", e);
                }
            }), new AckCallback(nak =>
            {
                // A nak faults the task with an Exception whose message is the nak's reason text.
                tcs.SetException(new Exception(nak.getJsonObject()["reason"].ToString()));
                try
                {
                    var data = nak.getData()?["result"];
                    if (data != null)
                    {
                        var correlationValue = data["correlationId"].GetValue<long>();
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Error clearing error_callback map within send-channel", e);
                }
            }), null);
            return tcs.Task;
        }

        protected void OnOpened()
        {
            // The sender is this channel; ChannelsImpl casts it to map the channel in its
            // registry.
            Opened?.Invoke(this, EventArgs.Empty);
        }

        protected void OnClosed()
        {
            // ChannelsImpl uses this to remove the channel's key from its registry.
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
