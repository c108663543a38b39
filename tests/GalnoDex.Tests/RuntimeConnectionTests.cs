using GalnoDex.Net.Adapter;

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
		Assert.NotNull(runtime.RuntimeID);

		await runtime.DisconnectAsync().Within();
		await disconnected.Task.Within();
		Assert.False(runtime.IsConnected);
	}

	[Fact]
	public async Task RefusedAuthorizationIsReported()
	{
		await standIn.ConnectAsync("taken");
		var second = RuntimeFactory.Instance.GetRuntimeInstance(StandIn.KnownPort(standIn.Port, "taken"));
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => second.ConnectAsync().Within());
		Assert.Contains("already connected", error.Message);
		Assert.False(second.IsConnected);
	}

	[Fact]
	public async Task NothingListeningFailsWithinTheTimeout()
	{
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		var freePort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		var options = StandIn.KnownPort(freePort, "nobody-home");
		options.RuntimeConnectTimeout = 3000;
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(options);
		await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(6)));
		Assert.False(runtime.IsConnected);
	}

	public void Dispose() => standIn.Dispose();
}
