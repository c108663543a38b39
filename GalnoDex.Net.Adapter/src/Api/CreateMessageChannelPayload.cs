/*
 * JSON body carrying only the name of a message channel, under "channelName".
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class CreateMessageChannelPayload
    {
        [JsonPropertyName("channelName")]
        public string ChannelName
        {
            get; set;
        }
    }
}
