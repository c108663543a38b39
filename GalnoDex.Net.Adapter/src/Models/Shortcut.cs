using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Schema class | containing specification to configure the GalnoDex 
    /// Runtime shortcut.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Shortcut
    {
        /// <summary>
        /// iconPath goes through Icon's private setter into IconPath unchanged. Conversion happens
        /// only when Icon is read.
        /// </summary>
        public Shortcut(string company, string iconPath, string name)
        {
            Company = company;
            Icon = iconPath;
            Name = name;
        }

        /// <summary>
        /// String | Company name to be placed in the shortcut.
        /// </summary>
        [JsonPropertyName("company")]
        public string Company { get; set; }

        /// <summary>
        /// Kept out of the JSON so only the converted "icon" value is written.
        /// </summary>
        [JsonIgnore]
        public string IconPath { get; set; }
        /// <summary>
        /// String | Path to the icon to be used by the shortcut.
        /// </summary>
        [JsonPropertyName("icon")]
        public string Icon
        {
            // Converted again on every read, so IconPath always holds the value as given.
            get { return  ManifestUtils.ConvertPathToUriString(IconPath); }
            private set { IconPath = value;}
        }

        /// <summary>
        /// String | The name of the shortcut.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// String | Description of the shortcut.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; }
        
        /// <summary>
        /// Bool | Forces the shortcut to be created on the client's desktop.
        /// </summary>
        [JsonPropertyName("force")]
        public bool Force { get; set; }

        /// <summary>
        /// String | Name of the folder the application will present inside the 
        /// Start Menu.
        /// </summary>
        /// <returns></returns>
        [JsonPropertyName("startMenuRootFolder")]
        public string StartMenuRootFolder { get; set; }

        /// <summary>
        /// Bool | Add a shortcut to the manual uninstaller
        /// </summary>
        [JsonPropertyName("uninstall-shortcut")]
        public bool UninstallShortcut { get; set; }
    }
}
