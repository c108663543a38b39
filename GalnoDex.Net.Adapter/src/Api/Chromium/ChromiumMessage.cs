/*
 * Base for typed Chromium IPC messages. Subclasses supply a typed Payload, and the interface
 * property exposes it as object, casting on set, which throws if the value is not a T.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api.Chromium
{
    [ExcludeFromCodeCoverage]
    abstract class ChromiumMessage<T> : IChromiumMessage
    {
        public ChromiumMessageHeader Header { get; set; }

        public abstract T Payload { get; set; }

        object IChromiumMessage.Payload
        {
            get { return Payload; }
            set { Payload = (T)value; }
        }
    }
}
