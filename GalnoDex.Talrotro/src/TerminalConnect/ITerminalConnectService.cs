/*
 * Contract for a disposable service that connects with either a bearer token or another service
 * instance, creates and cancels subscriptions, executes string queries, and reports its endpoints
 * and name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalnoDex.Talrotro.TerminalConnect {
    internal interface ITerminalConnectService : IDisposable {
        Task CancelSubscription(string subscriptionId);
        Task Connect(string bearerToken);
        Task Connect(ITerminalConnectService localTerminalConnectSvc);
        Task<object> CreateSubscription(string payload);
        Task<T> ExecuteRequest<T>(string query);
        Task<string> GetBearerToken();
        List<Uri> GetEndPointUris();
        string GetName();
    }
}
