using GalnoDex.Net.Adapter.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop;

/// <summary>
/// Serialized through JsonUtils.NonPublicPropertyClassConverter rather than the default converter;
/// JSON names come from the JsonPropertyName attributes.
/// </summary>
[ExcludeFromCodeCoverage]
[JsonConverter(typeof(JsonUtils.NonPublicPropertyClassConverter<ContextGroupInfo>))]
public class ContextGroupInfo
{
	/// <summary>
	/// Unique Identifier for context group
	/// </summary>
	[JsonPropertyName("id")]
	public string Id { set; get; }

	/// <summary>
	/// Name, color, and detail information for context group that will be viewable in visual component if not hidden
	/// </summary>
	[JsonPropertyName("displayMetadata")]
	public DisplayMetadata DisplayMetadata { get; set; }
}
