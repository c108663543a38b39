/*
 * Chromium IPC message with header type 0, whose length-prefixed UTF-8 body is decoded into
 * Payload.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api.Chromium
{
    [ExcludeFromCodeCoverage]
    class ChromiumStringMessage : ChromiumMessage<string>
    {
        public const uint MessageType = 0;

        public override string Payload { get; set; }
    }
}
