/*
 * Public callback signatures for acknowledgements, adapter errors, inter-application messages with
 * a JsonElement body, and subscription listeners given a uuid and topic.
 */
using System.Text.Json;

namespace GalnoDex.Net.Adapter
{
    public delegate void AckCallback(Ack ack);
    public delegate void GalnoDexErrorHandler(object sender, System.UnhandledExceptionEventArgs e);
    public delegate void InterAppMessageHandler(string sourceUuid, string topic, JsonElement message);
    public delegate void InterAppSubscriptionListener(string uuid, string topic);
}
