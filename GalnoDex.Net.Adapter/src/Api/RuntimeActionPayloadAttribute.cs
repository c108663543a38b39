/*
 * Marks a RuntimeAction member with its payload's CLR type. RuntimeActionMessage reads this by
 * reflection to map actions to types and back.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api
{
    [ExcludeFromCodeCoverage]
    class RuntimeActionPayloadAttribute : Attribute
    {
        public RuntimeActionPayloadAttribute(Type payloadType)
        {
            PayloadType = payloadType;
        }

        public Type PayloadType { get; protected set; }
    }
}
