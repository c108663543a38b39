/*
 * Wraps one reply message from the runtime as a JSON node, together with the object passed in as
 * its source. Its accessors read the success flag, the data, the error and the reason fields
 * through JsonUtils lookups.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Represents a message that is sent by the runtime as a response to our command message.
/// </summary>
[ExcludeFromCodeCoverage]
[EditorBrowsable(EditorBrowsableState.Never)]
public class Ack : EventArgs
{
	public Ack(JsonNode? message, object? source)
	{
		this.message = message;
		this.source = source;
	}

	public bool isSuccessful()
	{
		// A missing success field counts as a failure.
		return JsonUtils.getJSONBool(message, "success", false);
	}

	public JsonNode? getJsonObject()
	{
		return message;
	}

	public JsonNode? getData()
	{
		// The message must be non-null here, because the indexer is applied to it directly.
		return message!["data"];
	}

	public object? getSource()
	{
		return source;
	}

	public RuntimeError? GetRuntimeError()
	{
		RuntimeError? error = null;
		// Returns null unless the reply has an error entry; inside that entry, message and stack
		// stay null when they are absent.
		if (JsonUtils.ContainsKey(message, "error"))
		{
			JsonNode? errorNode    = JsonUtils.getJSONObject(message, "error", null);
			string?   errorMessage = JsonUtils.ContainsKey(errorNode, "message") ? JsonUtils.getJSONString(errorNode, "message", null) : null;
			string?   stack        = JsonUtils.ContainsKey(errorNode, "stack") ? JsonUtils.getJSONString(errorNode, "stack", null)       : null;
			error = new RuntimeError(errorMessage, stack);
		}

		return error;
	}

	public string? GetReason()
	{
		// A missing or null reason yields the text unknown, so this never returns null.
		return JsonUtils.getJSON<string>(message, "reason", default) ?? "unknown";
	}

	private JsonNode? message;
	private object?   source;
}
