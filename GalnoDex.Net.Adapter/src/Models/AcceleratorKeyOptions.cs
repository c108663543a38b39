/*
 * Holds four boolean switches written to JSON under short lower-case keys, such as DeveloperTools
 * under devtools; each starts as false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class AcceleratorKeyOptions
    {
        [JsonPropertyName("devtools")]
        public bool DeveloperTools { get; set; }

        [JsonPropertyName("reload")]
        public bool Reload { get; set; }

        [JsonPropertyName("reloadIgnoringCache")]
        public bool ReloadIgnoringCache { get; set; }

        [JsonPropertyName("zoom")]
        public bool Zoom { get; set; }
    }
}
