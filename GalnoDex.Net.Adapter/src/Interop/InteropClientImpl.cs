/*
 * Talks to a named interop broker over a channel called "interop-broker-" plus the broker name. It
 * turns context, context-group and intent calls into channel dispatches and converts intent
 * results by version. ConnectAsync must run first, because it creates channelClient and every
 * other method uses it. Handler lists are kept per handler id. The first handler for an id
 * registers a channel topic that fans out to that list and tells the broker about the new id. The
 * channel's Opened and Closed events are re-raised as ConnectionOpened and ConnectionClosed.
 */
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Net.Adapter.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Interop
{
    internal class InteropClientImpl : IInteropClient
    {
        private readonly IAdapterFactory adapterFactory;
        private readonly IChannels channels;
        /// <summary>
        /// Used only to build the channel name, e.g. "default" gives "interop-broker-default".
        /// </summary>
        private string name;
        /// <summary>
        /// Created on the first ConnectAsync and kept afterwards; the other methods dereference it
        /// without a null check.
        /// </summary>
        private IChannelClient channelClient;
        /// <summary>
        /// Keyed by handler id, not by raw context type; the id format is built in
        /// AddContextHandlerAsync.
        /// </summary>
        private Dictionary<string, List<ContextHandler>> contextTypeContextHandlerListMap;
        private Dictionary<string, List<IntentHandler>> intentNameIntentHandlerListMap;

        internal InteropClientImpl(
            IAdapterFactory adapterFactory,
            string name)
        {
            this.adapterFactory = adapterFactory;
            channels = adapterFactory.GetInstance<IChannels>();
            this.name = name;
            contextTypeContextHandlerListMap = new Dictionary<string, List<ContextHandler>>();
            intentNameIntentHandlerListMap = new Dictionary<string, List<IntentHandler>>();
        }

        /// <summary>
        /// An event that is raised when Interop Connection has successfully established and is ready to accept subsequent messages.
        /// </summary>
        public event EventHandler ConnectionOpened;

        /// <summary>
        /// An event that is raised when Interop Connection is about to end. Connection cannot be used in any way after this event is raised.
        /// </summary>
        public event EventHandler ConnectionClosed;

        public async Task<IInteropClient> ConnectAsync(object interopConfig = null)
        {
            // The client is reused on later calls, so interopConfig only takes effect the first
            // time.
            if (channelClient == null)
            {
                var channelName = "interop-broker-" + name;
                channelClient = channels.CreateClient(channelName, interopConfig);
            }

            // Detaching before attaching keeps repeated ConnectAsync calls from wiring the
            // handlers twice, which would raise ConnectionOpened twice per open.
            UnsubscribeFromChannelClientEvents();
            channelClient.Opened += ChannelClient_Opened;
            channelClient.Closed += ChannelClient_Closed;

            try
            {
                await channelClient.ConnectAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // channelClient stays set after a failed connect, so a retry reuses it and
                // attaches the handlers again.
                UnsubscribeFromChannelClientEvents();
                throw;
            }

            return this;
        }

        public async Task AddContextHandlerAsync(ContextHandler handler)
        {
            await AddContextHandlerAsync(handler, null).ConfigureAwait(false);
        }

        public async Task AddContextHandlerAsync(ContextHandler handler, string contextType)
        {
            // For example, contextType "instrument" gives "invokeContextHandler-instrument"; null
            // gives the plain "invokeContextHandler".
            var handlerId = contextType == null ? "invokeContextHandler" : "invokeContextHandler-" + contextType;

            if (!contextTypeContextHandlerListMap.TryGetValue(handlerId, out var listeners))
            {
                listeners = new List<ContextHandler> { handler };

                // The map entry and topic are set up before the await, so a second call for the
                // same id that runs while the dispatch is pending finds the entry and only
                // appends.
                contextTypeContextHandlerListMap.Add(handlerId, listeners);

                // The callback captures this list instance, so later Add and Remove calls take
                // effect without re-registering. Iterating a copy lets a handler remove itself
                // during the loop.
                channelClient.RegisterTopic<Context>(handlerId, (context) =>
                {
                    foreach (var listener in listeners.ToArray())
                    {
                        listener(context);
                    }
                });

                var registerMessage = new JsonObject();
                registerMessage.updateJSONValue("handlerId", handlerId);
                if (contextType != null)
                {
                    registerMessage.updateJSONValue("contextType", contextType);
                }
                await channelClient.DispatchAsync("contextHandlerRegistered", registerMessage).ConfigureAwait(false);
            }
            else
            {
                // Duplicates are allowed; each copy is invoked, and each Remove call takes out one
                // copy.
                listeners.Add(handler);
            }
        }

        public async Task RemoveContextHandlerAsync(ContextHandler handler)
        {
            await RemoveContextHandlerAsync(handler, null).ConfigureAwait(false);
        }

        public async Task RemoveContextHandlerAsync(ContextHandler handler, string contextType)
        {
            var handlerId = contextType == null ? "invokeContextHandler" : "invokeContextHandler-" + contextType;

            if (contextTypeContextHandlerListMap.TryGetValue(handlerId, out var listeners))
            {
                // Remove takes out the first matching entry; a handler that was never added
                // changes nothing and sends nothing.
                if (listeners.Remove(handler))
                {
                    // The topic is unregistered and the broker told only when the last handler for
                    // this id goes.
                    if (listeners.Count == 0)
                    {
                        contextTypeContextHandlerListMap.Remove(handlerId);
                        channelClient.UnregisterTopic(handlerId);

                        var removeMessage = new JsonObject();
                        removeMessage.updateJSONValue("handlerId", handlerId);
                        await channelClient.DispatchAsync("removeContextHandler", removeMessage).ConfigureAwait(false);
                    }
                }
            }
        }

        public async Task SetContextAsync(Context context)
        {
            var payload = new JsonObject();
            // The context is converted to a JSON node and wrapped under a "context" property.
            payload.updateJSONValue("context", JsonUtils.FromObject(context));

            await channelClient.DispatchAsync("setContext", payload).ConfigureAwait(false);
        }

        public async Task<ContextGroupInfo[]> GetContextGroupsAsync()
        {
            return await channelClient.DispatchAsync<ContextGroupInfo[]>("getContextGroups").ConfigureAwait(false);
        }

        public async Task JoinContextGroupAsync(string contextGroupId)
        {
            await JoinContextGroupAsync(contextGroupId, null).ConfigureAwait(false);
        }

        public async Task JoinContextGroupAsync(string contextGroupId, ChannelEndpoint targetIdentity)
        {
            var payload = new JsonObject();
            payload.updateJSONValue("contextGroupId", contextGroupId);

            // The "target" property is left out entirely when no identity is given.
            if(targetIdentity != null)
            {
                payload.updateJSONValue("target", JsonUtils.FromObject(targetIdentity));
            }

            await channelClient.DispatchAsync("joinContextGroup", payload).ConfigureAwait(false);
        }

        public async Task RemoveFromContextGroupAsync()
        {
            await RemoveFromContextGroupAsync(null).ConfigureAwait(false);
        }

        public async Task RemoveFromContextGroupAsync(Identity targetIdentity)
        {
            var payload = new JsonObject();
            if (targetIdentity != null)
            {
                payload.updateJSONValue("target", JsonUtils.FromObject(targetIdentity));
            }
            await channelClient.DispatchAsync("removeFromContextGroup", payload).ConfigureAwait(false);
        }

        public async Task<ContextGroupInfo> GetInfoForContextGroupAsync(string contextGroupId)
        {
            var payload = new JsonObject();
            payload.updateJSONValue("contextGroupId", contextGroupId);
            return await channelClient.DispatchAsync<ContextGroupInfo>("getInfoForContextGroup", payload).ConfigureAwait(false);
        }

        public async Task<ChannelEndpoint[]> GetAllClientsInContextGroupAsync(string contextGroupId)
        {
            var payload = new JsonObject();
            payload.updateJSONValue("contextGroupId", contextGroupId);
            return await channelClient.DispatchAsync<ChannelEndpoint[]>("getAllClientsInContextGroup", payload).ConfigureAwait(false);
        }

        public async Task<IntentResolution> FireIntentAsync(string intentName, JsonNode context)
        {
            var payload = new JsonObject
            {
                ["name"] = intentName,
                ["context"] = context,
            };

            var res = await channelClient.DispatchAsync<InternalIntentResolution>("fireIntent", payload).ConfigureAwait(false);

            // This overload accepts only payloads that IntentResolution.IsVersionMatch recognises;
            // any other payload throws.
            if(IntentResolution.IsVersionMatch(res))
            {
                return new IntentResolution(res);
            }

            throw new InvalidOperationException("Unknown IntentResolution payload or mismatched FDC3 version - See FireIntentAsync");
        }

        public async Task<T> FireIntentAsync<T>(string intentName, JsonNode context) where T : BaseIntentResolution
        {
            var payload = new JsonObject
            {
                ["name"] = intentName,
                ["context"] = context,
            };

            var res = await channelClient.DispatchAsync<InternalIntentResolution>("fireIntent", payload).ConfigureAwait(false);

            // The FDC3_2 form is checked first. With `as T`, the result is null instead of an
            // exception when the built object is not assignable to T.
            if (IntentResolutionFDC3_2.IsVersionMatch(res))
            {
                return new IntentResolutionFDC3_2(res) as T;
            }

            if (IntentResolution.IsVersionMatch(res))
            {
                return new IntentResolution(res) as T;
            }

            throw new InvalidOperationException("Unknown IntentResolution payload");
        }

        public async Task<IntentResolution> FireIntentAsync(Intent intent)
        {
            // The Intent object itself is the dispatch payload, rather than a name/context
            // JsonObject built here.
            var res = await channelClient.DispatchAsync<InternalIntentResolution>("fireIntent", intent).ConfigureAwait(false);

            if (IntentResolution.IsVersionMatch(res))
            {
                return new IntentResolution(res);
            }

            throw new InvalidOperationException("Unknown IntentResolution payload or mismatched FDC3 version - See FireIntentAsync");
        }

        public async Task<T> FireIntentAsync<T>(Intent intent) where T : BaseIntentResolution
        {
            var res = await channelClient.DispatchAsync<InternalIntentResolution>("fireIntent", intent).ConfigureAwait(false);

            if (IntentResolutionFDC3_2.IsVersionMatch(res))
            {
                return new IntentResolutionFDC3_2(res) as T;
            }

            if (IntentResolution.IsVersionMatch(res))
            {
                return new IntentResolution(res) as T;
            }

            throw new InvalidOperationException("Unknown IntentResolution payload");
        }

        public async Task RegisterIntentHandlerAsync(IntentHandler handler, string intentName)
        {
            // For example, intentName "ViewChart" gives "intent-handler-ViewChart".
            var handlerId = "intent-handler-" + intentName;

            if (!intentNameIntentHandlerListMap.TryGetValue(handlerId, out var listeners))
            {
                // Unlike context handlers, the list starts empty; the handler is appended below,
                // after the registration dispatch, for both first and later registrations.
                listeners = new List<IntentHandler>();

                intentNameIntentHandlerListMap.Add(handlerId, listeners);

                channelClient.RegisterTopic<Intent>(handlerId, (intent) =>
                {
                    foreach (var listener in listeners.ToArray())
                    {
                        listener(intent);
                    }
                });

                var registerMessage = new JsonObject();
                registerMessage.updateJSONValue("handlerId", handlerId);

                await channelClient.DispatchAsync("intentHandlerRegistered", registerMessage).ConfigureAwait(false);
            }

            // No duplicate check is made, so registering the same handler twice makes it run twice
            // per intent.
            listeners.Add(handler);
        }

        private void ChannelClient_Opened(object sender, EventArgs e)
        {
            ConnectionOpened?.Invoke(this, EventArgs.Empty);
        }

        private void ChannelClient_Closed(object sender, EventArgs e)
        {
            // Detached before ConnectionClosed is raised; a later ConnectAsync reattaches them to
            // the same client.
            UnsubscribeFromChannelClientEvents();
            ConnectionClosed?.Invoke(this, EventArgs.Empty);
        }

        private void UnsubscribeFromChannelClientEvents()
        {
            // Returns early when ConnectAsync has not yet created a client.
            if (channelClient == null)
            {
                return;
            }

            channelClient.Opened -= ChannelClient_Opened;
            channelClient.Closed -= ChannelClient_Closed;
        }
    }
}
