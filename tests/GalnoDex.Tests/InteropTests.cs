/*
 * Tests interop context sharing through a broker that one adapter creates and two others join as
 * clients, all over channels on the runtime process from StandIn. StartAsync creates the broker
 * before either client connects, because ConnectAsync names it. It also returns the first client's
 * runtime so that a test can drop it. The tests cover the list of context groups, filtering
 * handlers by context type, leaving and rejoining groups, and the broker's refusals. They also
 * cover joining another client into a group and delivering the group's last context on joining or
 * on adding a handler.
 */
using System.Collections.Concurrent;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Interop;

namespace GalnoDex.Tests;

// L6: a broker made in .NET and two interop clients in three adapters, over channels through the runtime stand-in.
public class InteropTests : IDisposable
{
	private readonly StandIn standIn = StandIn.Runtime();

	/// <summary>
	/// Builds an fdc3.instrument context whose Id holds the ticker, which the handlers and
	/// assertions read back.
	/// </summary>
	private static Context Instrument(string ticker) => new() { Type = "fdc3.instrument", Id = new() { ["ticker"] = ticker } };

	private async Task<(IInteropClient, IInteropClient, IRuntime)> StartAsync(string broker)
	{
		// The broker adapter's runtime is not kept; it stays connected until the runtime process
		// is disposed.
		await (await standIn.ConnectAsync($"{broker}-broker")).GetService<IInterop>().CreateAsync(broker).Within();
		var firstRuntime = await standIn.ConnectAsync($"{broker}-first");
		var first = await firstRuntime.GetService<IInterop>().ConnectAsync(broker).Within();
		var second = await (await standIn.ConnectAsync($"{broker}-second")).GetService<IInterop>().ConnectAsync(broker).Within();
		return (first, second, firstRuntime);
	}

	[Fact]
	public async Task ClientsShareContextThroughTheirGroup()
	{
		var (first, second, _) = await StartAsync("demo");
		Assert.Equal(new[] { "green", "purple", "orange", "red", "pink", "yellow" }, (await first.GetContextGroupsAsync().Within()).Select(g => g.Id));
		var red = await first.GetInfoForContextGroupAsync("red").Within();
		Assert.Equal(("red", "#FF5E60"), (red.DisplayMetadata.Name, red.DisplayMetadata.Color));

		var received = new ConcurrentQueue<string>();
		// Held in a variable so that the same delegate can be passed to RemoveContextHandlerAsync
		// later.
		ContextHandler any = context => received.Enqueue($"any {context.Type} {context.Id?["ticker"]}");
		await first.AddContextHandlerAsync(any).Within();
		// With a type filter this handler only takes fdc3.instrument, so one SetContextAsync gives
		// two entries.
		await first.AddContextHandlerAsync(context => received.Enqueue($"instrument {context.Id!["ticker"]}"), "fdc3.instrument").Within();
		await first.JoinContextGroupAsync("green").Within();
		await second.JoinContextGroupAsync("green").Within();
		await second.SetContextAsync(Instrument("AAPL")).Within();
		// Until polls every 50 ms up to 200 times; Order sorts the queue because the two handlers
		// may run in either order.
		await TaskExtensions.Until(() => received.Count == 2);
		Assert.Equal(new[] { "any fdc3.instrument AAPL", "instrument AAPL" }, received.Order());
		Assert.Equal(2, (await second.GetAllClientsInContextGroupAsync("green").Within()).Length);

		await first.RemoveFromContextGroupAsync().Within();
		await second.SetContextAsync(Instrument("MSFT")).Within();
		// After leaving the group the MSFT context must not reach first; the delay gives a stray
		// delivery time to appear.
		await Task.Delay(300);
		Assert.Equal(2, received.Count);

		await first.RemoveContextHandlerAsync(any).Within();
		// Rejoining green delivers its current context, MSFT, to the instrument handler only,
		// since the unfiltered one was removed.
		await first.JoinContextGroupAsync("green").Within();
		await TaskExtensions.Until(() => received.Count == 3);
		Assert.Equal("instrument MSFT", received.Last());
	}

	[Fact]
	public async Task TheBrokerFiltersDeliversOnJoiningAndRefuses()
	{
		var (first, second, firstRuntime) = await StartAsync("rules");
		var received = new ConcurrentQueue<string>();
		await first.AddContextHandlerAsync(context => received.Enqueue($"any {context.Type}")).Within();
		await first.AddContextHandlerAsync(context => received.Enqueue($"instrument {context.Type}"), "fdc3.instrument").Within();

		// Setting context before joining any group and joining an unknown group both fail with the
		// broker's messages.
		var notJoined = await Assert.ThrowsAnyAsync<Exception>(() => second.SetContextAsync(Instrument("IBM")).Within());
		Assert.Contains("You must join a context group before you can set context.", notJoined.Message);
		var noGroup = await Assert.ThrowsAnyAsync<Exception>(() => second.JoinContextGroupAsync("blue").Within());
		Assert.Contains("Attempting to join a context group that does not exist: blue", noGroup.Message);

		await second.JoinContextGroupAsync("orange").Within();
		await second.SetContextAsync(new Context { Type = "fdc3.contact", Name = "Ann" }).Within();
		// second is the only member of orange, so its endpoint is passed to JoinContextGroupAsync
		// to move second, not first, into purple.
		var secondEndpoint = (await first.GetAllClientsInContextGroupAsync("orange").Within()).Single();
		await first.JoinContextGroupAsync("purple", secondEndpoint).Within();
		Assert.Single(await second.GetAllClientsInContextGroupAsync("purple").Within());
		Assert.Empty(await second.GetAllClientsInContextGroupAsync("orange").Within());

		await first.JoinContextGroupAsync("orange").Within();
		// Joining orange hands first the current contact context, which only the unfiltered
		// handler accepts; the contact handler added next receives the same context, and the delay
		// checks nothing more arrives.
		await TaskExtensions.Until(() => received.Count == 1);
		await first.AddContextHandlerAsync(context => received.Enqueue($"contact {context.Name}"), "fdc3.contact").Within();
		await TaskExtensions.Until(() => received.Count == 2);
		await Task.Delay(300);
		Assert.Equal(new[] { "any fdc3.contact", "contact Ann" }, received);

		var remaining = new ConcurrentQueue<string>();
		await second.AddContextHandlerAsync(context => remaining.Enqueue(context.Type)).Within();
		await second.JoinContextGroupAsync("orange").Within();
		await firstRuntime.DisconnectAsync().Within();
		// Disconnecting first's runtime must drop it from orange, so the test waits for one member
		// before second sets context.
		await TaskExtensions.Until(() => second.GetAllClientsInContextGroupAsync("orange").Result.Length == 1);
		await second.SetContextAsync(Instrument("IBM")).Within();
		await TaskExtensions.Until(() => remaining.Count == 2);
		// second's handler sees the contact on joining and then its own IBM context.
		Assert.Equal(new[] { "fdc3.contact", "fdc3.instrument" }, remaining);
	}

	public void Dispose() => standIn.Dispose();
}
