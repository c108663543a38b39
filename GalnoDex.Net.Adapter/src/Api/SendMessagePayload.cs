/*
 * Publish payload addressed to one destination uuid and window name, with a cache mode for
 * delivery.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class SendMessagePayload : PublishMessagePayload
    {
        [JsonPropertyName("destinationUuid")]
        public string DestinationUuid { get; set; }

        [JsonPropertyName("destinationWindowName")]
        public string DestinationWindowName { get; set; }

        [JsonPropertyName("cache")]
        public CacheMode Cache { get; set; }

        /// <summary>
        /// The EnumMember attributes name the wire values "none" and "until-delivered".
        /// </summary>
        public enum CacheMode { [EnumMember(Value = "none")] None, [EnumMember(Value = "until-delivered")] UntilDelivered };
    }
}
