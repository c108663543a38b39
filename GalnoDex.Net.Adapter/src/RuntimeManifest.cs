using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter;

/// <summary>
/// Defaults exposed in case some other entity needs to share the logic.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class ManifestUtils
{
	internal static string ConvertPathToUriString(string path)
	{
		// Narrow guard to prevent non-relative files in search path from being converted, leve others to Uri logic
		if (string.IsNullOrEmpty(path))
		{
			// Null and empty come back unchanged.
			return path;
		}

		bool isRelativeUri = Uri.IsWellFormedUriString(path, UriKind.Relative);
		bool isLocalPath   = Path.IsPathRooted(path);
		string convertiblePath = path;
		if (isRelativeUri && !isLocalPath)
		{
			convertiblePath = Path.Combine(Environment.CurrentDirectory, path);
		}

		return new Uri(convertiblePath).AbsoluteUri;
	}
}

/// <summary>
/// The name of the manifest as passed to launch or connect.
/// </summary>
[ExcludeFromCodeCoverage]
[JsonConverterAttribute(typeof(JsonUtils.NonPublicPropertyClassConverter<RuntimeManifest>))]
internal class RuntimeManifest
{
	/// <summary>
	/// Returns information about the security realm of the manifest loaded.
	/// </summary>
	[JsonIgnore]
	internal string? SecurityRealm { get; set; }

	/// <summary>
	/// Get the command line argument portion of arguments minus the security realm.
	/// </summary>
	[JsonIgnore]
	public string? Arguments { get; set; }

	/// <summary>
	/// Expand the arguments to include the security realm again.
	/// </summary>
	[JsonPropertyName("arguments")]
	[DefaultValue(Default.ArgumentsInternal)]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ArgumentsInternal
	{
		get
		{
			return ExpandArguments();
		}
		set
		{
			ExtractArguments(value);
		}
	}

	/// <summary>
	/// Set by the launcher.
	/// </summary>
	[JsonPropertyName("version")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Version { get; set; }

	/// <summary>
	/// Set by the launcher.
	/// </summary>
	[JsonPropertyName("fallbackVersion")]
	[DefaultValue(Default.FallbackVersion)]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FallbackVersion { get; set; }

	/// <summary>
	/// Set by the launcher.
	/// </summary>
	[JsonPropertyName("forceLatest")]
	[DefaultValue(Default.ForceLatest)]
	public bool ForceLatest { get; set;}
	
	private void ExtractArguments(string value)
	{
		// Example: "--foo --security-realm=\"my realm\" --bar" gives SecurityRealm "my realm" and
		// Arguments "--foo --bar". Quoted realms may hold any character but a quote; unquoted ones
		// only word characters and hyphens.
		var expression = new Regex("((?<prefix>.*) )?--security-realm=((\\\"(?<securityRealm>[^\\\"]*)\\\")|(?<securityRealm>[\\w-]*))( (?<suffix>.*))?");
		// Null is matched as empty, which fails, so Arguments becomes null.
		var match      = expression.Match(value ?? string.Empty);
		if (match.Success)
		{
			this.SecurityRealm = match.Groups["securityRealm"].Value;
			// With no prefix or no suffix, Arguments gets a leading or trailing space, e.g. "
			// --bar".
			this.Arguments     = match.Groups["prefix"].Value + " " + match.Groups["suffix"].Value;
		}
		else
		{
			this.Arguments = value;
		}
	}

	private string? ExpandArguments()
	{
		if (string.IsNullOrEmpty(this.SecurityRealm))
		{
			return this.Arguments;
		}

		// Realms that the unquoted form accepts are written bare and others in quotes, so
		// ExtractArguments reads back the same realm; the realm always comes first.
		return "--security-realm=" + (Regex.IsMatch(this.SecurityRealm, "^[\\w-]*$") ? this.SecurityRealm : "\"" + this.SecurityRealm + "\"") + " " + this.Arguments;
	}

	// Do not use these default outside of the Manifest accessors.
	private static class Default
	{
		/// <summary>
		/// Null defaults, so with WhenWritingNull these values are left out of the JSON.
		/// </summary>
		public const string ArgumentsInternal = null;
		public const string FallbackVersion   = null;
		public const bool   ForceLatest       = false;
	}
}
