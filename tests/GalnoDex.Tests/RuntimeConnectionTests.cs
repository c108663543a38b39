/*
 * Tests adapters that connect to the runtime process from StandIn on its known port, with no
 * launch or port discovery. They cover the Connected and Disconnected events and reconnecting one
 * runtime object that still hears of new channels. They also cover refusing a UUID that is already
 * connected, the connect timeout when nothing listens, and WebSocketImpl joining a message that
 * spans several reads.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Channels;

namespace GalnoDex.Tests;

// L1: connecting to a running runtime on a known port.
public class RuntimeConnectionTests : IDisposable
{
	private readonly StandIn standIn = StandIn.Runtime();

	[Fact]
	public async Task ConnectsAndDisconnectsThroughTheFactory()
	{
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(StandIn.KnownPort(standIn.Port, "l1-caller"));
		var connected = new TaskCompletionSource();
		var disconnected = new TaskCompletionSource();
		runtime.Connected += (_, _) => connected.TrySetResult();
		runtime.Disconnected += (_, _) => disconnected.TrySetResult();

		await runtime.ConnectAsync().Within();
		await connected.Task.Within();
		Assert.True(runtime.IsConnected);
		// RuntimeID is set once the connection is up.
		Assert.NotNull(runtime.RuntimeID);

		await runtime.DisconnectAsync().Within();
		await disconnected.Task.Within();
		Assert.False(runtime.IsConnected);
	}

	[Fact]
	public async Task ReconnectsAndHearsOfNewChannelsAgain()
	{
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(StandIn.KnownPort(standIn.Port, "l1-again"));
		var disconnections = 0;
		runtime.Disconnected += (_, _) => Interlocked.Increment(ref disconnections);
		await runtime.ConnectAsync().Within();
		// This waiting client is left pending across the disconnect, before the reconnected
		// runtime is checked.
		_ = runtime.GetService<IChannels>().CreateClient(new ChannelConnectOptions("before") { Wait = true }).ConnectAsync();
		await runtime.DisconnectAsync().Within();

		await runtime.ConnectAsync().Within();
		var waiting = runtime.GetService<IChannels>().CreateClient(new ChannelConnectOptions("after") { Wait = true }).ConnectAsync();
		// Opening the "after" provider from another adapter is what releases the waiting client.
		await (await standIn.ConnectAsync("l1-provider")).GetService<IChannels>().CreateProvider("after").OpenAsync().Within();
		await waiting.Within();
		await runtime.DisconnectAsync().Within();
		// The delay lets any extra Disconnected event arrive; two connect and disconnect cycles
		// must give exactly two.
		await Task.Delay(500);
		Assert.Equal(2, disconnections);
	}

	[Fact]
	public async Task RefusedAuthorizationIsReported()
	{
		// Connecting "taken" first makes the runtime refuse a second adapter with the same UUID.
		await standIn.ConnectAsync("taken");
		var second = RuntimeFactory.Instance.GetRuntimeInstance(StandIn.KnownPort(standIn.Port, "taken"));
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => second.ConnectAsync().Within());
		Assert.Contains("already connected", error.Message);
		Assert.False(second.IsConnected);
	}

	[Fact]
	public async Task NothingListeningFailsWithinTheTimeout()
	{
		var options = StandIn.KnownPort(FreePort(), "nobody-home");
		// With nothing on the free port, the three-second connect timeout must fail ConnectAsync
		// inside the six-second limit.
		options.RuntimeConnectTimeout = 3000;
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(options);
		await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(6)));
		Assert.False(runtime.IsConnected);
	}

	[Fact]
	public async Task AMessageLongerThanAReadArrivesWhole()
	{
		var port = FreePort();
		using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
		listener.Start();
		// '€' is three bytes in UTF-8, so the message is 9000 bytes sent as one frame, and it must
		// arrive equal to the text.
		var text = new string('€', 3000);
		var serving = Task.Run(async () =>
		{
			var server = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
			await server.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
			// The server waits to receive something from the client, such as its close, before
			// closing its own output.
			await server.ReceiveAsync(new byte[16], CancellationToken.None);
			await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
		});
		var socket = new WebSocketImpl($"ws://127.0.0.1:{port}/", null!);
		var received = new TaskCompletionSource<string>();
		socket.MessageReceived += (_, e) => received.TrySetResult(e.Message);
		socket.Open();
		Assert.Equal(text, await received.Task.Within());
		socket.Dispose();
		await serving.Within();
	}

	private static int FreePort()
	{
		// Port 0 lets the system choose a free loopback port, and stopping the listener leaves
		// that number with nothing listening.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose() => standIn.Dispose();
}
