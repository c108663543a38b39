/*
 * Desktop event payload that also carries a runtime ID, mapped to the "_runtimeID" JSON property.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class ProcessDesktopEventPayload : DesktopEventPayload
    {
        [JsonPropertyName("_runtimeID")]
        public string RuntimeID {
            get; set;
        }
    }
}
