/*
 * Turns an Ack into an exception whose message comes from the Ack's GetReason, keeping the Ack
 * itself for handlers to inspect.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    public class RuntimeApiException : Exception
    {
        public RuntimeApiException(Ack errorCallbackArgs) : base(errorCallbackArgs.GetReason())
        {
            ErrorCallbackArgs = errorCallbackArgs;
        }

        public Ack ErrorCallbackArgs { get; protected set; }
    }
}
