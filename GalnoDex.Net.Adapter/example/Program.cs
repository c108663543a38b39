// The library's example: a short console client that plays the desktop app driving GalnoDex.Talrotro.
// It connects to the runtime on its port, connects a channel client to <channelName> with an
// AdapterConnectionRequest {version}, sends "<Topic> <json>" lines read from stdin, and prints each answer
// and each LogMessage and SubscriptionEvent that it is sent.
// Usage: dotnet run --project GalnoDex.Net.Adapter/example -- <port> <uuid> <channelName>
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Channels;

// Exactly three arguments are required and the port must parse as an int; anything else prints
// usage and exits with code 1.
if (args.Length != 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: GalnoDex.Net.Adapter.Example <port> <uuid> <channelName>");
    return 1;
}

var runtime = RuntimeFactory.Instance.GetRuntimeInstance(new RuntimeOptions
{
    Port = port,
    UUID = args[1],
    RuntimeConnectOptions = RuntimeConnectOptions.DirectLaunch | RuntimeConnectOptions.UseExternal,
    PortDiscoveryMode = PortDiscoveryMode.None
});
await runtime.ConnectAsync();
Console.WriteLine($"Connected to the runtime on port {port} as {args[1]}");

// The anonymous object is the connection payload the channel receives, serialized as
// {"version":"1.0.0"}.
var client = runtime.GetService<IChannels>().CreateClient(new ChannelConnectOptions(args[2], new { version = "1.0.0" }) { Wait = true });
client.RegisterTopic<JsonNode>("LogMessage", message => Console.WriteLine($"LogMessage: {message.ToJsonString()}"));
client.RegisterTopic<JsonNode>("SubscriptionEvent", message => Console.WriteLine($"SubscriptionEvent: {message.ToJsonString()}"));
await client.ConnectAsync();
Console.WriteLine($"Connected to channel {args[2]}; type <Topic> <json>, for example: Connect {{\"apiKey\":\"demo-key\"}}");

// The loop ends when stdin ends, because ReadLine returns null; the disconnects below then run.
while (Console.ReadLine() is { } line)
{
    // Splits only at the first space, so the JSON may contain spaces: "Connect {\"a\": 1}" gives
    // "Connect" and "{\"a\": 1}".
    var parts = line.Trim().Split(' ', 2);
    if (parts[0].Length == 0)
    {
        continue;
    }
    try
    {
        // A line with no JSON is dispatched without a payload; invalid JSON throws in Parse and is
        // reported by the catch below.
        var answer = parts.Length == 2
            ? await client.DispatchAsync<JsonNode>(parts[0], JsonNode.Parse(parts[1])!)
            : await client.DispatchAsync<JsonNode>(parts[0]);
        Console.WriteLine($"{parts[0]}: {answer?.ToJsonString()}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{parts[0]} failed: {e.Message}");
    }
}

// The channel client is closed before the runtime connection it was created from.
await client.DisconnectAsync();
await runtime.DisconnectAsync();
return 0;
