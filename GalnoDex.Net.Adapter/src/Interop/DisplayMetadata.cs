using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop;

/// <summary>
/// Class which defines metadata for displaying group information about tag per app in visual component if not hidden
/// </summary>
[ExcludeFromCodeCoverage]
public class DisplayMetadata
{
	/// <summary>
	/// The context group name
	/// </summary>
	[JsonPropertyName("name")]
	public string Name { get; internal set; }

	/// <summary>
	/// The hex value of the color to display on the tag
	/// </summary>
	[JsonPropertyName("color")]
	public string Color { get; internal set; }

	/// <summary>
	/// The base64 encoding of the svg to display on the tag
	/// </summary>
	[JsonPropertyName("glyph")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Glyph { get; internal set; }
}
