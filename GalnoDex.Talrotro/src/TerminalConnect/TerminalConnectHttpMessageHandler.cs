/*
 * Sits in front of the HTTP handler of each terminal GraphQL client. A request answered with 401
 * Unauthorized is sent once more with a new bearer token from the supplied delegate. The retry
 * goes out as a copy because a request message that was already sent cannot be sent again.
 */
namespace GalnoDex.Talrotro.TerminalConnect;
using System.Net;
using GalnoDex.Talrotro.Models;

internal class TerminalConnectHttpMessageHandler : DelegatingHandler
{
    private readonly Func<Task<string>> GetBearerToken;

    public TerminalConnectHttpMessageHandler(Func<Task<string>> getBearerToken)
    {
        GetBearerToken = getBearerToken;
    }

    /// <summary>
    /// Copies method, URI, version, body, content headers, options and request headers; the body is
    /// buffered into a MemoryStream whose Position is reset to 0 so the new StreamContent reads it
    /// from the start.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneHttpRequestMessage(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version
        };

        if (request.Content != null)
        {
            var ms = new MemoryStream();
            await request.Content.CopyToAsync(ms);
            ms.Position = 0;
            clone.Content = new StreamContent(ms);
            request.Content.Headers.ToList().ForEach(header => clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value));
        }

        request.Options.ToList().ForEach(option => clone.Options.TryAdd(option.Key, option.Value));
        request.Headers.ToList().ForEach(header => clone.Headers.TryAddWithoutValidation(header.Key, header.Value));

        return clone;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        // Retry any requests which return an Unauthorized status code
        if (response.StatusCode == HttpStatusCode.Unauthorized && GetBearerToken != null)
        {
            await Helper.LogMessage("Unauthorized response, retrying request", LogLevel.Info);
            var newToken = await GetBearerToken();
            var clone = await CloneHttpRequestMessage(request);
            // Replaces the copied Authorization header, which still holds the rejected token.
            clone.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", newToken);
            // The first response is disposed before it is replaced so its resources are released.
            response.Dispose();
            response = await base.SendAsync(clone, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                await Helper.LogMessage("Second request attempt failed", LogLevel.Info);
            }
        }

        return response;
    }
}
