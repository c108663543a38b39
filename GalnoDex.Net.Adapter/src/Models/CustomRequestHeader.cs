/*
 * Pairs URL patterns with header dictionaries for JSON; both lists are get-only and start empty,
 * so callers fill them in place.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class CustomRequestHeader
    {
        [JsonPropertyName("urlPatterns")]
        public List<string> UrlPatterns { get; } = new List<string>();

        [JsonPropertyName("headers")]
        public List<Dictionary<object, object>> Headers { get; }
            = new List<Dictionary<object, object>>();
    }
}
