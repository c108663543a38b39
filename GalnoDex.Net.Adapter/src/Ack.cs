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
		return JsonUtils.getJSONBool(message, "success", false);
	}

	public JsonNode? getJsonObject()
	{
		return message;
	}

	public JsonNode? getData()
	{
		return message!["data"];
	}

	public object? getSource()
	{
		return source;
	}

	public RuntimeError? GetRuntimeError()
	{
		RuntimeError? error = null;
		if (JsonUtils.ContainsKey(message, "error"))
		{
			JsonNode? j  = JsonUtils.getJSONObject(message, "error", null);
			string?   m  = JsonUtils.ContainsKey(j, "message") ? JsonUtils.getJSONString(j, "message", null) : null;
			string?   st = JsonUtils.ContainsKey(j, "stack") ? JsonUtils.getJSONString(j, "stack", null)       : null;
			error = new RuntimeError(m, st);
		}

		return error;
	}

	public string? GetReason()
	{
		return JsonUtils.getJSON<string>(message, "reason", default) ?? "unknown";
	}

	private JsonNode? message;
	private object?   source;
}
