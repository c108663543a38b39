using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Interop
{
	/// <summary>
	/// Names an application by its id, written to JSON as "appId".
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class AppIdentifier
	{
		[JsonPropertyName("appId")]
		public string AppId { get; set; }
	}
}
