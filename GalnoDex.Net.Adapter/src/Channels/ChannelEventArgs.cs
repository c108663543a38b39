/*
 * Internal event data for channel lifecycle notifications, read from the JSON fields type,
 * channelName, channelId and endpointId. Handlers filter on ChannelName and, for client events, on
 * EndPointId.
 */
using GalnoDex.Net.Adapter.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Channels
{
    [ExcludeFromCodeCoverage]
    internal class ChannelEventArgs : GalnodexDesktopEventArgs
    {
        [JsonPropertyName("type")]
        public ChannelEventType EventType { get; set; }

        [JsonPropertyName("channelName")]
        public string ChannelName { get; set; }

        [JsonPropertyName("channelId")]
        public string ChannelID { get; set; }

        // Present if client event
        [JsonPropertyName("endpointId")]
        public string EndPointId { get; set; }

        /// <summary>
        /// No entity is reported as the source of these events.
        /// </summary>
        protected override IGalnodexEntity GetSource()
        {
            return null;
        }
    }
}
