using GalnoDex.Net.Adapter.Channels;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interop
{
    public interface IInteropBrokerProvider
    {
        ContextGroupInfo[] GetContextGroups();

        bool IsConnectionAuthorized(ChannelEndpoint clientIdentity, JsonNode connectionPayload);
    }
}
