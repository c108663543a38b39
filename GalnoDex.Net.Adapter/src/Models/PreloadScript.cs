/*
 * Describes a script to preload, stored as a path and written to JSON as a url derived from that
 * path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class PreloadScript
    {
        public PreloadScript(string path, bool optional)
        {
            // Url's private setter stores into Path, so the raw path is kept and converted only
            // when Url is read.
            this.Url = path;
            this.Optional = optional;
        }

        [JsonIgnore]
        public string? Path { get; set; }

        [JsonPropertyName("url")]
        public string? Url
        {
            get => ManifestUtils.ConvertPathToUriString(Path);
            private set => Path = value;
        }

        [JsonPropertyName("optional")]
        public bool Optional { get; set; }

        /// <summary>
        /// The setter is protected, so State stays at its default in this class and is left out of
        /// the written JSON.
        /// </summary>
        [JsonPropertyName("state")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] // field is readonly
        public PreloadScriptState State { get; protected set; }
    }
}
