/*
 * Exercises channel providers and clients through the runtime process that StandIn starts for each
 * test. Each test connects separate adapters under distinct UUIDs. One adapter registers topic
 * handlers on a provider before OpenAsync, and another creates a client and connects. The tests
 * then check dispatch both ways, broadcast, connect and disconnect events, clients that wait for a
 * provider, and provider failures reaching the client. Every await is bounded by Within, so a lost
 * message fails after twenty seconds instead of hanging.
 */
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Channels;

namespace GalnoDex.Tests;

// L4: a provider and a client in two adapters, routed by the runtime stand-in.
public class ChannelTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own runtime process and port,
	/// and Dispose kills it.
	/// </summary>
	private readonly StandIn standIn = StandIn.Runtime();

	[Fact]
	public async Task ProviderAndClientTalkBothWays()
	{
		var providerRuntime = await standIn.ConnectAsync("provider-app");
		var clientRuntime = await standIn.ConnectAsync("client-app");
		var provider = providerRuntime.GetService<IChannels>().CreateProvider("demo");
		// These sources turn provider events raised on other threads into awaitable results;
		// TrySetResult keeps a repeated event from throwing.
		var connected = new TaskCompletionSource<ChannelConnectedEventArgs>();
		var disconnected = new TaskCompletionSource<IChannelClient>();
		var noted = new TaskCompletionSource<string>();
		provider.ClientConnected += (_, e) => connected.TrySetResult(e);
		provider.ClientDisconnected += (_, e) => disconnected.TrySetResult(e.Client);
		// The handler reads a and b from the JSON payload, so dispatching { a = 2, b = 3 } returns
		// 5.
		provider.RegisterTopic<JsonNode, int>("add", payload => (int)payload["a"]! + (int)payload["b"]!);
		provider.RegisterTopic<string>("note", text => noted.TrySetResult(text));
		// This handler form also receives the sending client, so "hi" from client-app comes back
		// as "hi client-app".
		provider.RegisterTopic<string, string>("whoami", (string greeting, IChannelClient sender) => $"{greeting} {sender.RemoteEndpoint.Uuid}");
		await provider.OpenAsync().Within();

		// The anonymous object is the connect payload, which the provider sees as Payload in
		// ClientConnected.
		var client = clientRuntime.GetService<IChannels>().CreateClient("demo", new { version = "1.0" });
		var pushes = new List<string>();
		var twoPushes = new TaskCompletionSource();
		// Pushes may arrive on pool threads, so the list is locked, and the second push completes
		// twoPushes before the order is compared.
		client.RegisterTopic<string>("push", text => { lock (pushes) { pushes.Add(text); if (pushes.Count == 2) twoPushes.TrySetResult(); } });
		await client.ConnectAsync().Within();

		var connection = await connected.Task.Within();
		Assert.Equal("1.0", (string?)connection.Payload["version"]);
		Assert.Equal(ProtocolType.Classic, connection.Client.Options.Protocol);
		Assert.Equal(5, await client.DispatchAsync<int>("add", new { a = 2, b = 3 }).Within());
		await client.DispatchAsync("note", "hello").Within();
		Assert.Equal("hello", await noted.Task.Within());
		Assert.Equal("hi client-app", await client.DispatchAsync<string>("whoami", "hi").Within());

		// connection.Client is the provider's handle on this one client, while BroadcastAsync
		// reaches every connected client; awaiting the direct push first fixes the expected order.
		await connection.Client.DispatchAsync("push", "direct").Within();
		await provider.BroadcastAsync("push", "everyone").Within();
		await twoPushes.Task.Within();
		Assert.Equal(new[] { "direct", "everyone" }, pushes);

		await client.DisconnectAsync().Within();
		Assert.Same(connection.Client, await disconnected.Task.Within());

		// The previous source has already completed, so a fresh one is needed to see the second
		// disconnect after the same client reconnects.
		disconnected = new TaskCompletionSource<IChannelClient>();
		await client.ConnectAsync().Within();
		await client.DisconnectAsync().Within();
		await disconnected.Task.Within();
	}

	[Fact]
	public async Task WaitingClientConnectsOnceTheProviderOpens()
	{
		var clientRuntime = await standIn.ConnectAsync("early-client");
		var providerRuntime = await standIn.ConnectAsync("late-provider");
		// Wait = true makes ConnectAsync stay pending until a provider named "later" opens,
		// instead of failing at once.
		var client = clientRuntime.GetService<IChannels>().CreateClient(new ChannelConnectOptions("later") { Wait = true });
		var connecting = client.ConnectAsync();
		var refused = clientRuntime.GetService<IChannels>().CreateClient(new ChannelConnectOptions("closed") { Wait = true }).ConnectAsync();
		await Task.Delay(500);
		Assert.False(connecting.IsCompleted);

		var refusing = providerRuntime.GetService<IChannels>().CreateProvider("closed");
		// Throwing from ClientConnected rejects the client, and the exception's message surfaces
		// in the refused client's ConnectAsync.
		refusing.ClientConnected += (_, _) => throw new InvalidOperationException("no clients today");
		await refusing.OpenAsync().Within();
		Assert.Contains("no clients today", (await Assert.ThrowsAnyAsync<Exception>(() => refused.Within())).Message);

		var provider = providerRuntime.GetService<IChannels>().CreateProvider("later");
		provider.RegisterTopic("ping", () => "pong");
		await provider.OpenAsync().Within();
		// Opening the "later" provider releases the pending connect, after which the parameterless
		// ping returns "pong".
		await connecting.Within();
		Assert.Equal("pong", await client.DispatchAsync<string>("ping").Within());
	}

	[Fact]
	public async Task UnregisteredTopicFailsWithTheProvidersReason()
	{
		var providerRuntime = await standIn.ConnectAsync("strict-provider");
		var clientRuntime = await standIn.ConnectAsync("curious-client");
		var provider = providerRuntime.GetService<IChannels>().CreateProvider("strict");
		provider.RegisterTopic("known", () => 1);
		provider.RegisterTopic("cancelled", () => Task.FromCanceled<int>(new CancellationToken(true)));
		await provider.OpenAsync().Within();
		var client = clientRuntime.GetService<IChannels>().CreateClient("strict");
		await client.ConnectAsync().Within();

		// A topic the provider never registered fails on the client with the provider's message,
		// and a canceled handler task reports its cancellation text as an error.
		var error = await Assert.ThrowsAnyAsync<Exception>(() => client.DispatchAsync<int>("unknown").Within());
		Assert.Contains("No registered action.", error.Message);
		error = await Assert.ThrowsAnyAsync<Exception>(() => client.DispatchAsync<int>("cancelled").Within());
		Assert.Contains("A task was canceled.", error.Message);
	}

	public void Dispose() => standIn.Dispose();
}
