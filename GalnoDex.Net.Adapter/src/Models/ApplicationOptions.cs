/*
 * Collects application settings as a JSON-serializable object built on OptionsEx. The constructor
 * fills the three values the runtime requires and creates main window options that carry the URL.
 * The other properties start from the constants in the nested Default class, which also feed the
 * DefaultValue attributes. Two private properties are still written to the JSON because they are
 * marked JsonInclude.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter
{
    /// <summary>Data structure to describe the properties of an application.</summary>
    /// <remarks>
    /// Note that this the constructor takes the first 3 required parameters.
    /// Other than that, do not construct this object without dontation::JsonDeserializer().
    /// </remarks>
    [ExcludeFromCodeCoverage]
    public class ApplicationOptions : OptionsEx
    {
        /// <summary>
        /// This is the single place for defaults. Properties with an initializer take both their
        /// starting value and their DefaultValue attribute from here. Properties without one start
        /// at the C# default for their type, which only matches while the constant stays false or
        /// null.
        /// </summary>
        private static class Default
        {
            public const string? ApplicationIcon = null;
            public const WindowOptions? MainWindowOptions = null;
            public const bool NonPersistent = true;
            public const ContentNavigation? ContentNavigationRules = null;
            public const bool SupressWindowAlerts = false;
            public const string FrameConnect = "main-window";
            public const bool ChildWindowAutoAuthenticate = true;
            public const bool BrowserPluginsEnabled = false;
            public const bool WebSecurity = true;
            public const string LoadErrorMessage = "There was an error loading the application.";
            public const bool DisableIabSecureLogging = false;
            public const bool EnableFDC3 = false;
        };

        public ApplicationOptions(string name, string uuid, string url)
            : base()
        {
            // while these could be set by HTTP web request, then deserialized from JSON, they
            // are required to be sent to the runtime.
            Name = name;
            UUID = uuid;
            // Main window options are created here even though their Default is null, so the
            // property is non-null after construction; the URL is the only value set on them.
            MainWindowOptions = new WindowOptions();
            MainWindowOptions.URL = url;
        }

        /// <summary>
        /// The setter is protected, so outside code can only supply the name through the
        /// constructor or a subclass.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name
        {
            get;
            protected set;
        }

        /// <summary>
        /// This starts as true, unlike the other bools, which start as false.
        /// </summary>
        [JsonPropertyName("nonPersistent")]
        [DefaultValue(Default.NonPersistent)]
        public bool NonPersistent { get; set; } = Default.NonPersistent;

        [JsonPropertyName("uuid")]
        public string UUID
        {
            get;
            protected set;
        }

        [JsonPropertyName("applicationIcon")]
        [DefaultValue(Default.ApplicationIcon)]
        public string? ApplicationIcon { get; set; }

        /// <summary>
        /// Because it is private, callers cannot change it, and the JSON carries main-window unless
        /// the value is set during deserialization.
        /// </summary>
        [JsonPropertyName("frameConnect")]
        [JsonInclude]
        private string FrameConnect { get; set; } = Default.FrameConnect;

        [JsonPropertyName("mainWindowOptions")]
        [DefaultValue(Default.MainWindowOptions)]
        public WindowOptions? MainWindowOptions { get; set; }

        /// <summary>
        /// This is private like FrameConnect, so childWindowAutoAuth is written as true for every
        /// instance built through the constructor.
        /// </summary>
        [JsonPropertyName("childWindowAutoAuth")]
        [JsonInclude]
        private bool ChildWindowAutoAuthenticate { get; set; } = Default.ChildWindowAutoAuthenticate;

        [JsonPropertyName("webSecurity")]
        [DefaultValue(Default.WebSecurity)]
        public bool WebSecurity { get; set; } = Default.WebSecurity;

        [JsonPropertyName("loadErrorMessage")]
        [DefaultValue(Default.LoadErrorMessage)]
        public string LoadErrorMessage { get; set; } = Default.LoadErrorMessage;

        [JsonPropertyName("contentNavigation")]
        [DefaultValue(Default.ContentNavigationRules)]
        public ContentNavigation? ContentNavigationRules { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key, customWindowAlert. The false starting value comes
        /// from the bool default and not from the Default constant.
        /// </summary>
        [JsonPropertyName("customWindowAlert")]
        [DefaultValue(Default.SupressWindowAlerts)]
        public bool SupressWindowAlerts { get; set; }

        /// <summary>This is an experimental option and doesn't seem to do anything.</summary>
        [JsonPropertyName("plugins")]
        [DefaultValue(Default.BrowserPluginsEnabled)]
        public bool BrowserPluginsEnabled { get; set; }

        [JsonPropertyName("disableIabSecureLogging")]
        [DefaultValue(Default.DisableIabSecureLogging)]
        public bool DisableIabSecureLogging { get; set; }

        [JsonPropertyName("fdc3Api")]
        [DefaultValue(Default.EnableFDC3)]
        public bool EnableFDC3 { get; set; }
    }
}
