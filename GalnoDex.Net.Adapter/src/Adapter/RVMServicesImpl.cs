using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;
using System;
using System.Diagnostics;
using System.IO;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Launches the runtime through the RVM installed for the current user: writes the options' startup
    /// manifest to a file and starts the RVM with its address.
    /// </summary>
    internal class RVMServicesImpl : IRVMServices
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RVMServicesImpl));

        public RVMServicesImpl()
        {
        }

        /// <summary>
        /// The RVM's folder: LocalApplicationData/GalnoDex.
        /// </summary>
        internal static string RvmFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoDex");

        /// <summary>
        /// The executable has the .exe suffix only on Windows.
        /// </summary>
        internal static string RvmPath => Path.Combine(RvmFolder, OperatingSystem.IsWindows() ? "GalnoDexRVM.exe" : "GalnoDexRVM");

        public void Launch(RuntimeOptions runtimeOptions, bool overwriteStartManifest, out string configUrl, Action connectionFailed = null)
        {
            // A set OverrideConfigUrl is passed on as is, and no manifest file is written.
            configUrl = runtimeOptions.StartupManifest.OverrideConfigUrl ?? WriteManifest(runtimeOptions, overwriteStartManifest);

            // Each ArgumentList entry reaches the RVM as one argument, so paths with spaces need
            // no quoting.
            var startInfo = new ProcessStartInfo(RvmPath) { UseShellExecute = false };
            startInfo.ArgumentList.Add($"--config={configUrl}");
            startInfo.ArgumentList.Add($"--cache-mode={runtimeOptions.RvmCacheMode.ToString().ToLowerInvariant()}");
            var rvmOptions = runtimeOptions.RVMOptions;
            if (rvmOptions != null)
            {
                if (rvmOptions.NoUI) startInfo.ArgumentList.Add("--no-ui");
                if (rvmOptions.DisableAutoUpdates) startInfo.ArgumentList.Add("--disable-auto-updates");
                if (rvmOptions.DoNotLaunch) startInfo.ArgumentList.Add("--do-not-launch");
                if (rvmOptions.InstallDirectory != null) startInfo.ArgumentList.Add($"--install-dir={rvmOptions.InstallDirectory}");
                if (rvmOptions.WorkingDirectory != null) startInfo.ArgumentList.Add($"--working-dir={rvmOptions.WorkingDirectory}");
            }

            Process rvm;
            try
            {
                Logger.Information($"Launching the RVM {RvmPath} with {configUrl}");
                rvm = Process.Start(startInfo) ?? throw new InvalidOperationException("The RVM did not start");
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to start the RVM at {RvmPath}: {ex.Message}");
                // The callback runs before the wrapped exception is thrown to the caller.
                connectionFailed?.Invoke();
                throw new InvalidOperationException($"Unable to start the RVM at {RvmPath}", ex);
            }

            // Exited is raised only with EnableRaisingEvents set; a zero exit code is not
            // reported, and the process is disposed either way.
            rvm.EnableRaisingEvents = true;
            rvm.Exited += (sender, e) =>
            {
                if (rvm.ExitCode != 0)
                {
                    Logger.Error($"The RVM exited with code {rvm.ExitCode}");
                    connectionFailed?.Invoke();
                }
                rvm.Dispose();
            };
        }

        private static string WriteManifest(RuntimeOptions runtimeOptions, bool overwriteStartManifest)
        {
            // ConfigBasePath replaces the default LocalApplicationData/GalnoDex/manifests folder;
            // CreateDirectory does nothing if it already exists.
            var folder = runtimeOptions.ConfigBasePath ?? Path.Combine(RvmFolder, "manifests");
            Directory.CreateDirectory(folder);
            // One manifest per UUID, "default.json" when there is none; an existing file is kept
            // unless overwriting is requested.
            var path = Path.Combine(folder, $"{runtimeOptions.UUID ?? "default"}.json");
            if (overwriteStartManifest || !File.Exists(path))
            {
                File.WriteAllText(path, JsonUtils.ConvertToJsonString(runtimeOptions.StartupManifest));
            }
            return new Uri(path).AbsoluteUri;
        }
    }
}
