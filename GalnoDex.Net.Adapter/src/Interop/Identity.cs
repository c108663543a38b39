using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop
{
	/// <summary>
	/// The identity of an interop client, as named in a target.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class Identity
	{
		[JsonPropertyName("uuid")]
		public string? Uuid { get; set; }

		[JsonPropertyName("name")]
		public string? Name { get; set; }

		[JsonPropertyName("endpointId")]
		public string? EndpointId { get; set; }
	}
}
