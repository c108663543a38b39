using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Implementation of dispatching api results to adhoc registered handlers
/// </summary>
internal class ActionResultDispatcher : IActionResultDispatcher
{
	private readonly string runtimeId;
	public ActionResultDispatcher(string runtimeId) => this.runtimeId = runtimeId;

	/// <summary>
	/// Dispatch an api result to its registered actionHandler if it exists.
	/// </summary>
	public void Dispatch(JsonNode message)
	{
		string? action = JsonUtils.getJSONString(message, "action", null);

		if (registrations.TryGetValue(action, out Registration registration))
		{
			JsonNode? payload = JsonUtils.getJSONObject(message, "payload", null);
			// The runtime id is written into the payload node itself, so every handler sees it
			// under "_runtimeID".
			payload["_runtimeID"] = this.runtimeId;
			registration.handler(action, payload, message);
		}
		else
		{
			Logger.Error("No Handler Registered for Action Result " + action);
		}
	}

	/// <summary>
	/// Register an actionHandler for a message identified by actionName
	/// </summary>
	public void RegisterActionHandler(string actionName, Type owner, IActionResultDispatcher.ActionHandler handler)
	{
		// Each action name has at most one handler; registering it again throws rather than
		// replacing the existing handler.
		if (registrations.ContainsKey(actionName))
		{
			throw new ArgumentException("Action " + actionName + " already registered");
		}

		registrations[actionName] = new Registration()
		                            {
			                            actionName = actionName, owner = owner, handler = handler
		                            };
	}

	/// <summary>
	/// Remove actionHandler for a message identified by actionName
	/// </summary>
	public void UnRegisterActionHandler(string actionName, IActionResultDispatcher.ActionHandler handler)
	{
		if (!registrations.ContainsKey(actionName))
		{
			throw new ArgumentException("Action " + actionName + " not registered");
		}

		registrations.Remove(actionName);
	}

	/// <summary>
	/// Removes all registrations with owner. Useful in tests.
	/// </summary>
	public void UnRegisterByOwner(Type owner)
	{
		// ToList takes a snapshot of the matches first, because removing entries while enumerating
		// the dictionary's Values would throw.
		registrations.Values.Where(x => x.owner == owner)
		             .ToList()
		             .ForEach(x => { registrations.Remove(x.actionName); });
	}

	private struct Registration
	{
		public string                     actionName;
		public Type                       owner;
		public IActionResultDispatcher.ActionHandler handler;
	}

	private readonly Dictionary<string, Registration> registrations = new();
	private static readonly ILogger Logger = LogManager.GetLogger(typeof(ActionResultDispatcher));
}
