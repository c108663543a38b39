/*
 * A JSON-serializable intent: a name plus optional context and untyped metadata, each mapped to a
 * lowercase property name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop
{
	[ExcludeFromCodeCoverage]
	public class Intent
	{
		[JsonPropertyName("name")]
		public string Name { get; set; }

		[JsonPropertyName("context")]
		public Context? Context { get; set; }

		[JsonPropertyName("metadata")]
		public object? Metadata { get; set; }

	}
}
