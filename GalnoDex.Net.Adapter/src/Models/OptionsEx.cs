using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Base for option classes: typed properties and unknown JSON members, both reachable by name
    /// through SetProperty and GetProperty.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class OptionsEx
    {
        private static readonly object propertiesLock = new object();

        /// <summary>
        /// Lookup cache per type, keyed by the type's full name. Each inner map holds every public
        /// property under its C# name and under its JSON name.
        /// </summary>
        private static IDictionary<string, IDictionary<string, PropertyInfo>>
            classProperties = new ConcurrentDictionary<string, IDictionary<string, PropertyInfo>>();

        /// <summary>Gets the collection of unknown properties deserialized from incoming JSON.</summary>
        [JsonExtensionData]
        private IDictionary<string, object> AdditionalProperties;

        /// <summary>
        /// The extra-member map starts empty so SetProperty can write to it at once.
        /// </summary>
        internal OptionsEx()
        {
            AdditionalProperties = new Dictionary<string, object>();
        }

        /// <summary>Creates a JsonNode copy for JSON structure consumers.</summary>
        /// <remarks>This allows easier interaction with the RVM message API.</remarks>
        /// <returns>A new JsonNode containing a copy of this object.</returns>
        public JsonNode getJsonCopy()
        {
            // Serializing as the runtime type includes the derived class's properties, not only
            // those of OptionsEx.
            return JsonSerializer.SerializeToNode(this, GetType()); // make a copy of the whole (derived) object and return it
        }

        private static PropertyInfo? GetPropertyInfo(OptionsEx optsObj, string name)
        {
            Type type = optsObj.GetType();
            string key = type.ToString();

            // The unlocked check skips the lock once a type is cached. The second check inside the
            // lock keeps two threads from adding the same key, which would throw.
            if (!classProperties.ContainsKey(key))
            {
                lock (propertiesLock)
                {
                    if (!classProperties.ContainsKey(key))
                    {
                        IDictionary<string, PropertyInfo> properties =
                            new Dictionary<string, PropertyInfo>();

                        // GetProperties returns only public properties, so private JsonInclude
                        // properties are never in the map.
                        foreach (var prop in type.GetProperties())
                        {
                            properties.Add(prop.Name, prop);

                            foreach (var attr in prop.GetCustomAttributes(true))
                            {
                                if (attr is JsonPropertyNameAttribute jsonAttr)
                                {
                                    // Add throws on a key already present, for example a JSON name
                                    // equal to some property's C# name.
                                    properties.Add(jsonAttr.Name, prop);
                                }
                            }
                        }
                        classProperties.Add(key, properties);
                    }
                }
            }

            // Lookup is case-sensitive: "Name" and "name" both hit because both were added, but
            // "NAME" does not.
            classProperties[key].TryGetValue(name, out PropertyInfo? typedProperty);

            // retorn the found property or null if called for a non existant one
            return typedProperty;
        }

        /// <summary>
        /// Known names, C# or JSON, are set through reflection, and SetValue throws if value does
        /// not fit the property type. Any other name is stored as an extra JSON member.
        /// </summary>
        public void SetProperty(string name, object value)
        {
            PropertyInfo? typedProperty = GetPropertyInfo(this, name);
            if (typedProperty != null)
            {
                // we found a property, set it using reflection
                typedProperty.SetValue(this, value);
                return;
            }

            // if we get here, then we know the name and type are already setup as a pair
            AdditionalProperties[name] = value;
        }

        /// <summary>
        /// GetProperty uses the same order as SetProperty: typed property first, then extra
        /// members. A name never set throws.
        /// </summary>
        public object GetProperty(string name)
        {
            PropertyInfo? typedProperty = GetPropertyInfo(this, name);
            if (typedProperty != null)
            {
                // return the typed property's value
                return typedProperty.GetValue(this);
            }
            else if (AdditionalProperties.ContainsKey(name))
            {
                return AdditionalProperties[name];
            }

            throw new Exception("invalid property name");
        }
    }
}
