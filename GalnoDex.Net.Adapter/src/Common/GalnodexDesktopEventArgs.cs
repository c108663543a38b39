using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using GalnoDex.Net.Adapter.Interfaces;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Abstract EventArgs based class underlying all GalnoDex EventArgs classes.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public abstract class GalnodexDesktopEventArgs : EventArgs, IJsonOnDeserialized
    {
        /// <summary>
        /// Called once deserialization has finished, so the serialized fields are already filled
        /// when the source entity is resolved.
        /// </summary>
        protected abstract IGalnodexEntity GetSource();

        /// <summary>
        /// Source (ie the View or Application) associated with the event
        /// </summary>
        protected IGalnodexEntity? Source  { get; set; }

        /// <summary>
        /// Unique runtimeID - See <see cref="Environment.RuntimeID"/>
        /// </summary>
        [JsonPropertyName("_runtimeID")]
        [JsonInclude]
        protected string RuntimeID { get; set; }

        /// <summary>
        /// Uuid of source object
        /// </summary>
        [JsonPropertyName("uuid")]
        [JsonInclude]
        protected string? Uuid { get; set; }

        /// <summary>
        /// Name of source object for the event.
        /// </summary>
        [JsonPropertyName("name")]
        [JsonInclude]
        protected string? Name { get; set; }

        /// <summary>
        /// Topic of the event.
        /// </summary>
        [JsonPropertyName("topic")]
        [JsonInclude]
        protected string Topic { get; set; }

        /// <summary>
        /// Runs after the serializer sets RuntimeID, Uuid, Name and Topic, so GetSource can build
        /// the entity from them.
        /// </summary>
        void IJsonOnDeserialized.OnDeserialized()
        {
            Source = GetSource();
        }
    }
}
