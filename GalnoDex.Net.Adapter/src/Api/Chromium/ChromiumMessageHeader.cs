/*
 * Header fields of a Chromium IPC frame, read and written by ChromiumExtensions in declaration
 * order. MessageType selects the body format.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api.Chromium
{
    [ExcludeFromCodeCoverage]
    class ChromiumMessageHeader
    {
        public uint PayloadSize { get; set; }

        public int RoutingID { get; set; }

        public uint MessageType { get; set; }

        public uint Flags { get; set; }

        public uint BrokeredAttachmentCount { get; set; }
    }
}
