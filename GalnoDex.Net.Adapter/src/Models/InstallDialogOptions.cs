/*
 * Describes install dialog styling, with colors held as nullable unsigned integers and a logo that
 * callers give as a path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class InstallDialogOptions
    {
        /// <summary>
        /// This is never written itself; it reaches the JSON only through LogoUrl, which
        /// ManifestUtils converts on every read.
        /// </summary>
        [JsonIgnore]
        public string? LogoPath { get; set; }

        [JsonPropertyName("logo")]
        public string? LogoUrl => ManifestUtils.ConvertPathToUriString(LogoPath);

        [JsonPropertyName("bgColor")]
        public uint? BackgroundColor { get; set; }

        [JsonPropertyName("textColor")]
        public uint? TextColor { get; set; }

        /// <summary>
        /// Only this color is marked WhenWritingDefault, so a null value here is left out; the
        /// other colors carry no such condition.
        /// </summary>
        [JsonPropertyName("progressBarBgColor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public uint? ProgressBarBackgroundColor { get; set; }

        [JsonPropertyName("progressBarFillColor")]
        public uint? ProgressBarFillColor { get; set; }

        [JsonPropertyName("progressBarBorder")]
        public uint? ProgressBarBorderColor { get; set; }
    }
}
