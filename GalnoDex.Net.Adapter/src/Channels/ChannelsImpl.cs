/*
 * Creates channel clients and providers, keeps a registry of the open ones, and routes the
 * runtime's incoming channel-connection and channel-message actions to the right channel. Each
 * created channel is hooked on Opened, and at that point it is stored in channelMap under its
 * provider endpoint id, or under its channel id when that is empty. endpointMap maps a
 * "channelId/uuid/name" composite to the endpoint id, so a lookup can still find the channel when
 * the incoming identity lacks a direct key. Both action handlers resolve a channel, write success,
 * reason or result into the ack payload that came with the action, and send it back under the ack
 * action. Closing a channel removes its key from channelMap.
 */
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Channels
{
    internal class ChannelsImpl : IChannels, IAPIService, IChannelsRegistrations, IChannelsInternalEvents, IDisposable
    {
        private IAdapterFactory adapterFactory;
        private IRuntimeAPIMessaging runtimeAPIMessaging;
        /// <summary>
        /// Built with topic "channel" and no uuid or name, this mapper backs the three
        /// IChannelsInternalEvents events for all channels.
        /// </summary>
        private readonly EventMapper globalChannelEvents;
        /// <summary>
        /// Holds both clients and providers, keyed by the ChannelKey result, so one key maps to at
        /// most one channel.
        /// </summary>
        private ConcurrentDictionary<string, MessageChannel> channelMap = new ConcurrentDictionary<string, MessageChannel>();
        /// <summary>
        /// Maps "channelId/uuid/name" (for example "c1/u1/n1") to the provider endpoint id, which
        /// is itself a channelMap key.
        /// </summary>
        private ConcurrentDictionary<string, string> endpointMap = new ConcurrentDictionary<string, string>();

        public ChannelsImpl(IAdapterFactory adapterFactory, IRuntimeAPIMessaging runtimeAPIMessaging)
        {
            this.adapterFactory = adapterFactory;
            this.runtimeAPIMessaging = runtimeAPIMessaging;
            globalChannelEvents = new EventMapper(adapterFactory,
                                                  this,
                                                  eventTopic: "channel",
                                                  uuid: null,
                                                  name: null);

            // The handlers are registered in the constructor, so this instance must exist before
            // the runtime sends either action.
            var actionResultDispatcher = adapterFactory.GetInstance<IActionResultDispatcher>();

            actionResultDispatcher.RegisterActionHandler("process-channel-connection", typeof(ChannelsImpl), ProcessChannelConnection);
            actionResultDispatcher.RegisterActionHandler("process-channel-message", typeof(ChannelsImpl), ProcessChannelMessage);
        }

        #region IDisposable Support

        private bool disposed; // to detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so globalChannelEvents is disposed at most once.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // dispose managed state (managed objects).
                globalChannelEvents.Dispose();
            }

            disposed = true;
        }

        #endregion IDisposable Support

        #region IChannelsInternalEvents

        /// <summary>
        /// The explicit add and remove accessors forward to the mapper, which names the event from
        /// the enum member's EnumMember value.
        /// </summary>
        event EventHandler<ChannelEventArgs> IChannelsInternalEvents.ChannelCreated
        {
            add { globalChannelEvents.Add(ChannelEventType.Created, value); }
            remove { globalChannelEvents.Remove(ChannelEventType.Created, value); }
        }

        event EventHandler<ChannelEventArgs> IChannelsInternalEvents.ChannelDestroyed
        {
            add { globalChannelEvents.Add(ChannelEventType.Destroyed, value); }
            remove { globalChannelEvents.Remove(ChannelEventType.Destroyed, value); }
        }

        event EventHandler<ChannelEventArgs> IChannelsInternalEvents.ChannelClientDisconnected
        {
            add { globalChannelEvents.Add(ChannelEventType.ClientDisconnected, value); }
            remove { globalChannelEvents.Remove(ChannelEventType.ClientDisconnected, value); }
        }

        #endregion IChannelsInternalEvents

        public IChannelClient CreateClient(string channelName, object interopConfig = null)
        {
            return CreateClient(new ChannelConnectOptions(channelName, interopConfig));
        }

        public IChannelClient CreateClient(ChannelConnectOptions options)
        {
            // Only the client path validates the name; provider options are passed through
            // unchecked.
            if (string.IsNullOrWhiteSpace(options.ChannelName))
            {
                throw new ArgumentException("options.ChannelName cannot be null or empty");
            }

            var channel = new ChannelClientImpl(this, adapterFactory, options);
            // The channel enters the registry only when it raises Opened, not when it is created.
            channel.Opened += MessageChannel_Opened;
            channel.Closed += MessageChannel_Closed;

            return channel;
        }

        public IChannelProvider CreateProvider(string channelName)
        {
            return CreateProvider(new ChannelProviderOptions(channelName));
        }

        public IChannelProvider CreateProvider(ChannelProviderOptions options)
        {
            var channel = new ChannelProviderImpl(this, adapterFactory, runtimeAPIMessaging, options);
            channel.Opened += MessageChannel_Opened;
            channel.Closed += MessageChannel_Closed;

            return channel;
        }

        private void MessageChannel_Opened(object sender, EventArgs e)
        {
            var channel = (MessageChannel)sender;

            // With endpoint id "ep1" and channel id "c1" the key is "ep1". With an empty endpoint
            // id it is "c1". When both are null, it throws.
            var mapKey = ChannelKey(channel.ProviderEndpoint?.EndpointId, channel.ChannelID) ?? throw new InvalidOperationException("Could not find a suitable channel key to map channel");

            // ProviderEndpoint must already be set when Opened fires, because mapChannel
            // dereferences it without a check.
            mapChannel(mapKey, channel);

            // Unhooking after the first open means a later Opened raise does not map the channel
            // again.
            channel.Opened -= MessageChannel_Opened;
        }

        private void MessageChannel_Closed(object sender, EventArgs e)
        {
            // Uses as and null-conditional access, so a sender that is not a MessageChannel gives
            // a null key and the removal is skipped.
            var channel = sender as MessageChannel;
            var key = ChannelKey(channel?.ProviderEndpoint?.EndpointId, channel?.ChannelID);

            if (key != null && channelMap.ContainsKey(key))
            {
                (this as IChannelsRegistrations).RemoveChannel(key);
            }

            channel.Closed -= MessageChannel_Opened;
        }

        // A channel is mapped under its provider's endpoint id, or under its channel id when that is empty.
        private static string? ChannelKey(string? endpointId, string? channelId) => string.IsNullOrEmpty(endpointId) ? channelId : endpointId;

        private void mapChannel(string key, MessageChannel channel)
        {
            (this as IChannelsRegistrations).AddChannel(key, channel);

            // Uses the same composite format that ProcessChannelMessage and
            // ProcessChannelConnection rebuild from the incoming provider identity.
            string endpointMapKey = $"{channel.ChannelID}/{channel.ProviderEndpoint.Uuid}/{channel.ProviderEndpoint.Name}";

            // An existing entry is dropped first, so the new endpoint id replaces it instead of
            // making TryAdd fail.
            if (endpointMap.ContainsKey(endpointMapKey))
            {
                if (!endpointMap.TryRemove(endpointMapKey, out _))
                {
                    throw new InvalidOperationException($"Attempted to remove {nameof(endpointMapKey)} - " + endpointMapKey + " when it does not exist.");
                }
            }

            // An entry is written only when an endpoint id exists. Otherwise the channel is
            // reachable only by its channel id, and any older composite entry has already been
            // removed.
            if (!string.IsNullOrEmpty(channel.ProviderEndpoint.EndpointId))
            {
                if (!endpointMap.ContainsKey(endpointMapKey))
                {
                    if (!endpointMap.TryAdd(endpointMapKey, channel.ProviderEndpoint.EndpointId))
                    {
                        throw new InvalidOperationException($"Attempted to add {nameof(endpointMapKey)} - " + endpointMapKey + " when it already exists.");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the target channel, runs its topic listener, and sends the listener's result or
        /// the failure reason back on the ack action.
        /// </summary>
        private void ProcessChannelMessage(string actionName, JsonNode? payload, JsonNode raw)
        {
            var args = JsonUtils.FromNode<ChannelMessagePayload>(payload);

            // The reply is written into the ack payload node taken from the incoming message, and
            // that node is sent back as it is.
            var ackToSenderAction = args.AckToSender["action"].GetValue<string>();
            var ackToSenderPayload = args.AckToSender["payload"];

            MessageChannel? channelImpl;

            // The key is the first of these that is present: the intended target's channelId, its
            // endpointId, its name, then the provider's channelId. If the provider has no
            // channelId but uuid "u1", the last fallback yields "/u1".
            string? key = (args.IntendedTargetIdentity?["channelId"]?.GetValue<string>()) ?? args.IntendedTargetIdentity?["endpointId"]?.GetValue<string>() ?? args.IntendedTargetIdentity?["name"]?.GetValue<string>() ?? args.ProviderIdentity?["channelId"]?.GetValue<string>() ?? args.ProviderIdentity?["channelId"]?.GetValue<string>() + "/" + args.ProviderIdentity?["uuid"]?.GetValue<string>();
            (this as IChannelsRegistrations).GetByChannelKey(key!, out channelImpl);

            if (channelImpl == null)
            {
                // The second attempt rebuilds the composite from the provider identity and
                // resolves it through endpointMap to an endpoint id key.
                var mapKey = $"{args.ProviderIdentity?["channelId"].GetValue<string>()}/{args.ProviderIdentity?["uuid"].GetValue<string>()}/{args.ProviderIdentity?["name"].GetValue<string>()}";
                if (endpointMap.TryGetValue(mapKey, out string? endpointId))
                {
                    (this as IChannelsRegistrations).GetByChannelKey(endpointId, out channelImpl);
                }
            }

            if (channelImpl == null)
            {
                // When neither lookup finds a channel, the sender gets success false with a reason
                // instead of a result.
                ackToSenderPayload!["success"] = false;
                ackToSenderPayload!["reason"] = $"Client connection on channel {args.ProviderIdentity!["channelName"]} is no longer connected.";
            }
            else
            {
                try
                {
                    // Blocks on the listener's task through Result. Any failure, including an
                    // AggregateException raised from Result, becomes the reason text. A successful
                    // value is stored under payload.result.
                    ackToSenderPayload!["payload"]!["result"] = channelImpl.ProcessChannelMessage(args.Action, args.Payload, args.SenderIdentity!).Result;
                }
                catch (Exception ex)
                {
                    ackToSenderPayload!["success"] = false;
                    ackToSenderPayload!["reason"] = ex.ToString();
                }
            }

            // The ack is sent on every path, so the sender always gets a reply.
            runtimeAPIMessaging.SendAction(ackToSenderAction, ackToSenderPayload);
        }

        /// <summary>
        /// Hands an incoming connection request to the provider registered for the connection's
        /// provider identity, then acknowledges it.
        /// </summary>
        private void ProcessChannelConnection(string actionName, JsonNode? payload, JsonNode raw)
        {
            var connection = JsonUtils.FromNode<ChannelConnectionPayload>(payload)!;

            var ackToSenderAction = connection.AckToSender["action"].GetValue<string>();
            var ackToSenderPayload = connection.AckToSender["payload"];

            // Uses the endpoint id or channel id first. When both are null, it falls back to the
            // endpointMap composite, and to an empty string when that is also missing.
            var key = ChannelKey(connection.ProviderIdentity.EndpointId, connection.ProviderIdentity.ChannelID) ?? endpointMap.GetValueOrDefault($"{connection.ProviderIdentity.ChannelID}/{connection.ProviderIdentity.Uuid}/{connection.ProviderIdentity.Name}", string.Empty);

            if (!channelMap.TryGetValue(key, out MessageChannel? channelImpl))
            {
                //channel has been destroyed;

                ackToSenderPayload!["success"] = false;
                ackToSenderPayload!["reason"] = (connection.ProviderIdentity.ChannelName + " has been destroyed.");
            }
            else if (channelImpl is ChannelProviderImpl)
            {
                try
                {
                    (channelImpl as ChannelProviderImpl)!.ProcessConnection(connection);
                }
                catch (Exception ex)
                {
                    // An exception from ProcessConnection is turned into a failed ack, so it does
                    // not reach the dispatcher.
                    ackToSenderPayload!["success"] = false;
                    ackToSenderPayload!["reason"] = ex.ToString();
                }
            }
            else
            {
                ackToSenderPayload!["success"] = false;
                ackToSenderPayload!["reason"] = "Cannot connect to a channel client.";
            }

            runtimeAPIMessaging.SendAction(ackToSenderAction, ackToSenderPayload);
        }

        bool IChannelsRegistrations.GetByRemoteUUID(string uuid, out MessageChannel channel)
        {
            // Scans every registered channel and matches only the exact ChannelClientImpl type,
            // returning the first client whose remote uuid is equal.
            channel = channelMap.Values.FirstOrDefault(x => (x.GetType() == typeof(ChannelClientImpl)) && ((ChannelClientImpl)x).RemoteEndpoint.Uuid == uuid);
            return (channel != null);
        }

        bool IChannelsRegistrations.GetByRemoteEndpointId(string endpointId, out MessageChannel channel)
        {
            channel = channelMap.Values.FirstOrDefault(x => (x.GetType() == typeof(ChannelClientImpl)) && ((ChannelClientImpl)x).RemoteEndpoint.EndpointId == endpointId);
            return (channel != null);
        }

        /// <summary>
        /// Exact key lookup; channel is null when the key is absent.
        /// </summary>
        bool IChannelsRegistrations.GetByChannelKey(string channelKey, out MessageChannel channel) =>
            channelMap.TryGetValue(channelKey, out channel!);

        /// <summary>
        /// TryAdd does not overwrite, so a second channel under an existing key is silently not
        /// stored and the first one stays.
        /// </summary>
        void IChannelsRegistrations.AddChannel(string channelKey, MessageChannel channel) =>
            channelMap.TryAdd(channelKey, channel);

        /// <summary>
        /// Removing first lets the new client take the key despite AddChannel's no-overwrite rule;
        /// the two steps are not a single atomic operation.
        /// </summary>
        void IChannelsRegistrations.ReplaceChannel(string channelKey, ChannelClientImpl channel)
        {
            (this as IChannelsRegistrations).RemoveChannel(channelKey);
            (this as IChannelsRegistrations).AddChannel(channelKey, channel);
        }

        void IChannelsRegistrations.RemoveChannel(string channelKey) =>
            channelMap.TryRemove(channelKey, out _);

        /// <summary>
        /// Uses the same exact-type filter as the remote lookups, so providers are excluded.
        /// </summary>
        IEnumerable<IChannelClient> IChannelsRegistrations.GetAllChannelClients() =>
            channelMap.Values.Where(x => x.GetType() == typeof(ChannelClientImpl)).Select(x => (IChannelClient)x);
    }
}
