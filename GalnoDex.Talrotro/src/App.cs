using Microsoft.Extensions.Configuration;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using GraphQL;
using System.Reactive.Linq;
using Exception = System.Exception;
using System.Net.NetworkInformation;

namespace GalnoDex.Talrotro
{
    internal class ProxySettings
    {
        /// <summary>
        /// Override the default proxy behaviour completely.
        /// This helps where when needing to override proxy settings in read-only
        /// environments.
        /// </summary>
        public bool OverrideEnabled { get; set; }

        /// <summary>
        /// Use the proxy, typically used when override is enabled and
        /// we need to disable directly.
        /// </summary>
        public bool UseProxy { get; set; }

        /// <summary>
        /// The proxy address.
        /// </summary>
        public string? Address { get; set; }

        /// <summary>
        /// Whether to skip Proxy when local address is supplied.
        /// </summary>
        public bool BypassOnLocal { get; set; }

        /// <summary>
        /// Use default user credentials when authenticating with the proxy server.
        /// </summary>
        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// Preemptive authentication on the first try with the proxy server.
        /// </summary>
        public bool PreAuthenticate { get; set; }

        public static ProxySettings FromConfiguration(IConfigurationRoot config)
        {
            var section = config.GetSection("Proxy");

            // Unset keys take these defaults: BypassOnLocal and UseProxy on, the others off;
            // Address stays null.
            return new ProxySettings
            {
                OverrideEnabled = section.GetValue<bool>("OverrideEnabled", false),
                Address = section["Address"],
                BypassOnLocal = section.GetValue<bool>("BypassOnLocal", true),
                UseProxy = section.GetValue<bool>("UseProxy", true),
                UseDefaultCredentials = section.GetValue<bool>("UseDefaultCredentials", false),
                PreAuthenticate = section.GetValue<bool>("PreAuthenticate", false),
            };
        }

        public override string ToString()
        {
            // An empty Address is shown as "(none)".
            var address = string.IsNullOrEmpty(Address) ? "(none)" : Address;
            return
                $"OverrideEnabled: {OverrideEnabled}, " +
                $"UseProxy: {UseProxy}, " +
                $"Address: {address}, " +
                $"BypassOnLocal: {BypassOnLocal}, " +
                $"UseDefaultCredentials: {UseDefaultCredentials}, " +
                $"PreAuthenticate: {PreAuthenticate}";
        }
    }

    internal class App
    {
        private const string Usage = "Usage: GalnoDex.Talrotro <ownerUuid> <licenseKey> <port> <securityRealm> <channelName>";

        /// <summary>
        /// Started by a desktop app in the runtime: connects back to the runtime on the port, serves the channel,
        /// and stays up until the runtime connection closes.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Exactly five arguments, and the port must parse as a positive integer; "0" or "abc"
            // gives exit code 1.
            if (args.Length != 5 || !int.TryParse(args[2], out var port) || port <= 0)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            // Environment variables are added last, so they override appsettings.json, which may
            // be absent.
            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
            var proxySettings = ProxySettings.FromConfiguration(config);
            var remoteEndPoint = config["TerminalConnect:RemoteEndPoint"];
            Helper.LogToDebug($"Proxy settings: {proxySettings}", Models.LogLevel.Info);

            // A missing or empty remote end point passes null.
            var channelManager = new ChannelManager(proxySettings, string.IsNullOrEmpty(remoteEndPoint) ? null : new Uri(remoteEndPoint));
            try
            {
                // Argument order follows Usage: owner UUID, license key, port, security realm,
                // channel name.
                await channelManager.Connect(args[0], args[1], port, args[3], args[4]);
            }
            catch (Exception e)
            {
                Helper.LogToDebug(Helper.GetFullExceptionMessage(e), Models.LogLevel.Error);
                // Exit codes: 1 for bad usage, 2 when connecting fails, 0 once the runtime
                // connection closes.
                return 2;
            }

            // Keeps the process alive until the runtime connection closes.
            await channelManager.RuntimeClosed;
            Helper.LogToDebug("The runtime connection closed", Models.LogLevel.Info);
            return 0;
        }
    }
}
