/*
 * Envelope for a runtime action that pairs a RuntimeAction with its payload stored as a JsonNode.
 * The static constructor reflects over RuntimeAction once and builds two lookup tables from
 * members carrying both EnumMember and RuntimeActionPayload attributes. When sending, a payload's
 * CLR type picks the action; when reading, the action picks the type Payload is deserialized into.
 * Payload converts to and from JSON on every get and set.
 */
using GalnoDex.Net.Adapter.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    class RuntimeActionMessage : RuntimeMessage
    {
        private static Dictionary<RuntimeAction, Type> TypeMap = new Dictionary<RuntimeAction, Type>();
        private static Dictionary<Type, RuntimeAction> RuntimeActionMap = new Dictionary<Type, RuntimeAction>();

        static RuntimeActionMessage()
        {
            var actionType = typeof(RuntimeAction);

            foreach (object actionMember in Enum.GetValues(actionType))
            {
                // Looking up the member by the value's name exposes its attributes. A member is
                // mapped only when it has exactly one of each attribute.
                MemberInfo memberInfo = actionType.GetMember(actionMember.ToString())[0];

                var attributes = memberInfo.GetCustomAttributes(typeof(EnumMemberAttribute), true);

                var actionAttributes = memberInfo.GetCustomAttributes(typeof(RuntimeActionPayloadAttribute), true);

                if (attributes is { Length: 1 } && actionAttributes is { Length: 1 })
                {
                    var actionAttribute = actionAttributes[0] as RuntimeActionPayloadAttribute;

                    // Add throws if two actions name the same payload type, which makes the type
                    // initializer fail.
                    TypeMap.Add((RuntimeAction)actionMember, actionAttribute.PayloadType);

                    RuntimeActionMap.Add(actionAttribute.PayloadType, (RuntimeAction)actionMember);
                }
            }
        }

        public RuntimeActionMessage()
            : base()
        {
        }

        public RuntimeActionMessage(object payload)
            : base()
        {
            // Throws KeyNotFoundException unless the payload's exact runtime type is mapped; base
            // or derived types do not match.
            Action = GetRuntimeAction(payload.GetType());
            Payload = payload;
        }

        [JsonPropertyName("action")]
        public RuntimeAction Action { get; set; }

        [JsonPropertyName("payload")]
        public JsonNode PayloadObject { get; set; }

        [JsonIgnore]
        public object Payload
        {
            // Each read deserializes afresh, so edits to the returned object are not stored back.
            // An unmapped Action throws KeyNotFoundException.
            get { return JsonSerializer.Deserialize(PayloadObject, GetPayloadType(Action)); }
            set { PayloadObject = JsonSerializer.SerializeToNode(value); }
        }

        public static RuntimeActionMessage Parse(string jsonString)
        {
            // Uses the shared JsonUtils options, whereas the Payload accessors use serializer
            // defaults.
            return JsonSerializer.Deserialize<RuntimeActionMessage>(jsonString, JsonUtils.JsonOptions);
        }

        private static Type GetPayloadType(RuntimeAction action)
        {
            return TypeMap[action];
        }

        private static RuntimeAction GetRuntimeAction(Type payloadType)
        {
            return RuntimeActionMap[payloadType];
        }

        public override string ToString()
        {
            return JsonUtils.ConvertToJsonString(this);
        }
    }
}
