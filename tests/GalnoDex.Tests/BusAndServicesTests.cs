using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Analytics;
using GalnoDex.Net.Adapter.InterApplicationBus;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Tests;

// L5 (inter-application bus), L7 (usage), L8 (logging) and L9 (services) through the runtime stand-in.
public class BusAndServicesTests : IDisposable
{
	private readonly StandIn standIn = StandIn.Runtime();

	[Fact]
	public async Task SubscribersGetWhatIsPublishedUntilTheyUnsubscribe()
	{
		var a = (await standIn.ConnectAsync("bus-a")).GetService<IInterApplicationBus>();
		var b = (await standIn.ConnectAsync("bus-b")).GetService<IInterApplicationBus>();
		var subscribed = new ConcurrentQueue<string>();
		var unsubscribed = new ConcurrentQueue<string>();
		// b hears about subscriptions other clients make; each entry is the subscriber's uuid and
		// the topic, which is why a's subscriptions show up here as "bus-a …".
		b.AddSubscribeListener((uuid, topic) => subscribed.Enqueue($"{uuid} {topic}"));
		b.AddUnsubscribeListener((uuid, topic) => unsubscribed.Enqueue($"{uuid} {topic}"));
		var received = new ConcurrentQueue<string>();
		// Object messages are reduced to their price and strings are kept as they are, so "quotes
		// 10" and "quotes closed" can be told apart.
		InterAppMessageHandler handler = (source, topic, message) =>
			received.Enqueue($"{source} {topic} {(message.ValueKind == JsonValueKind.Object ? message.GetProperty("price").GetInt32() : message.GetString())}");

		a.Subscribe("quotes", handler);
		a.Subscribe("bus-b", "orders", handler);
		await TaskExtensions.Until(() => subscribed.Count == 2);
		// The notifications can arrive in either order, so they are sorted before comparing.
		Assert.Equal(new[] { "bus-a orders", "bus-a quotes" }, subscribed.Order());

		b.Publish("quotes", new { price = 10 });
		b.Publish("quotes", "closed");
		b.Publish("orders", new { price = 20 });
		await TaskExtensions.Until(() => received.Count == 3);
		Assert.Contains("bus-b quotes 10", received);
		Assert.Contains("bus-b quotes closed", received);
		Assert.Contains("bus-b orders 20", received);

		a.Unsubscribe("quotes", handler);
		await TaskExtensions.Until(() => unsubscribed.Count == 1);
		Assert.Equal("bus-a quotes", unsubscribed.Single());
		b.Publish("quotes", "ignored");
		b.Publish("orders", new { price = 30 });
		// "ignored" is published before orders 30, so once four messages are in, the extra 300 ms
		// leaves room for a late quote to appear if it had been delivered.
		await TaskExtensions.Until(() => received.Count == 4);
		await Task.Delay(300);
		Assert.Equal("bus-b orders 30", received.Last());
		Assert.DoesNotContain("bus-b quotes ignored", received);

		var alarmed = new TaskCompletionSource();
		// The handler throws; the later orders 40 arriving as the fifth message shows that one
		// failing handler does not stop later deliveries.
		a.Subscribe("alarm", (_, _, _) => { alarmed.TrySetResult(); throw new InvalidOperationException("a listener failed"); });
		await TaskExtensions.Until(() => subscribed.Count == 3);
		b.Publish("alarm", "ring");
		await alarmed.Task.Within();
		b.Publish("orders", new { price = 40 });
		await TaskExtensions.Until(() => received.Count == 5);
	}

	[Fact]
	public async Task SenderFilteredSubscriptionsIgnoreOtherSenders()
	{
		var a = (await standIn.ConnectAsync("filter-a")).GetService<IInterApplicationBus>();
		var c = (await standIn.ConnectAsync("filter-c")).GetService<IInterApplicationBus>();
		var received = new ConcurrentQueue<string>();
		a.Subscribe("filter-b", "orders", (source, topic, message) => received.Enqueue($"{source} {topic}"));
		a.Subscribe("news", (source, topic, message) => received.Enqueue($"{source} {topic}"));
		// There is no subscribe listener to wait on here, so a fixed delay lets both subscriptions
		// take effect before publishing.
		await Task.Delay(300);

		c.Publish("orders", "not from b");
		c.Publish("news", "from c");
		await TaskExtensions.Until(() => received.Count >= 1);
		await Task.Delay(300);
		// c's orders message is dropped because that subscription only accepts filter-b; the
		// unfiltered news message gets through.
		Assert.Equal(new[] { "filter-c news" }, received);
	}

	[Fact]
	public async Task UsageIsRegisteredOrRefusedWithTheReason()
	{
		var runtime = await standIn.ConnectAsync("usage");
		var usage = runtime.GetService<IRegisterUsage>();
		await usage.RegisterUsage("talrotro", "1.0").Within();
		var error = await Assert.ThrowsAsync<Exception>(() => usage.RegisterUsage("", "1.0").Within());
		Assert.Equal("register-usage needs a componentName", error.Message);
		var messaging = runtime.GetService<Net.Adapter.Interfaces.IRuntimeAPIMessaging>();
		// Reads the private callback dictionaries by reflection to check that neither the accepted
		// call nor the refused one leaves a pending callback behind.
		foreach (var callbacks in new[] { "successCallbacks", "errorCallbacks" })
			Assert.Empty((System.Collections.IDictionary)messaging.GetType().GetField(callbacks, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(messaging)!);
	}

	[Fact]
	public async Task TheCallersLoggingReceivesTheAdaptersTrace()
	{
		var logging = new CollectingLogging();
		RuntimeFactory.Instance.SetupLogging(logging);
		LogManager.Configuration.RuntimeTraceMessages = true;
		try
		{
			await standIn.ConnectAsync("traced");
			Assert.Contains(logging.Lines, line => line.StartsWith("Sending:") && line.Contains("request-authorization"));
			Assert.Contains(logging.Lines, line => line.StartsWith("Receiving:") && line.Contains("authorization-response"));
		}
		finally
		{
			// Logging and trace settings are static, so they are restored here to keep them from
			// leaking into other tests.
			RuntimeFactory.Instance.SetupLogging(new LogManagerImpl.TraceLogging());
			LogManager.Configuration.RuntimeTraceMessages = false;
		}
	}

	[Fact]
	public async Task ServicesGiveTheCallersImplementationBack()
	{
		// `Farewell`'s only constructor takes an `IAdapterFactory`, so getting it back shows the
		// runtime supplies that argument.
		RuntimeFactory.Instance.InstallService(typeof(IFarewell), typeof(Farewell));
		var runtime = await standIn.ConnectAsync("services");
		runtime.RegisterService<IGreeting, Greeting>();
		runtime.RegisterService<IGreeting, LoudGreeting>();
		// The later registration replaces the earlier one, and the next line shows the instance is
		// reused on every call.
		Assert.IsType<LoudGreeting>(runtime.GetService<IGreeting>());
		Assert.Same(runtime.GetService<IGreeting>(), runtime.GetService<IGreeting>());
		Assert.IsType<Farewell>(runtime.GetService<IFarewell>());
	}

	public interface IGreeting { }

	private class Greeting : IGreeting { }

	private class LoudGreeting : IGreeting { }

	public interface IFarewell { }

	private class Farewell : IFarewell
	{
		public Farewell(IAdapterFactory adapterFactory) { }
	}

	/// <summary>
	/// `GetLogger` returns this object for every type, so all loggers write to one queue; the
	/// exception overload keeps only the message.
	/// </summary>
	private class CollectingLogging : ILoggingImplementation, ILogger
	{
		public ConcurrentQueue<string> Lines { get; } = new();

		public ILogger GetLogger(Type type) => this;

		public void Debug(string message) => Lines.Enqueue(message);

		public void Debug(string message, Exception exception) => Lines.Enqueue(message);

		public void Information(string message) => Lines.Enqueue(message);

		public void Warning(string message) => Lines.Enqueue(message);

		public void Error(string message) => Lines.Enqueue(message);
	}

	public void Dispose() => standIn.Dispose();
}
