using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Schema class | options passed to the RVM process.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class RVMOptions
    {
        /// <summary>
        /// Bool | Disables UI associated with launching the Runtime.
        /// </summary>
        public bool NoUI { get; set; }

        /// <summary>
        /// Bool | Disables automatic updates of the GalnoDex Runtime.
        /// </summary>
        public bool DisableAutoUpdates { get; set; }

        /// <summary>
        /// Bool | Prevents an app from launching if its version doesn't match
        /// exactly with the specified app currently installed in cache.
        /// </summary>
        public bool DoNotLaunch { get; set; }

        /// <summary>
        /// String | If the specified path exists on the client machine,
        /// download the GalnoDex Runtime to that location. 
        /// </summary>
        public string InstallDirectory { get; set; }

        /// <summary>
        /// String | If the specified path exists on the client machine, 
        /// run the GalnoDex Runtime from that location.
        /// </summary>
        public string WorkingDirectory { get; set; }
    }
}
