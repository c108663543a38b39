using GalnoDex.Net.Adapter.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Schema class | options used to start and connect to the Runtime.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class RuntimeOptions
    {
        // Amount of time to wait in milisceonds when attempting connect to a running instance of the 
        // GalnoDex Runtime.
        public const int DefaultRuntimeConnectTimeoutMs = 10000;

        /// <summary>
        /// Loopback default. Host is a plain property, not stored in StartupManifest, so it keeps
        /// this value even when a manifest is loaded.
        /// </summary>
        private const string DefaultRuntimeHost = "127.0.0.1";
        
        /// <summary>
        /// These two fields together decide StartupManifest.DevToolsPort. Both setters recompute
        /// it, so they can be assigned in either order.
        /// </summary>
        private bool _enableRemoteDevToolsPort;
        private int _remoteDevToolsPort;

        /// <summary>
        /// This is the backing store for most public properties. LoadManifest replaces it whole,
        /// discarding whatever the constructor wrote into the previous instance.
        /// </summary>
        internal StartUpManifest StartupManifest { get; private set; }

        public RuntimeOptions()
        {
            // RuntimeManifest must exist before the Version and Arguments assignments below, since
            // those setters write through to it.
            StartupManifest = new StartUpManifest
            {
                RuntimeManifest = new RuntimeManifest()
            };
            Version = GetDefaultRuntimeVersion();
            Host = DefaultRuntimeHost;
            Arguments = string.Empty;
            RvmCacheMode = RvmCacheMode.Default;
            PortDiscoveryMode = PortDiscoveryMode.Default;
            RuntimeConnectTimeout = DefaultRuntimeConnectTimeoutMs;
        }

        /// <summary>
        /// String | Specify the version of the GalnoDex Runtime that you would like to run. The format is 
        /// "major.minor.path.revision". Use a "*" character as as wild card for any segment. For example, "15.*"
        /// </summary>
        public string Version
        {
            get { return StartupManifest.RuntimeManifest.Version; }
            set { StartupManifest.RuntimeManifest.Version = value; }
        }

        /// <summary>
        /// String | The path to the security realm folder that contains the security database and certificate cache. 
        /// The folder must already exist. The subfolder "Security" will be created within the specified folder. 
        /// With multiple security realms on a machine, different files for each realm can be specified and used. 
        /// None of the files can be shared between the realms. If the configured security realm path does not exist, 
        /// Runtime will attempt to create it. If creation fails with an error, Runtime will attempt to use another 
        /// folder. This property is also supported in manifest.fin.json at the top level.
        /// </summary>
        public string SecurityRealm
        {
            get { return StartupManifest.RuntimeManifest.SecurityRealm; }
            set { StartupManifest.RuntimeManifest.SecurityRealm = value; }
        }

        /// <summary>
        /// Array | If Runtime starts a process as launched in the Runtime configuration files,
        /// you can specify arguments. For example"--dynamicStatusBar=true".
        /// </summary>
        public string Arguments 
        {
            get { return StartupManifest.RuntimeManifest.Arguments; }
            set { StartupManifest.RuntimeManifest.Arguments = value; }
        }

        /// <summary>
        /// Object | Controls settings and display style used in the install dialog.
        /// </summary>
        public InstallDialogOptions InstallDialogOptions
        {
            get { return StartupManifest.InstallDialogOptions; }
            set { StartupManifest.InstallDialogOptions = value; }
        }        

        public AnalyticsOptions AnalyticsOptions
        {
            get { return StartupManifest.AnalyticsOptions; }
            set { StartupManifest.AnalyticsOptions = value; }
        }

        public string LicenseKey
        {
            get { return StartupManifest.LicenseKey; }
            set { StartupManifest.LicenseKey = value; }
        }

        /// <summary>
        /// Set to true if you want to enable additional remote debugging | dev-tools instances
        /// </summary>
        public bool EnableRemoteDevTools
        {
            get { return _enableRemoteDevToolsPort; }
            set
            {
                _enableRemoteDevToolsPort = value;
                // When disabled, DevToolsPort is null but the chosen port stays in the field.
                // Setting RemoteDevToolsPort to 9090 and then enabling gives DevToolsPort 9090;
                // disabling again gives null.
                StartupManifest.DevToolsPort = _enableRemoteDevToolsPort ? _remoteDevToolsPort : (int?) null;
            }
        }

        /// <summary>
        /// Set the desired value of the remote debugging port
        /// </summary>
        public int RemoteDevToolsPort
        {
            get { return _remoteDevToolsPort; }
            set
            {
                _remoteDevToolsPort = value;
                // Same rule as EnableRemoteDevTools, so a port set while disabled is held back
                // until enabled.
                StartupManifest.DevToolsPort = _enableRemoteDevToolsPort ? _remoteDevToolsPort : (int?)null;
            }
        }

        public string LrsUrl
        {
            get { return StartupManifest.LrsUrl; }
            set { StartupManifest.LrsUrl = value; }
        }

        /// <summary>
        /// Any additional files that should be downloaded and cached before runtime startup
        /// </summary>
        public List<ApplicationAsset> ApplicationAssets
        {
            // There is no setter, so assets are added to the list the manifest holds.
            get { return StartupManifest.ApplicationAssets; }
        }

        /// <summary>
        /// These will be app-level options to include in the behavior.StartBackground
        /// </summary>
        public ApplicationOptions StartupApplicationOptions
        {
            get { return StartupManifest.StartupApplicationOptions; }
            set { StartupManifest.StartupApplicationOptions = value; }
        }

        /// <summary>
        /// The address of local web-socket server connection to the Runtime.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The port of local web-socket server connection to the Runtime
        /// </summary>
        public int Port
        {
            get { return StartupManifest.Port; }
            set { StartupManifest.Port = value; }
        }

        /// <summary>
        /// Path to the GalnoDex Runtime on the file system. Defaults to where the RVM is installed after running RVM; note this is required for remote debugging
        /// </summary>
        public string AssetsPath
        {
            get { return StartupManifest.AssetsPath; }
            set { StartupManifest.AssetsPath = value; }
        }

        /// <summary>
        /// A URL pointing to the hosted folder which contains your GalnoDex stable and rc runtime releases.
        /// </summary>
        public string AssetsUrl
        {
            get { return StartupManifest.RuntimeAssetsUrl; }
            set { StartupManifest.RuntimeAssetsUrl = value; }
        }

        public bool OfflineAccess
        {
            get { return StartupManifest.OfflineAccess; }
            set { StartupManifest.OfflineAccess = value; }
        }

        public Shortcut Shortcut
        {
            get { return StartupManifest.Shortcut; }
            set { StartupManifest.Shortcut = value; }
        }

        public string SplashScreenImagePath
        {
            get { return StartupManifest.SplashScreenImagePath; }
            set { StartupManifest.SplashScreenImagePath = value; }
        }

        public string SplashScreenImageUrl
        {
            // Read-only here; a value can only come from a loaded manifest.
            get { return StartupManifest.SplashScreenImageUrl; }
        }

        /// <summary>
        /// Required when a custom error handler for crash reporting is wanted.
        /// This information will be displayed in the App Recovery dialog and is used for reporting crash to the appropriate party.
        /// </summary>
        public SupportInformation SupportInformation
        {
            get { return StartupManifest.SupportInformation; }
            set { StartupManifest.SupportInformation = value; }
        }

        public string UUID { get; set; }

        /// <summary>
        /// Option that can be optionally used to overwrite the targeted folder of the RVM cache.
        /// </summary>
        public RvmCacheMode RvmCacheMode { get; set; }

        /// <summary>
        /// Wrapper class for options to pass to the RVM process.
        /// </summary>
        public RVMOptions RVMOptions { get; set; }

        public string ConfigBasePath { get; set; }

        /// <summary>
        /// PortDiscoveryMode to use when connecting to a running instance of the GalnoDex Runtime
        /// </summary>
        public PortDiscoveryMode PortDiscoveryMode { get; set; }

        /// <summary>
        /// Container class for configuring the connection to the GalnoDex Runtime.
        /// </summary>
        public RuntimeConnectOptions RuntimeConnectOptions { get; set; }

        /// <summary>
        /// The interhal to wait for a connection to the GalnoDex Runtime to be established
        /// </summary>
        public int RuntimeConnectTimeout { get; set; }
        
        /// <summary>
        /// Optionally provide a url to a larger configuration setup, or point to a manifest that is built with custom configuration in mind.
        /// </summary>
        private string OverrideConfigUrl
        {
            // Private, so it is set only through a loaded manifest and is otherwise used only by
            // Equals and GetHashCode.
            get { return StartupManifest.OverrideConfigUrl; }
            set { StartupManifest.OverrideConfigUrl = value;}
        }

        /// <summary>
        /// Loads the default RuntimeOptions
        /// </summary>
        /// <returns>The loaded startup options for the connect process</returns>
        public static RuntimeOptions LoadDefault()
        {
            // Any failure, from a missing file to unreadable JSON, falls through to a
            // default-constructed instance.
            RuntimeOptions returnValue = null;
            try
            {
                string file = FindConfigurationFile();
                if (file != null)
                {
                    // The found path is absolute, so it becomes a file URI.
                    returnValue = LoadManifest(new Uri(file));
                }
            }
            catch
            {
            }
            //not found or failed to deserialize so fallback to
            return returnValue ?? new RuntimeOptions();
        }

        /// <summary>
        /// Loads the default RuntimeOptions | optionally from the file at the given path
        /// </summary>
        /// <param name="path">The path to the file to load</param>
        /// <returns>The loaded options</returns>
        public static RuntimeOptions LoadManifest(string path)
        {
            // A relative path is resolved against the process's current directory.
            return LoadManifest(new Uri(Path.GetFullPath(path)));
        }

        /// <summary>
        /// Loads the Startup options from the given uri
        /// </summary>
        /// <param name="uri">The URI to background from</param>
        /// <returns>The startup options</returns>
        public static RuntimeOptions LoadManifest(Uri uri)
        {
            var startupManifest = JsonUtils.DownloadObject<StartUpManifest>(uri);
            // The initializer runs after the constructor. Host, RvmCacheMode, PortDiscoveryMode
            // and RuntimeConnectTimeout keep their defaults, while Version and Arguments come from
            // the file. The remote dev-tools flag stays false whatever DevToolsPort the file
            // holds.
            var options = new RuntimeOptions {StartupManifest = startupManifest};

            return options;
        }

        /// <summary>
        /// Searches the folders of the entry, executing and adapter assemblies for a file called app.json
        /// </summary>
        /// <returns></returns>
        private static string? FindConfigurationFile()
        {
            // Searched in this order, and the first folder with an app.json wins.
            foreach (var assembly in new[]
                {Assembly.GetEntryAssembly(), Assembly.GetExecutingAssembly(), typeof (RuntimeImpl).Assembly})
            {
                // GetEntryAssembly can return null when the process was not started from a managed
                // executable.
                if (assembly == null)
                {
                    continue;
                }

                // If the folder resolves to null, Path.Combine throws. LoadDefault's catch then
                // turns that into the default options.
                var file = Path.Combine(GetContainingFolder(assembly), "app.json");
                if (File.Exists(file))
                {
                    return file;
                }
            }

            return null;
        }

        private static string? GetContainingFolder(Assembly? assembly)
        {
            var codeBase = assembly == null ? null : assembly.CodeBase;
            return codeBase != null ? Path.GetDirectoryName(new Uri(codeBase).LocalPath) : null;
        }

        private static string GetDefaultRuntimeVersion()
        {
            try
            {
                // Only the major part is kept, so any minor, build or revision of that major
                // runtime matches.
                var adapterVersion = typeof (RuntimeImpl).Assembly.GetName().Version;
                var major = adapterVersion.Major;
                return $"{major}.*";
            }
            catch
            {
                // Fallback channel name used if the version cannot be read.
                return "stable";
            }
        }
        // Instances are equal when all the properties are the same
        public override bool Equals(object obj)
        {
            // Most properties read through StartupManifest, so their comparisons repeat what its
            // own Equals decides. Host, UUID, ConfigBasePath, the connect settings and the cache
            // and discovery modes are the ones held only on this class.
            return obj is RuntimeOptions options &&
                   EqualityComparer<StartUpManifest>.Default.Equals(StartupManifest, options.StartupManifest) &&
                   Version == options.Version &&
                   SecurityRealm == options.SecurityRealm &&
                   Arguments == options.Arguments &&
                   EqualityComparer<InstallDialogOptions>.Default.Equals(InstallDialogOptions, options.InstallDialogOptions) &&
                   EqualityComparer<AnalyticsOptions>.Default.Equals(AnalyticsOptions, options.AnalyticsOptions) &&
                   LicenseKey == options.LicenseKey &&
                   EnableRemoteDevTools == options.EnableRemoteDevTools &&
                   RemoteDevToolsPort == options.RemoteDevToolsPort &&
                   LrsUrl == options.LrsUrl &&
                   EqualityComparer<List<ApplicationAsset>>.Default.Equals(ApplicationAssets, options.ApplicationAssets) &&
                   EqualityComparer<ApplicationOptions>.Default.Equals(StartupApplicationOptions, options.StartupApplicationOptions) &&
                   Host == options.Host &&
                   Port == options.Port &&
                   AssetsPath == options.AssetsPath &&
                   AssetsUrl == options.AssetsUrl &&
                   OfflineAccess == options.OfflineAccess &&
                   EqualityComparer<Shortcut>.Default.Equals(Shortcut, options.Shortcut) &&
                   SplashScreenImagePath == options.SplashScreenImagePath &&
                   SplashScreenImageUrl == options.SplashScreenImageUrl &&
                   EqualityComparer<SupportInformation>.Default.Equals(SupportInformation, options.SupportInformation) &&
                   UUID == options.UUID &&
                   RvmCacheMode == options.RvmCacheMode &&
                   EqualityComparer<RVMOptions>.Default.Equals(RVMOptions, options.RVMOptions) &&
                   ConfigBasePath == options.ConfigBasePath &&
                   PortDiscoveryMode == options.PortDiscoveryMode &&
                   RuntimeConnectOptions == options.RuntimeConnectOptions &&
                   RuntimeConnectTimeout == options.RuntimeConnectTimeout &&
                   OverrideConfigUrl == options.OverrideConfigUrl;
        }

        // Hash contructed from all the properties in this class
        public override int GetHashCode()
        {
            // The members added here must match those compared in Equals. Adding a property to one
            // without the other breaks hashed collections. The hash also changes if the options
            // are mutated after being used as a key.
            HashCode hash = new ();
            hash.Add(StartupManifest);
            hash.Add(Version);
            hash.Add(SecurityRealm);
            hash.Add(Arguments);
            hash.Add(InstallDialogOptions);
            hash.Add(AnalyticsOptions);
            hash.Add(LicenseKey);
            hash.Add(EnableRemoteDevTools);
            hash.Add(RemoteDevToolsPort);
            hash.Add(LrsUrl);
            hash.Add(ApplicationAssets);
            hash.Add(StartupApplicationOptions);
            hash.Add(Host);
            hash.Add(Port);
            hash.Add(AssetsPath);
            hash.Add(AssetsUrl);
            hash.Add(OfflineAccess);
            hash.Add(Shortcut);
            hash.Add(SplashScreenImagePath);
            hash.Add(SplashScreenImageUrl);
            hash.Add(SupportInformation);
            hash.Add(UUID);
            hash.Add(RvmCacheMode);
            hash.Add(RVMOptions);
            hash.Add(ConfigBasePath);
            hash.Add(PortDiscoveryMode);
            hash.Add(RuntimeConnectOptions);
            hash.Add(RuntimeConnectTimeout);
            hash.Add(OverrideConfigUrl);
            return hash.ToHashCode();
        }
    }
}
