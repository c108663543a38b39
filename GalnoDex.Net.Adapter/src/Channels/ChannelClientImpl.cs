/*
 * Implements the client end of a named message channel. ConnectAsync sends a connect-to-channel
 * action carrying the protocol handler's payload, and it finishes through a task completion source
 * that the runtime's ack and nak callbacks complete. When the runtime answers with an internal
 * nack and Options.Wait is set, the attempt stays pending. The ChannelCreated subscription then
 * retries it once the channel appears, and ChannelDestroyed cancels it. A second constructor
 * builds the same type on the provider side to stand for a remote client. Messages go out through
 * the ProtocolHandler chosen by protocol type, addressed to RemoteEndpoint from ProviderEndpoint.
 */
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter.Channels
{
    internal class ChannelClientImpl : MessageChannel, IChannelClient
    {

        private readonly IAdapterFactory adapterFactory;
        private ChannelConnectOptions options;
        /// <summary>
        /// Null while no connect attempt exists. A pending task is shared by every ConnectAsync
        /// caller, and a faulted or canceled one is discarded on the next call so that call starts
        /// over.
        /// </summary>
        private TaskCompletionSource<object> connectTaskCompletionSource;
        /// <summary>
        /// Null until DisconnectAsync runs, and reset to null by each fresh connect attempt, so
        /// repeated DisconnectAsync calls share one task.
        /// </summary>
        private TaskCompletionSource<object> disconnectTaskCompletionSource;
        private ProtocolHandler handler;

        public ProtocolType ProtocolType { get { return options.Protocol; } }
        public ChannelEndpoint RemoteEndpoint { get; private set; }
        public ChannelConnectOptions Options { get { return options; } }

        /// <summary>
        /// Client-side constructor. Nothing is sent here, and RemoteEndpoint and ChannelID stay
        /// unset until a connect answer is accepted.
        /// </summary>
        internal ChannelClientImpl(IChannels channels, IAdapterFactory adapterFactory, ChannelConnectOptions options) :
            base(channels, adapterFactory, options.ChannelName)
        {
            this.adapterFactory = adapterFactory;
            this.options = options;

            this.handler = ProtocolHandlerFactory.CreateProtocolHandler(adapterFactory, options.Protocol, this);
        }

        /// <summary>
        /// Provider-side constructor for a client that connected in. A null protocol falls back to
        /// Classic version 1, and the channel ID is the client's endpoint ID.
        /// </summary>
        internal ChannelClientImpl(IChannels channels, IAdapterFactory adapterFactory, MessageChannel provider, ChannelEndpoint clientEndpoint, ProtocolOption protocol) :
            base(channels, adapterFactory, provider)
        {
            this.adapterFactory = adapterFactory;
            if (protocol == null)
            {
                protocol = new ProtocolOption(ProtocolType.Classic, 1);
            }

            options = new ChannelConnectOptions(ChannelName, protocol.Protocol);
            RemoteEndpoint = clientEndpoint;
            ChannelID = RemoteEndpoint.EndpointId;
            handler = ProtocolHandlerFactory.CreateProtocolHandler(adapterFactory, protocol.Protocol, this);
        }

        public async Task ConnectAsync()
        {
            // A failed or canceled earlier attempt is discarded so the branch below starts a new
            // one. A successful attempt is kept and only awaited.
            if ((connectTaskCompletionSource?.Task.IsFaulted ?? false) ||
                (connectTaskCompletionSource?.Task.IsCanceled ?? false))
            {
                CancelPendingConnection();
            }

            if (connectTaskCompletionSource == null)
            {
                // Continuations run asynchronously so code awaiting the connect does not run
                // inline inside the ack callback that completes the task.
                connectTaskCompletionSource = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                disconnectTaskCompletionSource = null;

                // Do not listen for channel events until connect() API returns successfully
                ((IChannelsInternalEvents)Channels).ChannelCreated -= Channel_ChannelCreated;
                ((IChannelsInternalEvents)Channels).ChannelDestroyed -= Channel_ChannelDestroyed;
                ((IChannelsInternalEvents)Channels).ChannelCreated += Channel_ChannelCreated;
                ((IChannelsInternalEvents)Channels).ChannelDestroyed += Channel_ChannelDestroyed;

                // The -= before += above keeps each handler attached once across repeated
                // attempts. This await ends only when the ack or nak callback, or a cancellation,
                // completes the task.
                await ConnectInternalAsync().ConfigureAwait(false);
            }
            else
            {
                // Another caller's attempt is pending or has already succeeded, so this call waits
                // on its outcome instead of sending a second connect.
                await connectTaskCompletionSource.Task.ConfigureAwait(false);
            }
        }

        public Task DisconnectAsync()
        {
            ((IChannelsInternalEvents)Channels).ChannelCreated -= Channel_ChannelCreated;
            ((IChannelsInternalEvents)Channels).ChannelDestroyed -= Channel_ChannelDestroyed;

            // Only the first call sends disconnect-from-channel. Later calls get the same task
            // until a new ConnectAsync clears it.
            if (disconnectTaskCompletionSource == null)
            {
                disconnectTaskCompletionSource = new TaskCompletionSource<object>();
                // Cancels a pending connect so its awaiters end instead of waiting for an ack.
                CancelPendingConnection();
                DisconnectInternal();
            }

            return disconnectTaskCompletionSource.Task!;
        }

        /// <summary>
        /// Every Dispatch overload goes through the protocol handler. On a client-side instance,
        /// RemoteEndpoint is null until a connect succeeds.
        /// </summary>
        public Task DispatchAsync(string topic)
        {
            return handler.SendChannelMessageAsync(RemoteEndpoint, ProviderEndpoint, topic, null);
        }

        public async Task DispatchAsync(string topic, object payload)
        {
            await handler.SendChannelMessageAsync(RemoteEndpoint, ProviderEndpoint, topic, payload).ConfigureAwait(false);
        }

        public async Task<TResult> DispatchAsync<TResult>(string topic)
        {
            return await handler.SendChannelMessageAsync<TResult>(RemoteEndpoint, ProviderEndpoint, topic, null).ConfigureAwait(false);
        }

        public async Task<TResult> DispatchAsync<TResult>(string topic, object payload)
        {
            return await handler.SendChannelMessageAsync<TResult>(RemoteEndpoint, ProviderEndpoint, topic, payload).ConfigureAwait(false);
        }

        private async Task ConnectInternalAsync()
        {
            // The handler supplies the connect payload, so its content depends on the protocol
            // type.
            JsonNode payload = await handler.GetChannelConnectPayload();

            // connectTaskCompletionSource referenced in ACK/NAK callbacks that have a timeout in the core runtime
            adapterFactory.GetInstance<IRuntimeAPIMessaging>().SendAction("connect-to-channel", payload, async (ack) =>
            {
                // The task may already be canceled or completed by a destroy event, a disconnect
                // or an earlier answer, and a late ack then changes nothing.
                if (connectTaskCompletionSource.Task.IsCompleted)
                {
                    return;
                }

                // We aren't done connecting, but we are ready to listen for channel created
                ((IChannelsInternalEvents)Channels).ChannelCreated -= Channel_ChannelCreated;

                JsonNode data = ack.getData();

                // If the handler rejects the answer, the attempt fails instead of staying pending.
                if (await handler.ProcessConnectAnswerAsync(data))
                {
                    // Both endpoints start as the handler's identity. If a provider is already
                    // registered under that channel ID, its provider endpoint is used instead.
                    RemoteEndpoint = ProviderEndpoint = handler.EndpointIdentity;
                    ChannelID = RemoteEndpoint.EndpointId;
                    MessageChannel existingProvider;
                    if (((IChannelsRegistrations)Channels).GetByChannelKey(handler.EndpointIdentity.ChannelID, out existingProvider))
                    {
                        ProviderEndpoint = existingProvider.ProviderEndpoint;
                    }

                    // base class sends a create-channel action
                    Channels.CreateProvider(ChannelName);

                    MessageChannel placeHolderProvider;
                    // If the registry holds an entry under the channel ID, such as one
                    // CreateProvider just added, this client replaces the entry under its endpoint
                    // ID. Otherwise it is added under that ID.
                    if (((IChannelsRegistrations)Channels).GetByChannelKey(handler.EndpointIdentity.ChannelID, out placeHolderProvider))
                    {
                        ((IChannelsRegistrations)Channels).ReplaceChannel(handler.EndpointIdentity.EndpointId, this);
                    }
                    else
                    {
                        ((IChannelsRegistrations)Channels).AddChannel(handler.EndpointIdentity.EndpointId, this);
                    }

                    // Last thing is to let upper layers know we are connected
                    OnOpened();

                    // Completes only after registration and OnOpened, so awaiting code sees a
                    // registered, opened channel.
                    connectTaskCompletionSource.SetResult(null!);
                }
                else
                {
                    connectTaskCompletionSource.SetException(new Exception($"error connecting to channel {ChannelName}, reason: failed to accept answer from provider."));
                }
            },
            (nak) =>
            {
                // An internal-nack reason with Wait set is ignored: the task stays pending and the
                // ChannelCreated handler retries when the channel appears. Any other nak, or Wait
                // false, fails the attempt.
                if (!nak.getJsonObject()["reason"].GetValue<string>().Contains("internal-nack") ||
                    !options.Wait)
                {
                    ((IChannelsInternalEvents)Channels).ChannelCreated -= Channel_ChannelCreated;
                    connectTaskCompletionSource.TrySetException(new RuntimeApiException(nak));
                }
            }, this);

            // Retries started from Channel_ChannelCreated also await this same shared task.
            await connectTaskCompletionSource.Task;
        }

        private void DisconnectInternal()
        {
            // Sends the connect options serialized as JSON, and OnClosed runs only after the ack.
            adapterFactory.GetInstance<IRuntimeAPIMessaging>().SendAction("disconnect-from-channel", JsonUtils.FromObject(options),
                (ack) =>
                {
                    disconnectTaskCompletionSource.SetResult(null!);
                    OnClosed();
                },
                (nak) =>
                {
                    disconnectTaskCompletionSource.SetException(new RuntimeApiException(nak));
                }, null);
        }

        /// <summary>
        /// Cancels an unfinished attempt, detaches the channel event handlers and clears the field
        /// so the next ConnectAsync starts fresh. It does nothing when no attempt exists.
        /// </summary>
        private void CancelPendingConnection()
        {
            if (connectTaskCompletionSource != null)
            {
                if (!connectTaskCompletionSource.Task.IsCompleted)
                {
                    // Cancel pending connection
                    connectTaskCompletionSource.SetCanceled();
                }

                ((IChannelsInternalEvents)Channels).ChannelCreated -= Channel_ChannelCreated;
                ((IChannelsInternalEvents)Channels).ChannelDestroyed -= Channel_ChannelDestroyed;

                connectTaskCompletionSource = null!;
            }
        }

        /// <summary>
        /// Resends the connect when a channel with this client's name is created.
        /// </summary>
        private async void Channel_ChannelCreated(object? sender, ChannelEventArgs e)
        {
            if (ChannelName == e.ChannelName)
            {
                try
                {
                    await ConnectInternalAsync();
                }
                catch (Exception ex)
                {
                    // an async void handler must not throw: the failure goes to the connect task that ConnectAsync awaits
                    connectTaskCompletionSource?.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Destroying the channel ends any pending attempt and closes this client.
        /// </summary>
        private void Channel_ChannelDestroyed(object? sender, ChannelEventArgs e)
        {
            if (ChannelName == e.ChannelName)
            {
                CancelPendingConnection();
                OnClosed();
            }
        }

        private void Channel_ClientDisconnected(object? sender, ChannelEventArgs e)
        {
            // Closes this client only when the disconnected endpoint is its provider.
            if (ProviderEndpoint?.EndpointId == e.EndPointId)
            {
                OnClosed();
            }
        }
    }
}
