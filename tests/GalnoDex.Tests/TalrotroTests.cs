/*
 * Drives ChannelManager from GalnoDex.Talrotro against a runtime process and a Terminal process
 * started through StandIn, with a channel client playing the desktop app. StartAsync connects the
 * manager to the runtime first. It then connects an adapter as desktop-app and a client on the
 * talrotro channel, with LogMessage and SubscriptionEvent handlers that queue what the manager
 * pushes. Requests go through Send, and Data and Error check the success flag before unwrapping
 * the data or the error message. The tests cover the API key, local and remote queries, the
 * unauthorized retry, subscriptions, disconnecting, proxy routing and command-line usage.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Talrotro;

namespace GalnoDex.Tests;

// T1-T9: GalnoDex.Talrotro's ChannelManager, joined as the start joins it, against the runtime and Terminal
// stand-ins, driven by a channel client that plays the desktop app. The local Terminal port is fixed (39393),
// so these tests share one class and run one at a time.
public class TalrotroTests : IDisposable
{
	/// <summary>
	/// The key passed to the Terminal process at start; a Connect with any other key is refused.
	/// </summary>
	private const string ApiKey = "test-key";
	private readonly StandIn runtime = StandIn.Runtime();
	private readonly StandIn terminal;
	private readonly ConcurrentQueue<JsonNode> logMessages = new();
	private readonly ConcurrentQueue<JsonNode> subscriptionEvents = new();
	private ChannelManager channelManager = null!;
	private IChannelClient client = null!;

	public TalrotroTests()
	{
		try
		{
			// If the Terminal process fails to start, the runtime started by the field initializer
			// is disposed before rethrowing, since xUnit does not call Dispose when the
			// constructor throws.
			terminal = StandIn.Start("Talrotro.Terminal.dll", new Regex(@"remote http://127\.0\.0\.1:(\d+)/tconnect/user"), new[] { ApiKey, "0" });
		}
		catch
		{
			runtime.Dispose();
			throw;
		}
	}

	private async Task StartAsync(ProxySettings? proxySettings = null)
	{
		// Without settings from the test, the proxy is on but bypasses local addresses.
		channelManager = new ChannelManager(proxySettings ?? new ProxySettings { UseProxy = true, BypassOnLocal = true },
			new Uri($"http://127.0.0.1:{terminal.Port}/tconnect/user"));
		// The manager's Connect is awaited first so the talrotro channel is open by the time the
		// client, created without Wait, connects.
		await channelManager.Connect("desktop-app", "license", runtime.Port, "realm", "talrotro").Within();
		var app = await runtime.ConnectAsync("desktop-app");
		client = app.GetService<IChannels>().CreateClient("talrotro", new { version = "1.0.0" });
		client.RegisterTopic<JsonNode>("LogMessage", message => logMessages.Enqueue(message));
		client.RegisterTopic<JsonNode>("SubscriptionEvent", message => subscriptionEvents.Enqueue(message));
		await client.ConnectAsync().Within();
	}

	/// <summary>
	/// A null payload selects the dispatch overload without one, as Disconnect uses.
	/// </summary>
	private Task<JsonNode> Send(string topic, object? payload = null) =>
		(payload == null ? client.DispatchAsync<JsonNode>(topic) : client.DispatchAsync<JsonNode>(topic, payload)).Within();

	private static JsonNode? Data(JsonNode response)
	{
		Assert.True((bool)response["success"]!, response["error"]?["message"]?.ToString());
		// The data field carries JSON as a string, so it is parsed again, and a response with no
		// data gives null.
		return response["data"] is { } data ? JsonNode.Parse((string)data!) : null;
	}

	private static string Error(JsonNode response)
	{
		Assert.False((bool)response["success"]!);
		return (string)response["error"]!["message"]!;
	}

	[Fact]
	public async Task ServesTheChannelUntilTheRuntimeGoes()
	{
		await StartAsync();
		// RuntimeClosed stays pending while the runtime lives and completes once its process is
		// killed.
		Assert.Null(Data(await Send("Connect", new { apiKey = ApiKey })));
		Assert.False(channelManager.RuntimeClosed.IsCompleted);
		runtime.Dispose();
		await channelManager.RuntimeClosed.Within();
	}

	[Fact]
	public async Task ConnectsWithTheApiKeyOrRefusesAnInvalidOne()
	{
		await StartAsync();
		Assert.Contains("Invalid API key", Error(await Send("Connect", new { apiKey = "wrong-key" })));
		Assert.Null(Data(await Send("Connect", new { apiKey = ApiKey })));
		// A successful Connect pushes a LogMessage to the client.
		Assert.Contains(logMessages, log => (string?)log["message"] == "Connected to the Terminal Connect services");
	}

	[Fact]
	public async Task ExecutesRequestsOnBothServices()
	{
		await StartAsync();
		Data(await Send("Connect", new { apiKey = ApiKey }));

		// The service field picks Local or Remote; both answer the greeting query, and an unknown
		// field comes back as an error message.
		Assert.Equal("Hello, Ann!", (string?)Data(await Send("ExecuteRequest", new { service = "Local", query = "{ greeting(name: \"Ann\") }" }))!["greeting"]);
		Assert.Equal("Hello, Bob!", (string?)Data(await Send("ExecuteRequest", new { service = "Remote", query = "{ greeting(name: \"Bob\") }" }))!["greeting"]);
		Assert.Contains("Cannot query field 'nosuch'", Error(await Send("ExecuteRequest", new { service = "Local", query = "{ nosuch }" })));
		Assert.Contains(logMessages, log => ((string?)log["message"])!.StartsWith("Executing Remote Terminal Service"));
	}

	[Fact]
	public async Task RemoteRequestsAreRetriedOnceWithAFreshBssoToken()
	{
		await StartAsync();
		Data(await Send("Connect", new { apiKey = ApiKey }));
		// A local token query runs first, and the remote request after it is expected to succeed
		// after one unauthorized response and a logged retry.
		var token = Data(await Send("ExecuteRequest", new { service = "Local", query = "{ bssoToken { ... on BssoToken { accessToken } } }" }));
		Assert.NotNull((string?)token!["bssoToken"]!["accessToken"]);

		Assert.Equal("Hello, Cy!", (string?)Data(await Send("ExecuteRequest", new { service = "Remote", query = "{ greeting(name: \"Cy\") }" }))!["greeting"]);
		Assert.Contains(logMessages, log => (string?)log["message"] == "Unauthorized response, retrying request");
	}

	[Fact]
	public async Task SubscriptionsDeliverEventsUntilCancelled()
	{
		await StartAsync();
		Data(await Send("Connect", new { apiKey = ApiKey }));
		// The Remote service refuses subscriptions; only Local creates them.
		Assert.Contains("does not support subscriptions", Error(await Send("CreateSubscription", new { service = "Remote", query = "subscription { counter(start: 1, step: 1) }" })));

		// counter(start: 10, step: 5) gives 10, 15, 20 in its first three events, each tagged with
		// the returned subscriptionId and carrying its data as a JSON string.
		var id = (string?)Data(await Send("CreateSubscription", new { service = "Local", query = "subscription { counter(start: 10, step: 5) }" }))!["subscriptionId"];
		await TaskExtensions.Until(() => subscriptionEvents.Count >= 3);
		var counters = subscriptionEvents.Take(3).Select(e => { Assert.Equal(id, (string?)e["subscriptionId"]); return (int)JsonNode.Parse((string)e["data"]!)!["counter"]!; });
		Assert.Equal(new[] { 10, 15, 20 }, counters);

		// An unknown id fails to cancel and the real one succeeds; events already in flight get
		// 300 ms, then no new event may arrive in the next 800 ms.
		Assert.Equal("The subscription does not exist", Error(await Send("CancelSubscription", new { service = "Local", subscriptionId = "unknown" })));
		Assert.Null(Data(await Send("CancelSubscription", new { service = "Local", subscriptionId = id })));
		await Task.Delay(300);
		var stopped = subscriptionEvents.Count;
		await Task.Delay(800);
		Assert.Equal(stopped, subscriptionEvents.Count);
	}

	[Fact]
	public async Task DisconnectEndsTheTerminalConnections()
	{
		await StartAsync();
		Data(await Send("Connect", new { apiKey = ApiKey }));
		Assert.Null(Data(await Send("Disconnect")));
		// After Disconnect a remote request fails because the Terminal connection is no longer
		// initialized.
		Assert.Equal("Terminal connection not initialized", Error(await Send("ExecuteRequest", new { service = "Remote", query = "{ greeting(name: \"Dee\") }" })));
	}

	[Fact]
	public async Task ProxySettingsRouteHttpAndWebSocketConnections()
	{
		using var proxy = new RecordingProxy();
		// BypassOnLocal is false so that loopback traffic also goes through the recording proxy.
		await StartAsync(new ProxySettings { OverrideEnabled = true, UseProxy = true, Address = $"http://127.0.0.1:{proxy.Port}", BypassOnLocal = false });
		Data(await Send("Connect", new { apiKey = ApiKey }));
		Data(await Send("ExecuteRequest", new { service = "Remote", query = "{ greeting(name: \"Eve\") }" }));

		// The proxy must have seen a CONNECT tunnel to localhost:39393 as well as plain POSTs to
		// the local v3 endpoint and the remote user endpoint.
		Assert.Contains(proxy.Requests, request => request == "CONNECT localhost:39393");
		Assert.Contains(proxy.Requests, request => request == "POST http://localhost:39393/terminal_connect/v3");
		Assert.Contains(proxy.Requests, request => request == $"POST http://127.0.0.1:{terminal.Port}/tconnect/user");
	}

	[Fact]
	public async Task WrongArgumentsPrintTheUsage()
	{
		// Console.Error is swapped for a StringWriter and restored in finally so the usage text
		// can be read back.
		var error = new StringWriter();
		var console = Console.Error;
		Console.SetError(error);
		try
		{
			// A port that does not parse makes Main return 1 and print the usage line.
			Assert.Equal(1, await App.Main(new[] { "desktop-app", "license", "not-a-port", "realm", "talrotro" }));
		}
		finally
		{
			Console.SetError(console);
		}
		Assert.StartsWith("Usage: GalnoDex.Talrotro <ownerUuid> <licenseKey> <port> <securityRealm> <channelName>", error.ToString());
	}

	public void Dispose()
	{
		terminal.Dispose();
		runtime.Dispose();
	}

	/// <summary>An HTTP proxy on 127.0.0.1 that records each connection's first request and relays it.</summary>
	private sealed class RecordingProxy : IDisposable
	{
		/// <summary>
		/// Port 0 gives a free loopback port, which is read back through Port once the listener has
		/// started.
		/// </summary>
		private readonly TcpListener listener = new(IPAddress.Loopback, 0);

		public RecordingProxy()
		{
			listener.Start();
			// The accept loop runs in the background; stopping the listener in Dispose makes the
			// pending accept throw, which ends the loop.
			_ = AcceptAsync();
		}

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public ConcurrentQueue<string> Requests { get; } = new();

		private async Task AcceptAsync()
		{
			while (true)
			{
				TcpClient incoming;
				try { incoming = await listener.AcceptTcpClientAsync(); }
				catch (ObjectDisposedException) { return; }
				catch (SocketException) { return; }
				// Each connection is relayed on its own task, so the loop goes straight back to
				// accepting.
				_ = RelayAsync(incoming);
			}
		}

		private async Task RelayAsync(TcpClient incoming)
		{
			using var _ = incoming;
			var stream = incoming.GetStream();
			var head = new List<byte>();
			var one = new byte[1];
			while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Add(one[0]);
			var requestLine = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0].Split(' ');
			// Only the method and target are recorded, such as "CONNECT localhost:39393".
			Requests.Enqueue($"{requestLine[0]} {requestLine[1]}");
			// A CONNECT target is host:port, so a scheme is added for Uri to parse it; other
			// requests carry an absolute URI.
			var target = requestLine[0] == "CONNECT" ? new Uri($"http://{requestLine[1]}") : new Uri(requestLine[1]);
			using var upstream = new TcpClient();
			// Every target is reached on loopback, using only the port of the requested host.
			await upstream.ConnectAsync(IPAddress.Loopback, target.Port);
			var upstreamStream = upstream.GetStream();
			// For CONNECT the proxy answers 200 itself and then relays raw bytes; otherwise the
			// head it already read is forwarded first.
			if (requestLine[0] == "CONNECT") await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
			else await upstreamStream.WriteAsync(head.ToArray());
			// Relaying stops when either direction ends, and the using declarations then close
			// both connections.
			await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
		}

		public void Dispose() => listener.Stop();
	}
}
