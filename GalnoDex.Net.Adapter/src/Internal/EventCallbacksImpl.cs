using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Supports subscription for events from the Runtime and dispatch of event notification messages from the Runtime.
/// Implements mapped (untyped) event data handling and common (typed) desktop data based dispatch of data. 
/// Events from Desktop are dispatched as process-desktop-event actions and the desktop
/// event is the payload for dispatch.
/// </summary>
internal class EventCallbacksImpl : IEventCallbacks
{
	public EventCallbacksImpl(IAdapterFactory adapterFactory)
	{
		runtimeAPIMessaging    = adapterFactory.GetInstance<IRuntimeAPIMessaging>();
		desktopEventDispatcher = new ActionDispatcher("EventCallbacksImpl:DesktopEventDispatcher");
		desktopEventDispatcher.Start();
		// Every process-desktop-event result is routed to ProcessDesktopEvent, which fans it out
		// to typed and mapped listeners.
		adapterFactory.GetInstance<IActionResultDispatcher>()
		              .RegisterActionHandler("process-desktop-event",
		                                     typeof(EventCallbacksImpl),
		                                     this.ProcessDesktopEvent);
	}

	/// <summary>
	/// Adds an event listener and calls subscription if appropriate.
	/// </summary>
	/// <param name="topic"></param>
	/// <param name="uuid"></param>
	/// <param name="name"></param>
	/// <param name="type"></param>
	/// <param name="listener">Callback to invoke the event</param>
	/// <param name="callback">Callback invoked by RuntimeAPIMessaging when the subscription succeeds.</param>
	/// <param name="errorCallback">Callback invoked by RuntimeAPIMessaging when a reject is received.</param>
	/// <param name="source">Captured by the call to subscribe. RuntimeAPIMessaging extracts this as the source on the result.  Pass on to caller's callback.</param>
	public void AddEventCallback(string    topic,
								 string    uuid,
								 string    name,
								 string    type,
								 AckCallback listener,
								 AckCallback callback,
								 AckCallback errorCallback,
								 object?   source)
	{
		var subscribePayload = new SubscribeDesktopEventPayload()
							   {
								   Topic = topic,
								   Uuid  = uuid,
								   Name  = name,
								   Type  = type
							   };
		AddEventCallback(subscribePayload, listener, callback, errorCallback, source);
	}

	internal void AddEventCallback(SubscribeDesktopEventPayload subscribePayload,
								   AckCallback                  listener,
								   AckCallback?                 successCallback,
								   AckCallback?                 errorCallback,
								   object?                      source)
	{
		lock (eventAccessLock)
		{
			List<ListenerSourcePair>? callbackList =
				GetCallbackList(subscribePayload.Topic, subscribePayload.Type, subscribePayload.Uuid, subscribePayload.Name);

			// This is null only when topic or type is null; then nothing is subscribed and the
			// listener is dropped.
			if (callbackList == null)
				return;

			// Only the first listener for a key sends the subscribe request. Later listeners join
			// the list, and their success and error callbacks are never called.
			if (!callbackList.Any())
			{
				runtimeAPIMessaging.SendPayload(subscribePayload, successCallback, errorCallback, source);
			}

			callbackList.Add(new ListenerSourcePair(listener, source));
		}
	}

	/// <summary>
	/// Remove a listener from Mapped Events.
	/// </summary>
	/// <param name="topic"></param>
	/// <param name="uuid"></param>
	/// <param name="name"></param>
	/// <param name="type"></param>
	/// <param name="listener"></param>
	public void RemoveMappedEventCallback(string topic, string uuid, string name, string type, Action<JsonNode?> listener)
	{
		string key = GenerateEventCallbackKey(topic, type, uuid, name);
		lock (mappedEventAccessLock)
		{
			if (mappedEventCallbackMap.TryGetValue(key, out Action<JsonNode?>? callbacks))
			{
				// Delegate.Remove drops the last occurrence of listener and returns null once none
				// remain. That null is what triggers the unsubscribe below.
				Action<JsonNode?>? newCallbacks = (Action<JsonNode?>)Delegate.Remove(callbacks, listener);
				if (newCallbacks != null)
				{
					mappedEventCallbackMap[key] = newCallbacks;
				}
				else
				{
					mappedEventCallbackMap.Remove(key);
					var unsubscribePayload = new UnsubscribeDesktopEventPayload() { Topic = topic, Uuid = uuid, Name = name, Type = type };
					runtimeAPIMessaging.SendPayload(unsubscribePayload, null, null, null);
				}
			}
		}
	}

	/// <summary>
	/// Add a subscription to the Mapped Events Subscription Manager.
	/// </summary>
	/// <param name="topic"></param>
	/// <param name="uuid"></param>
	/// <param name="name"></param>
	/// <param name="type"></param>
	/// <param name="listener"></param>
	public void AddMappedEventCallback(string topic, string uuid, string name, string type, Action<JsonNode?> listener)
	{
		string key = GenerateEventCallbackKey(topic, type, uuid, name);
		lock (mappedEventAccessLock)
		{
			if (mappedEventCallbackMap.TryGetValue(key, out Action<JsonNode?>? callbacks))
			{
				// Adding the same listener twice makes it run twice per event, and it must be
				// removed twice.
				mappedEventCallbackMap[key] = (Action<JsonNode?>)Delegate.Combine(callbacks, listener);
			}
			else
			{
				// Only the first listener for a key sends a subscribe request.
				mappedEventCallbackMap.Add(key, listener);
				var subscribePayload = new SubscribeDesktopEventPayload() { Topic = topic, Uuid = uuid, Name = name, Type = type };
				runtimeAPIMessaging.SendPayload(subscribePayload, null, null, null);
			}
		}
	}
	/// <summary>
	/// Produces and list to dispatch to when an event callback with topic and type arrives.
	/// </summary>
	/// <returns>The list or null if an error in topic or type.</returns>
	private List<ListenerSourcePair>? GetCallbackList(string topic, string type, string? uuid = null, string? name = null)
	{
		List<ListenerSourcePair>? callbackList = null;
		if (topic != null && type != null)
		{
			string key = GenerateEventCallbackKey(topic, type, uuid, name);
			// A lookup creates and stores an empty list, so a key with no listeners still keeps a
			// map entry. The next AddEventCallback then finds it empty and subscribes again.
			if (!desktopEventCallbackMap.TryGetValue(key, out callbackList))
			{
				callbackList                      = new List<ListenerSourcePair>();
				desktopEventCallbackMap[key] = callbackList;
			}
		}

		return callbackList;
	}

	private string GenerateEventCallbackKey(string  topic,
	                                        string  type,
	                                        string? uuid,
	                                        string? name)
	{
		// Parts depend on the topic. For example, "window", "closed", "a1", "main" gives
		// "window/closed/a1/main", and "system", "x" gives "system/x". Unknown topics are keyed by
		// topic alone, so all their types share one entry.
		if (topic == null || type == null)
		{
			throw new ArgumentException();
		}

		string[] key;
		switch (topic)
		{
			case "system":
			case "channel":
				key = new[] { topic, type };
				break;
			case "application":
			case "external-application":
				key = new[] { topic, type, uuid };
				break;
			case "window":
			case "frame":
			case "view":
				key = new[] { topic, type, uuid, name };
				break;
			default:
				key = new[] { topic };
				break;
		}

		// Null or empty parts are dropped, and a "/" inside a part is doubled. For example, uuid
		// "a/b" becomes "a//b".
		return string.Join("/", key.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Replace("/", "//")));
	}

	//Queue new events for dispatch if they are Desktop Events with a listener
	private void QueueDesktopEventForDispatch(ProcessDesktopEventPayload eventPayload, JsonNode rawPayload)
	{
		lock (eventAccessLock)
		{
			List<ListenerSourcePair>? callbacks = GetCallbackList(eventPayload.Topic, eventPayload.Type, eventPayload.Uuid, eventPayload.Name);
			callbacks?.ForEach(lsp =>
		                           {
			                           // Source and callback are captured per listener, and the
			                           // callbacks run later on the dispatcher thread, outside the
			                           // lock.
			                           var source   = lsp.Source;
			                           var callback = lsp.Callback;
			                           desktopEventDispatcher.QueueAction(() =>
			                                                              {
				                                                              callback(new Ack(rawPayload, source));
			                                                              });
		                           });
		}
	}

	private void QueueMappedEventForDispatch(ProcessDesktopEventPayload eventPayload, JsonNode payload)
	{
		lock (mappedEventAccessLock)
		{
			// The delegate read here under the lock is what gets invoked. Listeners added or
			// removed after queueing do not affect this event.
			if (mappedEventCallbackMap.TryGetValue(GenerateEventCallbackKey(eventPayload.Topic, eventPayload.Type, eventPayload.Uuid, eventPayload.Name),
			                                       out Action<JsonNode?>? mappedCallbacks))
				desktopEventDispatcher.QueueAction(() =>
				                                   {
					                                   mappedCallbacks?.Invoke(payload);
				                                   });
		}
	}

	//dispatch process-desktop-event actions
	private void ProcessDesktopEvent(string action, JsonNode payload, JsonNode raw)
	{
		var eventPayload = JsonUtils.FromNode<ProcessDesktopEventPayload>(payload);

		// For each event, mapped listeners are queued ahead of typed listeners, and both receive
		// the same payload node.
		QueueMappedEventForDispatch(eventPayload, payload);
		QueueDesktopEventForDispatch(eventPayload, payload);
	}

	//Dispatcher is single threaded, all callbacks are dispatched on this thread.
	private readonly ActionDispatcher    desktopEventDispatcher;
	private readonly IRuntimeAPIMessaging runtimeAPIMessaging;
	/// <summary>
	/// Typed and mapped listeners are guarded by separate locks, so each map must only be touched
	/// under its own lock.
	/// </summary>
	private readonly object              eventAccessLock = new object();
	private readonly Dictionary<string, List<ListenerSourcePair>> desktopEventCallbackMap = new Dictionary<string, List<ListenerSourcePair>>();
	private readonly object                                       mappedEventAccessLock = new object();
	private readonly Dictionary<string, Action<JsonNode?>> mappedEventCallbackMap = new Dictionary<string, Action<JsonNode?>>();
}
