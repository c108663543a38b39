using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interfaces
{
    internal interface IRuntimeAPIMessaging
    {
        void SetSocket(IWebSocket websocket);

        /// <summary>
        /// The optional callbacks receive the acknowledgement on success or on error. No result is
        /// awaited.
        /// </summary>
        void SendPayload(object payload, AckCallback? successCallback = null, AckCallback? errorCallback = null, object? source = null);

        Task<TResult?> SendActionAsync<TResult>(string action, object? payload, object? source);

        Task<Ack> SendActionAsync(string action, object? payload, object? source);

        void SendAction(string action, JsonNode? payload);

        void SendAction(string action, JsonNode? payload, AckCallback? callback, object? source);

        void SendAction(string action, JsonNode? payload, AckCallback? callback, AckCallback? errorCallback, object? source);
    }
}
