// Stand-in for the GalnoDex runtime, the desktop host program that this machine lacks. It is not the runtime:
// it serves the adapter's WebSocket protocol on ws://127.0.0.1:<port>/ and routes between the adapters
// connected to it - the file-token handshake, channels, channel events and the inter-application bus.
// Usage: GalnoDex.Runtime [port] [--security-realm=<realm>] [--version=<version>]
//                         [--runtime-information-channel-v6=<pipe>]
// With no port it takes a free one; with a pipe it reports {port, version, requestedVersion, securityRealm}
// over that pipe as Chromium IPC messages, as the runtime does for NamedPipeDiscoverer.
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using GalnoDex.Runtime;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var port = args.Select(a => int.TryParse(a, out var p) ? p : -1).FirstOrDefault(p => p >= 0);
string? Option(string name) => args.FirstOrDefault(a => a.StartsWith($"--{name}="))?.Split('=', 2)[1];

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var router = new Router();
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    await router.ServeAsync(await context.WebSockets.AcceptWebSocketAsync(), app.Lifetime.ApplicationStopping);
});
await app.StartAsync();
port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
Console.WriteLine($"GalnoDex runtime stand-in listening on ws://127.0.0.1:{port}/");

if (Option("runtime-information-channel-v6") is { } pipeName)
{
    // Launched for an adapter through the RVM: like the runtime, it goes when its last connection has gone.
    router.Emptied += () => app.Lifetime.StopApplication();
    var version = Option("version") ?? "stand-in";
    var report = new JsonObject { ["port"] = port, ["version"] = version, ["requestedVersion"] = version, ["securityRealm"] = Option("security-realm") };
    using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
    await pipe.ConnectAsync(10000);
    using var reader = new BinaryReader(pipe, Encoding.UTF8, true);
    reader.ReadBytes(24); // the adapter's hello: a 20-byte header and its process id
    using var writer = new BinaryWriter(pipe, Encoding.UTF8, true);
    void Header(uint size, uint type) { writer.Write(size); writer.Write(0); writer.Write(type); writer.Write(0u); writer.Write(0u); }
    Header(sizeof(int), 65535);
    writer.Write(Environment.ProcessId);
    var body = Encoding.UTF8.GetBytes(report.ToJsonString());
    Header((uint)(sizeof(uint) + body.Length), 0);
    writer.Write((uint)body.Length);
    writer.Write(body);
    writer.Flush();
    Console.WriteLine($"Reported port {port} on pipe {pipeName}");
}

await app.WaitForShutdownAsync();

namespace GalnoDex.Runtime
{
    /// <summary>One adapter connected over a WebSocket.</summary>
    class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? Uuid { get; set; }
        public bool Authorized { get; set; }
        public HashSet<string> EventKeys { get; } = new();
        public List<(string Topic, string Source)> Subscriptions { get; } = new();
    }

    record Channel(string Name, string Id, Connection Provider, JsonObject Identity);

    record Client(string EndpointId, Channel Channel, Connection Connection, JsonObject Identity);

    /// <summary>A message relayed to another adapter, whose answer becomes the sender's ack.</summary>
    record Relay(Connection Sender, long MessageId, Connection Target, Action? OnSuccess);

    class Router
    {
        const string AckToSender = "send-ack-to-sender";
        readonly object gate = new();
        readonly List<Connection> connections = new();
        readonly Dictionary<string, Channel> channels = new();
        readonly Dictionary<string, Client> clients = new();
        readonly Dictionary<string, Relay> relays = new();
        readonly Dictionary<string, (string Token, string File)> tokens = new();

        /// <summary>Raised when the last connection has closed.</summary>
        public event Action? Emptied;

        public async Task ServeAsync(WebSocket socket, CancellationToken stopping)
        {
            var connection = new Connection(socket);
            lock (gate) connections.Add(connection);
            var buffer = new byte[8192];
            var message = new MemoryStream();
            using var stopRegistration = stopping.Register(() => _ = CloseOutputAsync(connection));
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived) await CloseOutputAsync(connection);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    if (JsonNode.Parse(text) is JsonObject request)
                    {
                        await HandleAsync(connection, request);
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                await CloseAsync(connection);
            }
        }

        // The runtime is stopping: its connections are closed with a close frame, so the adapters see it go.
        static async Task CloseOutputAsync(Connection connection)
        {
            await connection.SendLock.WaitAsync();
            try
            {
                if (connection.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "runtime stopping", CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                connection.SendLock.Release();
            }
        }

        async Task HandleAsync(Connection connection, JsonObject request)
        {
            var action = (string?)request["action"] ?? "";
            var id = (long?)request["messageId"] ?? -1;
            var payload = request["payload"] as JsonObject ?? new JsonObject();
            if (!connection.Authorized && action is not ("request-external-authorization" or "request-authorization"))
            {
                await NakAsync(connection, id, "The connection is not authorized");
                return;
            }
            switch (action)
            {
                case "request-external-authorization":
                {
                    var uuid = (string?)payload["uuid"] ?? Guid.NewGuid().ToString();
                    var token = Guid.NewGuid().ToString();
                    var file = Path.Combine(Path.GetTempPath(), $"galnodex-{Guid.NewGuid():N}.token");
                    lock (gate) tokens[uuid] = (token, file);
                    await AckAsync(connection, id);
                    await SendAsync(connection, "external-authorization-response", new JsonObject { ["uuid"] = uuid, ["token"] = token, ["file"] = file });
                    break;
                }
                case "request-authorization":
                {
                    var uuid = (string?)payload["uuid"] ?? "";
                    string? reason;
                    lock (gate)
                    {
                        reason = !tokens.Remove(uuid, out var expected) ? $"No authorization was requested for {uuid}"
                            : !File.Exists(expected.File) || File.ReadAllText(expected.File) != expected.Token ? "The authorization token does not match"
                            : connections.Any(c => c.Authorized && c.Uuid == uuid) ? $"The uuid {uuid} is already connected"
                            : null;
                        if (expected.File != null) File.Delete(expected.File);
                        if (reason == null)
                        {
                            connection.Uuid = uuid;
                            connection.Authorized = true;
                        }
                    }
                    await AckAsync(connection, id);
                    await SendAsync(connection, "authorization-response", new JsonObject { ["success"] = reason == null, ["reason"] = reason });
                    Console.WriteLine(reason == null ? $"{uuid} connected" : $"{uuid} refused: {reason}");
                    break;
                }
                case "create-channel":
                {
                    var name = (string?)payload["channelName"] ?? "";
                    Channel? channel = null;
                    lock (gate)
                    {
                        if (!channels.ContainsKey(name))
                        {
                            var identity = new JsonObject { ["uuid"] = connection.Uuid, ["name"] = connection.Uuid, ["channelName"] = name, ["channelId"] = $"{connection.Uuid}/{name}/{Guid.NewGuid():N}" };
                            channel = channels[name] = new Channel(name, (string)identity["channelId"]!, connection, identity);
                        }
                    }
                    if (channel == null)
                    {
                        await NakAsync(connection, id, $"The channel {name} already exists");
                        break;
                    }
                    // Only the connections subscribed before the channel was made hear of it, not those that subscribe after the ack.
                    var subscribers = Subscribers("channel/connected");
                    await AckAsync(connection, id, channel.Identity.DeepClone());
                    await ChannelEventAsync("connected", channel, null, subscribers);
                    Console.WriteLine($"{connection.Uuid} opened channel {name}");
                    break;
                }
                case "connect-to-channel":
                {
                    var name = (string?)payload["channelName"] ?? "";
                    Channel? channel;
                    lock (gate) channels.TryGetValue(name, out channel);
                    if (channel == null)
                    {
                        await NakAsync(connection, id, "internal-nack");
                        break;
                    }
                    var endpointId = Guid.NewGuid().ToString();
                    var clientIdentity = new JsonObject { ["uuid"] = connection.Uuid, ["name"] = connection.Uuid, ["endpointId"] = endpointId };
                    var answer = new JsonObject { ["channelId"] = channel.Id, ["endpointId"] = endpointId, ["uuid"] = channel.Identity["uuid"]!.DeepClone(), ["channelName"] = name, ["name"] = channel.Identity["name"]!.DeepClone() };
                    var client = new Client(endpointId, channel, connection, new JsonObject { ["uuid"] = connection.Uuid, ["name"] = connection.Uuid, ["endpointId"] = endpointId, ["channelName"] = name, ["channelId"] = channel.Id });
                    await RelayAsync(new Relay(connection, id, channel.Provider, () => { lock (gate) clients[endpointId] = client; }), answer, relayed => new JsonObject
                    {
                        ["ackToSender"] = relayed,
                        ["providerIdentity"] = channel.Identity.DeepClone(),
                        ["clientIdentity"] = clientIdentity,
                        ["payload"] = payload["payload"]?.DeepClone(),
                        ["offer"] = payload["offer"]?.DeepClone()
                    }, "process-channel-connection");
                    break;
                }
                case "send-channel-message":
                {
                    var channelId = (string?)payload["channelId"];
                    var endpointId = (string?)payload["endpointId"];
                    Connection? target = null;
                    JsonObject? providerIdentity = null, senderIdentity = null;
                    lock (gate)
                    {
                        if (channelId != null && channels.Values.FirstOrDefault(c => c.Id == channelId) is { } channel)
                        {
                            target = channel.Provider;
                            providerIdentity = channel.Identity;
                            senderIdentity = clients.Values.FirstOrDefault(c => c.Connection == connection && c.Channel == channel && (endpointId == null || c.EndpointId == endpointId))?.Identity
                                ?? new JsonObject { ["uuid"] = connection.Uuid, ["name"] = connection.Uuid };
                        }
                        else if (endpointId != null && clients.TryGetValue(endpointId, out var client))
                        {
                            target = client.Connection;
                            providerIdentity = senderIdentity = client.Channel.Identity;
                        }
                    }
                    if (target == null)
                    {
                        await NakAsync(connection, id, "The channel message has no connected destination");
                        break;
                    }
                    var destination = payload.DeepClone().AsObject();
                    foreach (var key in new[] { "providerIdentity", "action", "payload" }) destination.Remove(key);
                    await RelayAsync(new Relay(connection, id, target, null), new JsonObject(), relayed => new JsonObject
                    {
                        ["ackToSender"] = relayed,
                        ["providerIdentity"] = providerIdentity!.DeepClone(),
                        ["senderIdentity"] = senderIdentity!.DeepClone(),
                        ["intendedTargetIdentity"] = destination,
                        ["action"] = payload["action"]?.DeepClone(),
                        ["payload"] = payload["payload"]?.DeepClone()
                    }, "process-channel-message");
                    break;
                }
                case AckToSender:
                {
                    Relay? relay;
                    lock (gate) relays.Remove((string?)payload["correlationId"] ?? "", out relay);
                    await AckAsync(connection, id);
                    if (relay == null) break;
                    if ((bool?)payload["success"] == true)
                    {
                        relay.OnSuccess?.Invoke();
                        await AckAsync(relay.Sender, relay.MessageId, payload["payload"]?.DeepClone());
                    }
                    else
                    {
                        await NakAsync(relay.Sender, relay.MessageId, (string?)payload["reason"] ?? "The destination refused the message");
                    }
                    break;
                }
                case "disconnect-from-channel":
                {
                    var name = (string?)payload["channelName"];
                    List<Client> leaving;
                    lock (gate) leaving = clients.Values.Where(c => c.Connection == connection && c.Channel.Name == name).ToList();
                    foreach (var client in leaving) await RemoveClientAsync(client);
                    await AckAsync(connection, id);
                    break;
                }
                case "subscribe-to-desktop-event":
                case "unsubscribe-to-desktop-event":
                {
                    var key = $"{payload["topic"]}/{payload["type"]}";
                    lock (gate) _ = action.StartsWith("subscribe") ? connection.EventKeys.Add(key) : connection.EventKeys.Remove(key);
                    await AckAsync(connection, id);
                    break;
                }
                case "subscribe":
                case "unsubscribe":
                {
                    var subscription = ((string?)payload["topic"] ?? "", (string?)payload["sourceUuid"] ?? "*");
                    bool changed;
                    lock (gate) changed = action == "subscribe" ? AddSubscription(connection, subscription) : connection.Subscriptions.Remove(subscription);
                    await AckAsync(connection, id);
                    if (changed) await SubscriberChangedAsync(connection, subscription, action == "subscribe" ? "subscriber-added" : "subscriber-removed");
                    break;
                }
                case "publish-message":
                {
                    var topic = (string?)payload["topic"];
                    List<Connection> receivers;
                    lock (gate) receivers = connections.Where(c => c.Authorized && c.Subscriptions.Any(s => s.Topic == topic && (s.Source == "*" || s.Source == connection.Uuid))).ToList();
                    await AckAsync(connection, id);
                    foreach (var receiver in receivers)
                    {
                        var message = new JsonObject { ["sourceUuid"] = connection.Uuid, ["sourceWindowName"] = connection.Uuid, ["destinationUuid"] = receiver.Uuid, ["topic"] = topic };
                        if (payload["messageString"] is { } messageString) message["messageString"] = messageString.DeepClone();
                        else message["message"] = payload["message"]?.DeepClone();
                        await SendAsync(receiver, "process-message", message);
                    }
                    break;
                }
                case "register-usage":
                    if (string.IsNullOrEmpty((string?)payload["data"]?["componentName"])) await NakAsync(connection, id, "register-usage needs a componentName");
                    else await AckAsync(connection, id);
                    break;
                case "raise-event":
                    await AckAsync(connection, id);
                    break;
                default:
                    await NakAsync(connection, id, $"Unknown action {action}");
                    break;
            }
        }

        static bool AddSubscription(Connection connection, (string, string) subscription)
        {
            if (connection.Subscriptions.Contains(subscription)) return false;
            connection.Subscriptions.Add(subscription);
            return true;
        }

        // The subscribed-to connections are told of a subscriber: the named source, or everyone for "*".
        async Task SubscriberChangedAsync(Connection subscriber, (string Topic, string Source) subscription, string action)
        {
            List<Connection> told;
            lock (gate) told = connections.Where(c => c.Authorized && (subscription.Source == "*" || c.Uuid == subscription.Source)).ToList();
            foreach (var connection in told)
            {
                await SendAsync(connection, action, new JsonObject { ["uuid"] = subscriber.Uuid, ["topic"] = subscription.Topic, ["senderUuid"] = subscription.Source });
            }
        }

        async Task RelayAsync(Relay relay, JsonObject answer, Func<JsonObject, JsonObject> relayedPayload, string relayedAction)
        {
            var correlationId = Guid.NewGuid().ToString();
            lock (gate) relays[correlationId] = relay;
            var ackToSender = new JsonObject { ["action"] = AckToSender, ["payload"] = new JsonObject { ["correlationId"] = correlationId, ["success"] = true, ["payload"] = answer } };
            await SendAsync(relay.Target, relayedAction, relayedPayload(ackToSender));
        }

        async Task RemoveClientAsync(Client client)
        {
            lock (gate) clients.Remove(client.EndpointId);
            await ChannelEventAsync("client-disconnected", client.Channel, client.EndpointId);
        }

        List<Connection> Subscribers(string eventKey)
        {
            lock (gate) return connections.Where(c => c.Authorized && c.EventKeys.Contains(eventKey)).ToList();
        }

        async Task ChannelEventAsync(string type, Channel channel, string? endpointId, List<Connection>? subscribers = null)
        {
            foreach (var connection in subscribers ?? Subscribers($"channel/{type}"))
            {
                await SendAsync(connection, "process-desktop-event", new JsonObject
                {
                    ["topic"] = "channel", ["type"] = type, ["channelName"] = channel.Name, ["channelId"] = channel.Id,
                    ["uuid"] = channel.Identity["uuid"]!.DeepClone(), ["name"] = channel.Identity["name"]!.DeepClone(), ["endpointId"] = endpointId
                });
            }
        }

        // A closed connection's channels are destroyed, its clients disconnected, its subscriptions removed,
        // and the messages waiting on it refused; the other side is told.
        async Task CloseAsync(Connection connection)
        {
            List<Channel> destroyed;
            List<Client> leaving;
            List<Relay> refused;
            lock (gate)
            {
                connections.Remove(connection);
                destroyed = channels.Values.Where(c => c.Provider == connection).ToList();
                destroyed.ForEach(c => channels.Remove(c.Name));
                leaving = clients.Values.Where(c => c.Connection == connection || destroyed.Contains(c.Channel)).ToList();
                var waiting = relays.Where(r => r.Value.Target == connection || r.Value.Sender == connection).ToList();
                waiting.ForEach(r => relays.Remove(r.Key));
                refused = waiting.Select(r => r.Value).Where(r => r.Sender != connection).ToList();
            }
            foreach (var relay in refused) await NakAsync(relay.Sender, relay.MessageId, "The destination's connection closed");
            foreach (var client in leaving) await RemoveClientAsync(client);
            foreach (var channel in destroyed) await ChannelEventAsync("disconnected", channel, null);
            foreach (var subscription in connection.Subscriptions.ToList()) await SubscriberChangedAsync(connection, subscription, "subscriber-removed");
            if (connection.Uuid != null) Console.WriteLine($"{connection.Uuid} disconnected");
            bool empty;
            lock (gate) empty = connections.Count == 0;
            if (empty) Emptied?.Invoke();
        }

        Task AckAsync(Connection connection, long id, JsonNode? data = null) =>
            WriteAsync(connection, new JsonObject { ["action"] = "ack", ["correlationId"] = id, ["payload"] = new JsonObject { ["success"] = true, ["data"] = data } });

        Task NakAsync(Connection connection, long id, string reason) =>
            WriteAsync(connection, new JsonObject { ["action"] = "ack", ["correlationId"] = id, ["payload"] = new JsonObject { ["success"] = false, ["reason"] = reason } });

        Task SendAsync(Connection connection, string action, JsonObject payload) =>
            WriteAsync(connection, new JsonObject { ["action"] = action, ["payload"] = payload });

        static async Task WriteAsync(Connection connection, JsonObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
            await connection.SendLock.WaitAsync();
            try
            {
                if (connection.Socket.State == WebSocketState.Open)
                {
                    await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                connection.SendLock.Release();
            }
        }
    }
}
