/*
 * Turns a raw intent-resolution JSON object into one of two typed results.
 * InternalIntentResolution is filled first: it declares no properties of its own, so every
 * top-level JSON property lands in ExtensionData. The base constructor copies the optional "data"
 * and "version" entries. Each subclass then requires "source": IntentResolution accepts only a
 * string, and IntentResolutionFDC3_2 accepts only an object with a string "appId". Each static
 * IsVersionMatch runs that subclass's check on "source" without building anything, so the right
 * subclass can be picked before its constructor would throw.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop;

[ExcludeFromCodeCoverage]
internal class InternalIntentResolution
{
	/// <summary>
	/// Keyed by JSON property name; values stay as unparsed JsonElement until a constructor reads
	/// them.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, JsonElement> ExtensionData { get; set; } = new Dictionary<string, JsonElement>();
}

public class BaseIntentResolution
{
	internal BaseIntentResolution(InternalIntentResolution internalResolution)
	{
		if (internalResolution.ExtensionData.TryGetValue("data", out var dataElement))
		{
			// An absent "data" leaves Data null; a present one is converted into a JsonNode tree.
			Data = System.Text.Json.JsonSerializer.Deserialize<JsonNode>(dataElement);
		}

		if (internalResolution.ExtensionData.TryGetValue("version", out var versionElement))
		{
			// GetString returns null for a JSON null and throws InvalidOperationException for any
			// non-string value.
			Version = versionElement.GetString();
		}
	}

	public JsonNode? Data { get; internal set; }
	public string? Version { get; internal set; }
}

public class IntentResolution : BaseIntentResolution
{
	internal IntentResolution(InternalIntentResolution internalResolution) : base(internalResolution)
	{
		// A missing "source" and a non-string "source" raise different messages.
		if (!internalResolution.ExtensionData.TryGetValue("source", out var element))
		{
			throw new Exception("No source property exists");
		}

		if (element.ValueKind == JsonValueKind.String)
		{
			Source = element.GetString();
		}
		else
		{
			throw new Exception("No valid source property exists");
		}
	}

	public string Source { get; internal set; }

	/// <summary>
	/// Returns true for a string "source" and false for any other kind; an absent "source" throws
	/// rather than returning false.
	/// </summary>
	internal static bool IsVersionMatch(InternalIntentResolution internalResolution)
	{
		if (!internalResolution.ExtensionData.TryGetValue("source", out var element))
		{
			throw new Exception("No source property exists");
		}

		if (element.ValueKind == JsonValueKind.String)
		{
			return true;
		}

		return false;
	}
}

public class IntentResolutionFDC3_2 : BaseIntentResolution
{
	internal IntentResolutionFDC3_2(InternalIntentResolution internalResolution) : base(internalResolution)
	{
		if (!internalResolution.ExtensionData.TryGetValue("source", out var element))
		{
			throw new Exception("No source property exists");
		}

		// GetProperty throws KeyNotFoundException when the object has no "appId", so that case
		// fails before the custom exception below is reached.
		if (element.ValueKind == JsonValueKind.Object && element.GetProperty("appId").ValueKind == JsonValueKind.String)
		{
			Source = JsonSerializer.Deserialize<AppIdentifier>(element);
		}
		else
		{
			throw new Exception("No valid source property exists");
		}

		// "intent" is optional and leaves Intent null when absent; a non-string value makes
		// GetString throw.
		if (internalResolution.ExtensionData.TryGetValue("intent", out var intentElement))
		{
			Intent = intentElement.GetString();
        	}
	}

	public AppIdentifier Source { get; internal set; }
	public string Intent { get; internal set; }

	internal static bool IsVersionMatch(InternalIntentResolution internalResolution)
	{
		if (!internalResolution.ExtensionData.TryGetValue("source", out var element))
		{
			throw new Exception("No source property exists");
		}

		// Same test as the constructor, so true here means the constructor will not fail on
		// "source".
		if (element.ValueKind == JsonValueKind.Object && element.GetProperty("appId").ValueKind == JsonValueKind.String)
		{
				return true;
		}

		return false;
	}
}
