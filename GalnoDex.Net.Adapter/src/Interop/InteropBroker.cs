/*
 * Runs the broker side of context groups over a single channel provider named "interop-broker-"
 * plus the broker name. The constructor builds the group table from the provider. InitAsync must
 * then be awaited once: it opens the channel, tracks client connects and disconnects, and
 * registers the topic handlers. The dictionaries, all keyed by endpoint id or group id, record
 * connected clients, group membership, each endpoint's handlers with their context types, and the
 * latest context per group. Setting context stores it for the sender's group and pushes it to
 * matching handlers of every member. Joining a group or registering a handler replays the stored
 * context.
 */
using GalnoDex.Net.Adapter.Channels;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interop;

internal class InteropBroker : IInteropBroker
{
	/// <summary>
	/// A handler registered with this type accepts every context type in SendContextToClientAsync.
	/// </summary>
	protected const string ALL_CONTEXT_TYPE = "*";

	private readonly IAdapterFactory adapterFactory;
	private IChannels channels;

	protected string name;
	private readonly IInteropBrokerProvider interopBrokerProvider;
	protected IChannelProvider channelProvider;
	/// <summary>
	/// Each endpoint belongs to at most one group; joining again overwrites the entry.
	/// </summary>
	protected Dictionary<string, string> endpointIdContextGroupIdMap; //endpointId : contextGroupId

	protected Dictionary<string, ChannelEndpoint> endpointIdInteropClientMap; //endpointId : InteropClient

	protected Dictionary<string, ContextGroupInfo> contextGroupIdInfoMap; //contextGroupId : ContextGroupInfo
	private readonly ContextGroupInfo[] contextGroups;

	protected Dictionary<string, Dictionary<string, string>> endpointIdHandlerIdContextTypeMap; //endpointId : <handlerId : contextType>

	/// <summary>
	/// Holds only the latest context per group. It is overwritten on each set and removed nowhere
	/// here, so it outlives disconnects and is replayed to later joiners.
	/// </summary>
	protected Dictionary<string, JsonNode> contextGroupIdContextMap; //contextGroupId : Context (stores current context of groups)

	internal InteropBroker(IAdapterFactory adapterFactory, string name, IInteropBrokerProvider? provider = null)
	{
		this.adapterFactory = adapterFactory;
		this.channels = this.adapterFactory.GetInstance<IChannels>();
		this.name = name;

		interopBrokerProvider = provider ?? new DefaultInteropBrokerProvider();
		endpointIdContextGroupIdMap = new Dictionary<string, string>();
		endpointIdInteropClientMap = new Dictionary<string, ChannelEndpoint>();
		contextGroupIdInfoMap = new Dictionary<string, ContextGroupInfo>();
		contextGroups = interopBrokerProvider.GetContextGroups();

		for (int i = 0; i < contextGroups.Length; i++)
		{
			string id = contextGroups[i].Id;
			// Dictionary.Add throws on a duplicate or null group id, so the provider's ids must be
			// unique and non-null.
			contextGroupIdInfoMap.Add(id, contextGroups[i]);
		}
		endpointIdHandlerIdContextTypeMap = new Dictionary<string, Dictionary<string, string>>();
		contextGroupIdContextMap = new Dictionary<string, JsonNode>();

	}

	internal async Task<InteropBroker> InitAsync()
	{
		// For example, name "main" gives topic "interop-broker-main"; channelProvider stays unset
		// until this runs.
		string topicName = "interop-broker-" + name;
		channelProvider = channels.CreateProvider(topicName);
		await channelProvider.OpenAsync().ConfigureAwait(false);

		channelProvider.ClientConnected += (object? sender, ChannelConnectedEventArgs e) =>
		{
			// Only authorized clients are recorded. Add throws if the same endpoint id is already
			// connected.
			if (interopBrokerProvider.IsConnectionAuthorized(e.Client.RemoteEndpoint, e.Payload) == true)
			{
				endpointIdInteropClientMap.Add(e.Client.RemoteEndpoint.EndpointId, e.Client.RemoteEndpoint);
			}
			else
			{
				throw new Exception($"connection not authorized: {e.Client.RemoteEndpoint}");
			}
		};

		// Drops the endpoint's client entry, membership and handlers. The group's stored context
		// is kept.
		channelProvider.ClientDisconnected += (object? sender, ChannelDisconnectedEventArgs e) =>
		{
			endpointIdInteropClientMap.Remove(e.Client.RemoteEndpoint.EndpointId);
			endpointIdContextGroupIdMap.Remove(e.Client.RemoteEndpoint.EndpointId);
			endpointIdHandlerIdContextTypeMap.Remove(e.Client.RemoteEndpoint.EndpointId);
		};

		channelProvider.RegisterTopic("setContext", async (JsonNode payload, IChannelClient channelClient) =>
		{
			await HandleSetContext(payload, channelClient);
		});

		channelProvider.RegisterTopic("getContextGroups", (JsonNode _, IChannelClient channelClient) =>
		{
			return contextGroups;
		});

		channelProvider.RegisterTopic("joinContextGroup", async (JsonNode payload, IChannelClient channelClient) =>
		{
			await HandleJoinContextGroup(payload, channelClient);
		});

		channelProvider.RegisterTopic<JsonNode>("removeFromContextGroup", HandleRemoveFromContextGroup);

		channelProvider.RegisterTopic("getAllClientsInContextGroup", (JsonNode payload, IChannelClient channelClient) =>
		{
			string contextGroupId = payload["contextGroupId"].ToString();
			return GetAllClientsInContextGroup(contextGroupId);
		});

		channelProvider.RegisterTopic("getInfoForContextGroup", (JsonNode payload, IChannelClient channelClient) =>
		{
			string contextGroupId = payload["contextGroupId"].ToString();
			// The indexer throws KeyNotFoundException for an unknown group id.
			return contextGroupIdInfoMap[contextGroupId];
		});

		channelProvider.RegisterTopic("contextHandlerRegistered", async (JsonNode payload, IChannelClient channelClient) =>
		{
			string endpointId = channelClient.RemoteEndpoint.EndpointId;
			string handlerId = payload["handlerId"].ToString();
			// Without a "contextType", the handler is registered as "*" and receives every
			// context.
			string contextType = payload.AsObject().ContainsKey("contextType") ? payload["contextType"].ToString() : ALL_CONTEXT_TYPE;

			await RegisterContextHandlerAsync(endpointId, handlerId, contextType).ConfigureAwait(false);
		});

		channelProvider.RegisterTopic("removeContextHandler", (JsonNode payload, IChannelClient channelClient) =>
		{
			string endpointId = channelClient.RemoteEndpoint.EndpointId;
			string handlerId = payload["handlerId"].ToString();

			RemoveContextHandler(endpointId, handlerId);
		});

		return this;
	}

	internal void HandleRemoveFromContextGroup(JsonNode payload, IChannelClient channelClient)
	{
		// With a "target", that endpoint is removed; without one, the sender removes itself.
		// Removing a non-member does nothing.
		string? targetEndpointId = payload.AsObject().ContainsKey("target") ? payload["target"]["endpointId"].ToString() : null;
		string senderEndpointId = channelClient.RemoteEndpoint.EndpointId;

		RemoveFromContextGroup(targetEndpointId, senderEndpointId);
	}

	internal async Task HandleJoinContextGroup(JsonNode payload, IChannelClient channelClient)
	{
		string contextGroupId = payload["contextGroupId"].ToString();
		string? targetEndpointId = payload.AsObject().ContainsKey("target") ? payload["target"]["endpointId"].ToString() : null;
		string senderEndpointId = channelClient.RemoteEndpoint.EndpointId;

		await JoinContextGroupAsync(contextGroupId, targetEndpointId, senderEndpointId).ConfigureAwait(false);
	}

	internal async Task HandleSetContext(JsonNode payload, IChannelClient channelClient)
	{
		string endpointId = channelClient.RemoteEndpoint.EndpointId;
		// The sender's own group decides where the context goes, so it must have joined one first.
		if (endpointIdContextGroupIdMap.ContainsKey(endpointId))
		{
			string contextGroupId = endpointIdContextGroupIdMap[endpointId];

			await SetContextAsync(payload["context"], contextGroupId).ConfigureAwait(false);
		}
		else
		{
			throw new Exception("You must join a context group before you can set context.");
		}
	}

	/// <summary>
	/// Walks connected clients rather than the membership map, so a member missing from the client
	/// map is left out. Result order follows dictionary enumeration.
	/// </summary>
	protected ChannelEndpoint[] GetAllClientsInContextGroup(string contextGroupId)
	{
		var group = new List<ChannelEndpoint>();
		var keys = endpointIdInteropClientMap.Keys;
		for (int i = 0; i < keys.Count; i++)
		{
			string endpointId = keys.ElementAt(i);
			if (endpointIdContextGroupIdMap.ContainsKey(endpointId) && endpointIdContextGroupIdMap[endpointId] == contextGroupId)
			{
				group.Add(endpointIdInteropClientMap[endpointId]);
			}
		}

		return group.ToArray();
	}

	protected async Task JoinContextGroupAsync(string contextGroupId, string? targetEndpointId, string senderEndpointId)
	{
		// An unknown group throws before any membership changes.
		if (!contextGroupIdInfoMap.ContainsKey(contextGroupId))
		{
			throw new Exception("Attempting to join a context group that does not exist: " + contextGroupId + ". You may only join existing context groups.");
		}
		else if (targetEndpointId != null)
		{
			// A named target must be a connected client. The sender branch below does no such
			// check.
			if (endpointIdInteropClientMap.ContainsKey(targetEndpointId))
			{
				endpointIdContextGroupIdMap[targetEndpointId] = contextGroupId;

				await SendContextToClientAsync(contextGroupId, targetEndpointId).ConfigureAwait(false);
			}
			else
			{
				throw new Exception("Invalid target, endpointId: " + targetEndpointId);
			}
		}
		else
		{
			endpointIdContextGroupIdMap[senderEndpointId] = contextGroupId;

			await SendContextToClientAsync(contextGroupId, senderEndpointId).ConfigureAwait(false);
		}
	}

	protected void RemoveFromContextGroup(string? targetEndpointId, string senderEndpointId)
	{
		if (targetEndpointId != null)
		{
			endpointIdContextGroupIdMap.Remove(targetEndpointId);
		}
		else
		{
			endpointIdContextGroupIdMap.Remove(senderEndpointId);
		}
	}

	/// <summary>
	/// Adding the same handlerId twice for one endpoint throws from Dictionary.Add.
	/// </summary>
	protected async Task RegisterContextHandlerAsync(string endpointId, string handlerId, string contextType)
	{
		Dictionary<string, string> handlerIdContextTypeMap;

		if (!endpointIdHandlerIdContextTypeMap.TryGetValue(endpointId, out handlerIdContextTypeMap))
		{
			handlerIdContextTypeMap = new Dictionary<string, string>();
			endpointIdHandlerIdContextTypeMap.Add(endpointId, handlerIdContextTypeMap);
		}
		handlerIdContextTypeMap.Add(handlerId, contextType);

		string contextGroupId;
		//if endpoint has joined a context group, send it the context in the group
		if (endpointIdContextGroupIdMap.TryGetValue(endpointId, out contextGroupId!))
		{
			await SendContextToClientAsync(contextGroupId, endpointId, handlerId).ConfigureAwait(false);
		}

	}

	protected void RemoveContextHandler(string endpointId, string handlerId)
	{
		Dictionary<string, string>? handlerIdContextTypeMap;

		// An unknown endpoint or handler id is a no-op; an emptied inner map stays in place.
		if (endpointIdHandlerIdContextTypeMap.TryGetValue(endpointId, out handlerIdContextTypeMap))
		{
			handlerIdContextTypeMap.Remove(handlerId);
		}
	}

	protected async Task SendContextToClientAsync(string contextGroupId, string endpointId)
	{
		await SendContextToClientAsync(contextGroupId, endpointId, null).ConfigureAwait(false);
	}

	protected async Task SendContextToClientAsync(string contextGroupId, string endpointId, string? targetHandlerId)
	{
		JsonNode context;
		Dictionary<string, string>? handlerIdContextTypeMap;

		// Nothing is sent unless the group has a stored context and the endpoint has handlers.
		if (contextGroupIdContextMap.TryGetValue(contextGroupId, out context!) &&
			endpointIdHandlerIdContextTypeMap.TryGetValue(endpointId, out handlerIdContextTypeMap))
		{
			// Matching uses the context's "type" value.
			string contextType = context["type"].ToString();

			var handlerIds = handlerIdContextTypeMap.Keys;

			for (int i = 0; i < handlerIds.Count; i++)
			{
				string handlerId = handlerIds.ElementAt(i);
				// Writes diagnostic lines to standard output for every handler examined, including
				// ones then skipped.
				Console.WriteLine("contextGroupId: " + contextGroupId);
				Console.WriteLine("endpointId: " + endpointId);
				Console.WriteLine("targetHandlerId: " + targetHandlerId);
				Console.WriteLine("handlerId: " + handlerId);
				Console.WriteLine("contextType: " + contextType);
				if (targetHandlerId == null || targetHandlerId == handlerId)
				{
					// With handlers {h1:"*", h2:"contact"} and a context of type "instrument",
					// only h1 receives it. With targetHandlerId "h2", nothing is sent.
					if (handlerIdContextTypeMap[handlerId] == ALL_CONTEXT_TYPE || contextType == handlerIdContextTypeMap[handlerId])
					{
						await channelProvider.DispatchAsync(endpointIdInteropClientMap[endpointId], handlerId, context).ConfigureAwait(false);
					}
				}
			}
		}
	}

	protected async Task SetContextAsync(JsonNode context, string contextGroupId)
	{
		// Must be stored before sending, because SendContextToClientAsync reads the context back
		// from this map.
		contextGroupIdContextMap[contextGroupId] = context;

		var clients = endpointIdContextGroupIdMap.Keys;
		for (int i = 0; i < clients.Count; i++)
		{
			string endpointId = clients.ElementAt(i);
			// Every member of the group receives it, including the sender, which HandleSetContext
			// already found to be a member.
			if (endpointIdContextGroupIdMap[endpointId] == contextGroupId)
			{
				await SendContextToClientAsync(contextGroupId, endpointId).ConfigureAwait(false);
			}
		}
	}
}
