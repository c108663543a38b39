/*
 * JSON body holding a runtime's port, requested version, version and security realm, each under a
 * camelCase property name.
 */
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    class RuntimeDiscoveryPayload
    {
        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("requestedVersion")]
        public string RequestedVersion { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("securityRealm")]
        public string SecurityRealm { get; set; }
    }
}
