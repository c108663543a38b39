using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop
{
	/// <summary>
	/// A context shared in a context group; handlers are chosen by its type.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class Context
	{
		[JsonPropertyName("type")]
		public string Type { get; set; }

		/// <summary>
		/// Name and Id are omitted from the JSON when null. Type has no such attribute.
		/// </summary>
		[JsonPropertyName("name")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Name { get; set; }

		[JsonPropertyName("id")]
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Dictionary<string, string>? Id { get; set; }
	}
}
