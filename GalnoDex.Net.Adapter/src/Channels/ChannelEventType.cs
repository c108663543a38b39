using System.Runtime.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// The runtime's event types for the topic "channel".
    /// </summary>
    internal enum ChannelEventType
    {
        /// <summary>
        /// Member names differ from the values: Created is carried as "connected", Destroyed as
        /// "disconnected".
        /// </summary>
        [EnumMember(Value = "connected")]
        Created,

        [EnumMember(Value = "disconnected")]
        Destroyed,

        [EnumMember(Value = "client-disconnected")]
        ClientDisconnected
    }
}
