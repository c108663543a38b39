using GalnoDex.Net.Adapter.Channels;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter.Interop
{
    public interface IInteropClient
    {
        event EventHandler ConnectionOpened;

        event EventHandler ConnectionClosed;

        Task<IInteropClient> ConnectAsync(object interopConfig = null);

        Task AddContextHandlerAsync(ContextHandler handler);

        Task AddContextHandlerAsync(ContextHandler handler, string contextType);

        Task RemoveContextHandlerAsync(ContextHandler handler);

        Task RemoveContextHandlerAsync(ContextHandler handler, string contextType);

        Task SetContextAsync(Context context);

        Task<ContextGroupInfo[]> GetContextGroupsAsync();

        Task JoinContextGroupAsync(string contextGroupId);

        Task JoinContextGroupAsync(string contextGroupId, ChannelEndpoint targetIdentity);

        Task RemoveFromContextGroupAsync();

        Task RemoveFromContextGroupAsync(Identity targetIdentity);

        Task<ContextGroupInfo> GetInfoForContextGroupAsync(string contextGroupId);

        Task<ChannelEndpoint[]> GetAllClientsInContextGroupAsync(string contextGroupId);

        Task<IntentResolution> FireIntentAsync(string intentName, JsonNode context);

        Task<T> FireIntentAsync<T>(string intentName, JsonNode context) where T : BaseIntentResolution;

        Task<IntentResolution> FireIntentAsync(Intent intent);

        Task<T> FireIntentAsync<T>(Intent intent) where T : BaseIntentResolution;

        Task RegisterIntentHandlerAsync(IntentHandler handler, string intentName);
    }
}
