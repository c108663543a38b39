/*
 * Maps the startup manifest to JSON names with System.Text.Json attributes. Most optional members
 * are left out when null, while port and offlineAccess are always written. Two members are never
 * serialized, and the splash screen image is written as a URI string computed from the local path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// The runtime's startup manifest, as the RVM reads it: RuntimeOptions reads and writes it.
/// </summary>
[ExcludeFromCodeCoverage]
internal class StartUpManifest
{
	[JsonPropertyName("runtime")]
	public RuntimeManifest RuntimeManifest { get; set; }

	[JsonPropertyName("dialogSettings")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public InstallDialogOptions? InstallDialogOptions { get; set; }

	[JsonPropertyName("analytics")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AnalyticsOptions? AnalyticsOptions { get; set; }

	[JsonPropertyName("startup_app")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ApplicationOptions? StartupApplicationOptions { get; set; }

	[JsonPropertyName("shortcut")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Shortcut? Shortcut { get; set; }

	[JsonPropertyName("supportInformation")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public SupportInformation? SupportInformation { get; set; }

	[JsonPropertyName("licenseKey")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LicenseKey { get; set; }

	[JsonPropertyName("lrsUrl")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LrsUrl { get; set; }

	[JsonPropertyName("assetsPath")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? AssetsPath { get; set; }

	[JsonPropertyName("assetsUrl")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? RuntimeAssetsUrl { get; set; }

	[JsonIgnore]
	public string? SplashScreenImagePath { get; set; }

	/// <summary>
	/// Used by the RVM in place of a written manifest when set.
	/// </summary>
	[JsonIgnore]
	public string? OverrideConfigUrl { get; set; }

	[JsonPropertyName("devtools_port")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? DevToolsPort { get; set; }

	/// <summary>
	/// Not nullable and has no ignore condition, so 0 is written when no port is set.
	/// </summary>
	[JsonPropertyName("port")]
	public int Port { get; set; }

	[JsonPropertyName("offlineAccess")]
	public bool OfflineAccess { get; set; }

	/// <summary>
	/// The list is get-only, and Populate makes the deserializer add items to this existing list,
	/// which it could not replace without a setter.
	/// </summary>
	[JsonPropertyName("appAssets")]
	[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
	public List<ApplicationAsset> ApplicationAssets { get; } = new List<ApplicationAsset>();

	/// <summary>
	/// Read-only and computed from SplashScreenImagePath on serialization; WhenWritingNull drops it
	/// whenever the conversion gives null.
	/// </summary>
	[JsonPropertyName("splashScreenImage")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string SplashScreenImageUrl => ManifestUtils.ConvertPathToUriString(SplashScreenImagePath);
}
