/*
 * Hands the runtime a pipe name on its command line and serves that pipe on a background task. The
 * task waits for one connection, writes a hello with this process's id, and reads Chromium
 * messages until a string message yields a payload. It then raises RuntimeDiscovered with that
 * payload and the options given at construction. UpdateRuntimeArguments has to put the name on the
 * runtime's arguments before the runtime starts. Any failure is logged as a warning, and no event
 * is raised.
 */
using System.IO.Pipes;
using GalnoDex.Net.Adapter.Api;
using GalnoDex.Net.Adapter.Api.Chromium;
using GalnoDex.Net.Adapter.Json;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter.PortDiscovery
{
    /// <summary>
    /// Names a pipe on the runtime's command line and serves it: the runtime connects, says hello and
    /// reports itself in a Chromium string message holding a <see cref="RuntimeDiscoveryPayload"/>.
    /// </summary>
    internal class NamedPipeDiscoverer : INamedPipeDiscoverer
    {
        internal const string ArgumentName = "--runtime-information-channel-v6";
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(NamedPipeDiscoverer));

        private readonly RuntimeOptions runtimeOptions;
        private readonly string pipeName = "galnodex-discovery-" + Guid.NewGuid().ToString("N");

        public NamedPipeDiscoverer(RuntimeOptions runtimeOptions)
        {
            this.runtimeOptions = runtimeOptions;
        }

        public event EventHandler<RuntimeDiscoveredEventArgs>? RuntimeDiscovered;

        /// <summary>
        /// Example: "--foo" gives "--foo --runtime-information-channel-v6=galnodex-discovery-" plus
        /// the GUID, and blank input gives the argument alone.
        /// </summary>
        public string UpdateRuntimeArguments(string arguments) =>
            string.IsNullOrWhiteSpace(arguments) ? $"{ArgumentName}={pipeName}" : $"{arguments} {ArgumentName}={pipeName}";

        public void DiscoverRuntime()
        {
            // Created before the task starts, so the pipe name already exists when DiscoverRuntime
            // returns; only one server instance is allowed.
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Task.Run(async () =>
            {
                try
                {
                    using (pipe)
                    {
                        await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                        // leaveOpen is true because disposing the writer must not close the pipe
                        // the reader still uses.
                        using var writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, true);
                        writer.Write(new ChromiumHelloMessage
                        {
                            Header = new ChromiumMessageHeader { PayloadSize = sizeof(int), MessageType = ChromiumHelloMessage.MessageType },
                            Payload = Environment.ProcessId
                        });
                        writer.Flush();
                        using var reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, true);
                        RuntimeDiscoveryPayload? payload = null;
                        // Other message kinds are skipped until a string message gives a payload.
                        while (payload == null)
                        {
                            if (reader.ReadChromiumMessage() is ChromiumStringMessage message)
                            {
                                payload = JsonUtils.FromString<RuntimeDiscoveryPayload>(message.Payload);
                            }
                        }
                        RuntimeDiscovered?.Invoke(this, new RuntimeDiscoveredEventArgs(payload, runtimeOptions));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Runtime discovery on pipe {pipeName} failed: {ex.Message}");
                }
            });
        }
    }
}
