/*
 * Unsubscribe body that inherits every field of the subscribe body.
 */
using GalnoDex.Net.Adapter.Json;
using System.Diagnostics.CodeAnalysis;

namespace GalnoDex.Net.Adapter.Api
{
    class UnsubscribeMessagePayload : SubscribeMessagePayload
    {
    }
}
