/*
 * Sends JSON action messages to the runtime over a websocket and routes the runtime's "ack"
 * replies back to per-message callbacks. Each send takes a message ID and, before transmitting,
 * stores the success and error callbacks under that ID in two dictionaries guarded by one lock.
 * ProcessAckResponse later finds the ID as the reply's correlationId, removes both entries and
 * runs the matching callback on the thread pool. SetSocket must be called before SendAction, which
 * throws while no socket is set. Listener notifications are queued on the shared ActionDispatcher
 * instead of being called on the sending thread.
 */
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter
{
    internal class RuntimeAPIMessaging : IRuntimeAPIMessaging
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RuntimeAPIMessaging));

        private IWebSocket? socket = null;
        private readonly ActionDispatcher stateDispatcher;
        private readonly IConnectionStateListener? listener;

        /// <summary>
        /// Guards both callback dictionaries; each registration, lookup and removal in either
        /// happens under this lock, so a reply thread and a sending thread never change them at the
        /// same time.
        /// </summary>
        private System.Object ackCallbackAccessLock = new System.Object();
        /// <summary>
        /// Keyed by message ID; an entry stays until an ack or nak for that ID arrives or the send
        /// fails.
        /// </summary>
        private Dictionary<long, ListenerSourcePair> successCallbacks = new Dictionary<long, ListenerSourcePair>();
        private Dictionary<long, ListenerSourcePair> errorCallbacks = new Dictionary<long, ListenerSourcePair>();

        public RuntimeAPIMessaging(IAdapterFactory adapterFactory, ActionDispatcher stateDispatcher, IConnectionStateListener? listener)
        {
            this.stateDispatcher = stateDispatcher;
            this.listener = listener;
            // The handler is registered under the RuntimeConnectionImpl owner type, which is the
            // same type that RuntimeConnectionImpl.Dispose passes to UnRegisterByOwner.
            adapterFactory.GetInstance<IActionResultDispatcher>().RegisterActionHandler("ack", typeof(RuntimeConnectionImpl), ProcessAckResponse);
        }

        public void SetSocket(IWebSocket websocket)
        {
            socket = websocket;
        }

        public void SendPayload(object payload, AckCallback? successCallback = null, AckCallback? errorCallback = null, Object? source = null)
        {
            // The message carries its own MessageId, which becomes the callback key; the message
            // serialises itself, whereas SendAction assembles its JSON here.
            SendActionMessage(new RuntimeActionMessage(payload), successCallback, errorCallback, source);
        }

        /// <summary>
        /// Awaits the untyped overload and deserialises the ack's data node into TResult; when the
        /// ack carries no data the result is default, e.g. null for a reference type.
        /// </summary>
        public async Task<TResult?> SendActionAsync<TResult>(string action, object? payload, Object? source)
        {
            var result = await SendActionAsync(action, payload, source).ConfigureAwait(false);
            var rawData = result.getData();
            if (rawData != null)
            {
                return JsonUtils.FromNode<TResult>(rawData);
            }
            return default;
        }

        public async Task<Ack> SendActionAsync(string action, object? payload, Object? source)
        {
            // Bridges the callback API to a task: an ack completes it with the Ack, and a nak
            // faults it with an exception whose message carries the nak's reason, or "Generic"
            // when there is none.
            TaskCompletionSource<Ack> tcs = new TaskCompletionSource<Ack>();

            try
            {
                JsonNode? jsonPayload;

                // A JsonNode payload is sent as is; anything else, such as an anonymous object, is
                // wrapped with JsonValue.Create.
                if (payload is JsonNode) jsonPayload = (JsonNode)payload;
                else jsonPayload = JsonValue.Create(payload);

                SendAction(action, jsonPayload, (Ack ack) =>
                {
                    tcs.SetResult(ack);
                }, (Ack nak) =>
                {
                    Logger.Error($"Nak received for action {action} with payload {payload}");
                    tcs.SetException(new Exception("SendActionAsync exception: " + (nak.GetReason() ?? "Generic")));
                }, source);
            }
            catch (Exception ex)
            {
                // Synchronous failures such as the missing-socket error are recorded on the task,
                // so the await below rethrows them to the caller.
                tcs.SetException(ex);
            }

            return await tcs.Task;
        }

        public void SendAction(string action, JsonNode? payload) => SendAction(action, payload, null, null, null);

        public void SendAction(string action, JsonNode? payload, AckCallback? callback, Object? source) => SendAction(action, payload, callback, null, source);

        public void SendAction(string action, JsonNode? payload, AckCallback? callback, AckCallback? errorCallback, Object? source)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("Invalid socket - socket has not been initialised");
            }
            
            // The callbacks are registered under the ID before the message is sent, so an ack that
            // arrives right after Send still finds them.
            var messageId = this.GetNextMessageId();
            RegisterSuccessFailCallbacks(messageId, callback, errorCallback, source);
            string? messageString = null;

            try
            {
                // The wire format is {"action": ..., "messageId": ..., "payload": ...}, with the
                // payload key left out when payload is null.
                var rootNode = JsonUtils.EmptyNode;
                JsonUtils.updateJSONValue(rootNode, "action", action);
                JsonUtils.updateJSONValue(rootNode, "messageId", messageId);
                if (payload != null)
                {
                    JsonUtils.updateJSONValue(rootNode, "payload", payload);
                }
                if (LogManager.Configuration.RuntimeTraceMessages)
                {
                    Logger.Debug($"Sending: {rootNode}");
                }
                messageString = rootNode.ToString();
                // The listener is given the exact text before it goes on the socket, queued on the
                // dispatcher.
                stateDispatcher.InvokeAction(() => listener?.OnOutgoingMessage(messageString));
                socket.Send(messageString);
            }
            catch (Exception ex)
            {
                // A failed send will never be acknowledged, so both callback entries are dropped
                // and the error callback is invoked at once, on the calling thread, with a nak
                // built from the exception.
                lock (ackCallbackAccessLock)
                {
                    successCallbacks.Remove(messageId);
                }
                RemoveErrorCallback(messageId);
                var nack = new Ack(JsonUtils.ExceptionToAck(ex), this);
                if (errorCallback != null)
                {
                    errorCallback(nack);
                }
            }
        }

        private void RegisterSuccessFailCallbacks(long messageId, AckCallback? successCallback, AckCallback? errorCallback, object? source)
        {
            lock (ackCallbackAccessLock)
            {
                if (successCallback != null)
                {
                    successCallbacks[messageId] = new ListenerSourcePair(successCallback, source);
                }

                if (errorCallback != null)
                {
                    errorCallbacks[messageId] = new ListenerSourcePair(errorCallback, source);
                }
            }
        }

        private void SendActionMessage(RuntimeActionMessage action, AckCallback? successCallback = null, AckCallback? errorCallback = null, Object? source = null)
        {
            RegisterSuccessFailCallbacks(action.MessageId, successCallback, errorCallback, source);

            var messageString = action.ToString();
            if (LogManager.Configuration.RuntimeTraceMessages)
            {
                Logger.Debug($"Sending: " + messageString);
            }
            stateDispatcher.InvokeAction(() => listener?.OnOutgoingMessage(messageString));
            // Unlike SendAction, a missing socket is not an error here; nothing is sent.
            socket?.Send(messageString);
        }

        private long GetNextMessageId()
        {
            return RuntimeMessage.GetNextMessageId();
        }

        /// <summary>
        /// Handles every "ack" reply: payload.success picks which callback runs, and both entries
        /// for the correlationId are removed either way, so a message's callbacks fire at most
        /// once. A nak whose reason is not "internal-nack" is also reported to the listener's
        /// OnError.
        /// </summary>
        private void ProcessAckResponse(string actionName, JsonNode? payload, JsonNode? raw)
        {
            if (payload == null)
            {
                return;
            }

            // A deprecation flag only adds a log line naming deprecatedInfo.eventType and
            // deprecatedInfo.reason; the ack is otherwise handled normally.
            if (JsonUtils.getJSONBool(payload, "deprecated"))
            {
                Logger.Information("Warning, Subscribed to: " +
                    JsonUtils.getJSONString(payload, $"deprecatedInfo.eventType", "unknown-type") + ": " +
                    JsonUtils.getJSONString(payload, $"deprecatedInfo.reason", "unknown-reason"));
            }

            long correlationId = raw["correlationId"].GetValue<long>();
            ListenerSourcePair? callback;
            if (JsonUtils.getJSONBool(payload, "success"))
            {
                lock (ackCallbackAccessLock)
                {
                    if (successCallbacks.TryGetValue(correlationId, out callback))
                    {
                        successCallbacks.Remove(correlationId);
                    }
                    errorCallbacks.Remove(correlationId);
                }
            }
            else
            {
                var reason = JsonUtils.getJSONString(payload, "reason", "unknown-reason");
                Logger.Information($"Error performing action: {reason}");
                if (!"internal-nack".Equals(reason))
                {
                    stateDispatcher.InvokeAction(() => listener?.OnError(reason));
                }
                lock (ackCallbackAccessLock)
                {
                    if (errorCallbacks.TryGetValue(correlationId, out callback))
                    {
                        errorCallbacks.Remove(correlationId);
                    }
                    successCallbacks.Remove(correlationId);
                }
            }

            // The callback runs on the thread pool, not on the thread that dispatched the reply;
            // if no callback was registered for the ID, callback is null and nothing runs. The Ack
            // carries the source object stored at registration.
            ThreadPool.QueueUserWorkItem(delegate { callback?.Callback?.Invoke(new Ack(payload, callback.Source)); });
        }

        /// <summary>
        /// Drops only a pending error callback; any success callback for the same ID is left in
        /// place.
        /// </summary>
        internal void RemoveErrorCallback(long correlationId)
        {
            lock (ackCallbackAccessLock)
            {
                errorCallbacks.Remove(correlationId);
            }
        }
    }
}
