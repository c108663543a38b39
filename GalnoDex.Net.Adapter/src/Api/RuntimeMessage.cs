/*
 * Base for runtime messages that stamps each new instance with a process-wide ID. The ID comes
 * from a counter starting at 0, and a lock ensures concurrent constructions never share one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    abstract class RuntimeMessage
    {
        private static long _nextMessageId;
        private static object _nextMessageIdLock;

        static RuntimeMessage()
        {
            _nextMessageId = 0L;
            _nextMessageIdLock = new object();
        }

        public RuntimeMessage()
        {
            MessageId = GetNextMessageId();
        }

        [JsonPropertyName("messageId")]
        public long MessageId { get; protected set; }

        public static long GetNextMessageId()
        {
            lock (_nextMessageIdLock)
            {
                // The value is taken before incrementing, so the first message gets ID 0 and the
                // next gets 1.
                long currentmessageId = _nextMessageId;
                _nextMessageId++;
                return currentmessageId;
            }
        }
    }
}
