// Replacement for GraphQL.Client, which no registry here serves: the client members that GalnoDex.Talrotro calls,
// written from its callers. A query is an HTTP POST of {query} to EndPoint through the HttpClient it is given, so
// that client's handlers and headers apply. Subscriptions use the "graphql-ws" WebSocket protocol on
// WebSocketEndPoint: connection_init with the init payload, then start / data / error / complete / stop.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Serializer.SystemTextJson;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri? EndPoint { get; set; }

        public string MediaType { get; set; } = "application/json";

        /// <summary>
        /// The stub ignores this flag: queries and mutations always go out as HTTP POST, whereas
        /// GraphQL.Client sends them over the WebSocket when it is true.
        /// </summary>
        public bool UseWebSocketForQueriesAndMutations { get; set; }

        public Uri? WebSocketEndPoint { get; set; }

        /// <summary>
        /// The stub only offers this value as a subprotocol and always exchanges graphql-ws
        /// messages, whereas GraphQL.Client switches to the graphql-transport-ws message set when
        /// that protocol is chosen.
        /// </summary>
        public string? WebSocketProtocol { get; set; }

        public Func<GraphQLHttpClientOptions, object?> ConfigureWebSocketConnectionInitPayload { get; set; } = _ => null;

        public Action<ClientWebSocketOptions> ConfigureWebsocketOptions { get; set; } = _ => { };
    }

    public class GraphQLHttpClient : IDisposable
    {
        private readonly GraphQLHttpClientOptions options;
        private readonly SystemTextJsonSerializer serializer;
        private readonly HttpClient httpClient;
        private readonly BehaviorSubject<GraphQLWebsocketConnectionState> connectionState = new(GraphQLWebsocketConnectionState.Disconnected);
        private readonly Subject<Exception> receiveErrors = new();
        private readonly ConcurrentDictionary<string, IObserver<JsonElement>> streams = new();
        private readonly SemaphoreSlim connectLock = new(1, 1);
        private readonly SemaphoreSlim sendLock = new(1, 1);
        private readonly CancellationTokenSource disposed = new();
        private ClientWebSocket? socket;
        private TaskCompletionSource? acknowledged;
        private int nextId;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, SystemTextJsonSerializer serializer, HttpClient httpClient)
        {
            this.options = options;
            this.serializer = serializer;
            this.httpClient = httpClient;
        }

        public IObservable<GraphQLWebsocketConnectionState> WebsocketConnectionState => connectionState.DistinctUntilChanged();

        public IObservable<Exception> WebSocketReceiveErrors => receiveErrors;

        /// <summary>
        /// Unlike GraphQL.Client, this takes no cancellation token, so a pending request ends early
        /// only when the client is disposed.
        /// </summary>
        public async Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request)
        {
            // The stub posts only the query text, serialized with default System.Text.Json options
            // rather than through the given serializer, whereas GraphQL.Client sends the whole
            // request through its serializer.
            using var content = new StringContent(JsonSerializer.Serialize(new { query = request.Query }), Encoding.UTF8, options.MediaType);
            using var response = await httpClient.PostAsync(options.EndPoint, content, disposed.Token);
            var body = await response.Content.ReadAsStringAsync(disposed.Token);
            JsonDocument? document = null;
            try
            {
                document = JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
            }
            using (document)
            {
                // A GraphQL answer is read whatever the status (validation errors come with 400); anything else is an HTTP failure.
                if (document?.RootElement is { ValueKind: JsonValueKind.Object } root && (root.TryGetProperty("data", out _) || root.TryGetProperty("errors", out _)))
                {
                    return serializer.ReadResponse<T>(root);
                }
                response.EnsureSuccessStatusCode();
                throw new HttpRequestException($"The answer from {options.EndPoint} is not a GraphQL response");
            }
        }

        public async Task InitializeWebsocketConnection()
        {
            await connectLock.WaitAsync(disposed.Token);
            try
            {
                if (socket?.State == WebSocketState.Open)
                {
                    return;
                }
                connectionState.OnNext(GraphQLWebsocketConnectionState.Connecting);
                socket?.Dispose();
                socket = new ClientWebSocket();
                if (options.WebSocketProtocol != null)
                {
                    socket.Options.AddSubProtocol(options.WebSocketProtocol);
                }
                options.ConfigureWebsocketOptions(socket.Options);
                acknowledged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // With no WebSocketEndPoint set, the stub connects to EndPoint unchanged, whereas
                // GraphQL.Client derives a ws or wss address from it by swapping the scheme.
                await socket.ConnectAsync(options.WebSocketEndPoint ?? options.EndPoint!, disposed.Token);
                _ = ReceiveAsync(socket);
                await SendAsync(new { type = "connection_init", payload = options.ConfigureWebSocketConnectionInitPayload(options) });
                await acknowledged.Task.WaitAsync(TimeSpan.FromSeconds(10), disposed.Token);
                connectionState.OnNext(GraphQLWebsocketConnectionState.Connected);
            }
            catch
            {
                connectionState.OnNext(GraphQLWebsocketConnectionState.Disconnected);
                throw;
            }
            finally
            {
                connectLock.Release();
            }
        }

        // Errors reach the subscriber as responses with Errors, never as OnError.
        public IObservable<GraphQLResponse<T>> CreateSubscriptionStream<T>(GraphQLRequest request) =>
            Observable.Create<GraphQLResponse<T>>(async observer =>
            {
                var id = Interlocked.Increment(ref nextId).ToString();
                try
                {
                    await InitializeWebsocketConnection();
                    streams[id] = System.Reactive.Observer.Create<JsonElement>(
                        payload => observer.OnNext(serializer.ReadResponse<T>(payload)), _ => observer.OnCompleted(), observer.OnCompleted);
                    await SendAsync(new { id, type = "start", payload = new { query = request.Query } });
                }
                catch (Exception ex)
                {
                    streams.TryRemove(id, out _);
                    observer.OnNext(new GraphQLResponse<T> { Errors = new[] { new GraphQLError { Message = ex.Message } } });
                    observer.OnCompleted();
                    return Disposable.Empty;
                }
                return Disposable.Create(() =>
                {
                    if (streams.TryRemove(id, out _) && socket?.State == WebSocketState.Open)
                    {
                        _ = SendAsync(new { id, type = "stop" });
                    }
                });
            });

        private async Task SendAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await sendLock.WaitAsync();
            try
            {
                await socket!.SendAsync(bytes, WebSocketMessageType.Text, true, disposed.Token);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task ReceiveAsync(ClientWebSocket webSocket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    var result = await webSocket.ReceiveAsync(buffer, disposed.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    using var document = JsonDocument.Parse(message.ToArray());
                    message.SetLength(0);
                    Dispatch(document.RootElement);
                }
            }
            catch (Exception ex) when (!disposed.IsCancellationRequested)
            {
                acknowledged?.TrySetException(ex);
                receiveErrors.OnNext(ex);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                acknowledged?.TrySetException(new WebSocketException("The WebSocket connection closed"));
                CompleteStreams();
                if (!disposed.IsCancellationRequested) connectionState.OnNext(GraphQLWebsocketConnectionState.Disconnected);
            }
        }

        private void Dispatch(JsonElement message)
        {
            var type = message.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
            var id = message.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? "" : "";
            var payload = message.TryGetProperty("payload", out var payloadElement) ? payloadElement.Clone() : default;
            switch (type)
            {
                case "connection_ack":
                    acknowledged?.TrySetResult();
                    break;
                case "connection_error":
                    var error = new WebSocketException($"The connection was refused: {payload}");
                    acknowledged?.TrySetException(error);
                    receiveErrors.OnNext(error);
                    break;
                case "data" when streams.TryGetValue(id, out var stream):
                    stream.OnNext(payload);
                    break;
                case "error" when streams.TryRemove(id, out var stream):
                    stream.OnNext(payload);
                    stream.OnCompleted();
                    break;
                case "complete" when streams.TryRemove(id, out var stream):
                    stream.OnCompleted();
                    break;
            }
        }

        private void CompleteStreams()
        {
            foreach (var id in streams.Keys)
            {
                if (streams.TryRemove(id, out var stream)) stream.OnCompleted();
            }
        }

        public void Dispose()
        {
            if (disposed.IsCancellationRequested)
            {
                return;
            }
            try
            {
                if (socket?.State == WebSocketState.Open)
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disposed", CancellationToken.None).Wait(1000);
                }
            }
            catch (Exception)
            {
                // The socket is aborted below either way.
            }
            disposed.Cancel();
            CompleteStreams();
            socket?.Abort();
            socket?.Dispose();
            connectionState.OnNext(GraphQLWebsocketConnectionState.Disconnected);
            connectionState.OnCompleted();
            receiveErrors.OnCompleted();
        }
    }
}
