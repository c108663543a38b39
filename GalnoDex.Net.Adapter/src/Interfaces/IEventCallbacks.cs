using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interfaces
{
    /// <summary>
    /// Remove takes the same four values that were used to add.
    /// </summary>
    internal interface IEventCallbacks
    {
        void AddMappedEventCallback(string topic, string uuid, string name, string type, Action<JsonNode?> listener);

        void RemoveMappedEventCallback(string topic, string uuid, string name, string type, Action<JsonNode?> listener);
    }
}
