/*
 * Desktop event payload for unsubscribing, with only the shared fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    class UnsubscribeDesktopEventPayload : DesktopEventPayload
    {
    }
}
