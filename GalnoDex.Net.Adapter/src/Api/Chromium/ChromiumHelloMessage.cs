/*
 * Chromium IPC message whose body is a single 32-bit integer, selected by its MessageType
 * constant.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api.Chromium
{
    [ExcludeFromCodeCoverage]
    class ChromiumHelloMessage : ChromiumMessage<int>
    {
        public const uint MessageType = 65535;

        public override int Payload { get; set; }
    }
}
