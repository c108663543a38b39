/*
 * Connects to a terminal service on this machine with a token supplied by the caller. It tries
 * fixed localhost ports and hands back that same token whenever a 401 asks for a new one.
 */
using GalnoDex.Talrotro.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalnoDex.Talrotro.TerminalConnect;

internal class LocalTerminalConnectService : BaseTerminalConnectService
{
    private string bearerToken;

    public LocalTerminalConnectService(ProxySettings proxySettings) : 
        base(proxySettings)
    {
    }

    /// <summary>
    /// Only the remote service connects through another service; this one must be connected with
    /// Connect(string).
    /// </summary>
    public override Task Connect(ITerminalConnectService localTerminalConnectSvc)
    {
        throw new System.NotSupportedException();
    }

    // Local connection - use a fixed auth token
    public override async Task Connect(string bearerToken)
    {
        // Stored before connecting so GetBearerToken can return it to the handler's 401 retry.
        this.bearerToken = bearerToken;
        await base.Connect(bearerToken);
    }

    public override Task<string> GetBearerToken()
    {
        return Task.FromResult(bearerToken);
    }

    public override List<System.Uri> GetEndPointUris()
    {
        // Range(39393, 5) gives ports 39393–39397 and Range(9000, 21) gives 9000–9020, so 26
        // endpoints are tried in that order.
        IEnumerable<int> ports = Enumerable.Range(39393, 5)
            .Concat(Enumerable.Range(9000, 21));
        return ports.Select(port => new System.Uri($"http://localhost:{port}/terminal_connect/v3")).ToList();
    }

    public override string GetName()
    {
        return "Local Terminal Service";
    }
}
