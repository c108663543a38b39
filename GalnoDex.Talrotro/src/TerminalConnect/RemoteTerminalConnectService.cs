/*
 * Connects to the remote terminal service over HTTP only, getting its bearer token from the local
 * service. Connect stores the local service, asks it for a BSSO token with a GraphQL query, and
 * passes that token to the base Connect. The same lookup runs again whenever the HTTP handler sees
 * a 401, so the local service must stay connected while this one is used.
 */
using GalnoDex.Talrotro.Models;

namespace GalnoDex.Talrotro.TerminalConnect;

internal class RemoteTerminalConnectService : BaseTerminalConnectService
{
    private ITerminalConnectService localTerminalConnectSvc;

    public RemoteTerminalConnectService(ProxySettings proxySettings) : 
        base(proxySettings)
    {
    }

    public override async Task Connect(ITerminalConnectService localTerminalConnectSvc)
    {
        this.localTerminalConnectSvc = localTerminalConnectSvc;
        var bearerToken = await GetBearerToken();
        await Connect(bearerToken);
    }

    /// <summary>
    /// Runs the bssoToken query on the local service; ExecuteRequest there throws
    /// TerminalNotInitializedException if that service was never connected.
    /// </summary>
    private static async Task<string> GetBssoToken(ITerminalConnectService localTerminalConnectSvc)
    {
        ArgumentNullException.ThrowIfNull(localTerminalConnectSvc);

        var bssoTokenResponse = await localTerminalConnectSvc.ExecuteRequest<BssoTokenResponse>(
@"query {
  bssoToken {
    ... on BssoToken {
      accessToken
    }
    ... on Error {
      errorCategory
      errorMessage
    }
  }
}");

        var response = bssoTokenResponse?.BssoToken ?? throw new Exception("Unexpected empty response data");
        // A non-null ErrorCategory means the Error branch of the union came back; "AUTHORIZATION"
        // maps to a fixed "Invalid API key" message, and any other category is reported with its
        // own message.
        if (response.ErrorCategory != null)
        {
            if (response.ErrorCategory == "AUTHORIZATION")
            {
                throw new Exception($"Invalid API key");
            }
            throw new Exception($"{response.ErrorCategory}: {response.ErrorMessage}");
        }

        return response.AccessToken ?? throw new Exception("Unexpected empty BSSO access token");
    }

    public override async Task<string> GetBearerToken()
    {
        return await GetBssoToken(localTerminalConnectSvc);
    }

    /// <summary>
    /// Turns off websockets, so CreateSubscription throws for this service and only queries and
    /// mutations work.
    /// </summary>
    protected override bool UseWebSocket => false;

    /// <summary>
    /// The remote service's address; the TerminalConnect:RemoteEndPoint setting replaces it.
    /// </summary>
    public System.Uri EndPoint { get; init; } = new("https://graph.talrotro.com/tconnect/user");

    public override List<System.Uri> GetEndPointUris()
    {
        var endpointUris = new List<System.Uri>
        {
            EndPoint
        };

        return endpointUris;
    }

    public override string GetName()
    {
        return "Remote Terminal Service";
    }
}
