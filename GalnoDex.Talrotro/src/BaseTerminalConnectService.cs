/*
 * Manages one GraphQL connection to a terminal service. Connect tries the endpoints from the
 * subclass in order and keeps the first one that connects. It builds an HttpClient whose handler
 * retries unauthorized calls with a fresh token from GetBearerToken, and stores the resulting
 * GraphQLHttpClient. ExecuteRequest sends queries over HTTP, while CreateSubscription opens
 * websocket streams whose events are forwarded to the client through ChannelManager. Client
 * subscriptions and two internal observers of socket state and socket errors share one dictionary
 * that CancelSubscription and Dispose release from. Connect must succeed first, because the public
 * calls throw TerminalNotInitializedException while the client is null.
 */
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using GraphQL.Client.Abstractions.Websocket;
using GalnoDex.Talrotro.Exceptions;
using GalnoDex.Talrotro.Models;
using GalnoDex.Talrotro.TerminalConnect;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalnoDex.Talrotro;

internal abstract class BaseTerminalConnectService : ITerminalConnectService, IDisposable
{
    /// <summary>
    /// Read by Connect to choose the proxy, credentials and handler flags; OverrideEnabled alone
    /// decides whether the handler flags are applied at all.
    /// </summary>
    private ProxySettings proxySettings;
    private const string CONNECTION_ERRORS_SUBS_ID = "CONNECTION_ERRORS";
    private const string CONNECTION_STATE_SUBS_ID = "CONNECTION_STATE";
    /// <summary>
    /// Last websocket state seen, kept only so the state observer logs changes and ignores repeats
    /// of the same state.
    /// </summary>
    private GraphQLWebsocketConnectionState connectionStatus;
    private GraphQLHttpClient graphQlClient;
    private HttpClient httpClient;
    /// <summary>
    /// Keyed by a GUID string for each client subscription or by one of the two constant IDs above;
    /// Dictionary.Add throws on a duplicate key, so the constant IDs must be removed before a later
    /// websocket connect adds them again.
    /// </summary>
    private readonly Dictionary<string, IDisposable> subscriptions;

    public abstract Task Connect(ITerminalConnectService localTerminalConnectSvc);

    public abstract Task<string> GetBearerToken();

    public abstract List<Uri> GetEndPointUris();

    public abstract string GetName();

    protected BaseTerminalConnectService(ProxySettings proxySettings)
    {
        this.proxySettings = proxySettings;
        subscriptions = new Dictionary<string, IDisposable>();
    }

    /// <summary>
    /// Subclasses return false to run over plain HTTP; then ConnectToUri sets no websocket endpoint
    /// and CreateSubscription refuses.
    /// </summary>
    protected virtual bool UseWebSocket => true;

    /// <summary>
    /// Port numbers of every TCP listener on this machine, used by Connect to skip loopback
    /// endpoints with no listener.
    /// </summary>
    private int[] GetActiveTcpPorts() 
        => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(p => p.Port).ToArray();

    public async Task CancelSubscription(string subscriptionId)
    {
        await Helper.LogMessage($"Cancelling {GetName()} subscription: {subscriptionId}", LogLevel.Info);

        if (graphQlClient == null)
        {
            throw new TerminalNotInitializedException("Terminal connection not initialized");
        }

        ArgumentException.ThrowIfNullOrEmpty(subscriptionId);

        // TryGetValue leaves subscription null for an unknown ID, which the next check turns into
        // InvalidSubscriptionException.
        subscriptions.TryGetValue(subscriptionId, out var subscription);
        if (subscription == null)
        {
            throw new InvalidSubscriptionException("The subscription does not exist");
        }

        // Disposing the Rx subscription stops further events from reaching
        // HandleSubscriptionEvent; removing the entry afterwards makes a second cancel of the same
        // ID fail as unknown.
        subscription.Dispose();
        subscriptions.Remove(subscriptionId);
    }

    /// <summary>
    /// Builds a GraphQL client for one endpoint and, when websockets are used, opens the socket; on
    /// a socket failure it undoes what it registered and rethrows, so Connect can move on to the
    /// next endpoint with a clean state.
    /// </summary>
    private async Task ConnectToUri(Uri endPointUri, string bearerToken, IWebProxy proxy, string proxyStatus, bool useDefaultCredentials)
    {
        var graphQlClientOptions = new GraphQLHttpClientOptions
        {
            EndPoint = endPointUri,
            MediaType = "application/json",
            UseWebSocketForQueriesAndMutations = false
        };

        if (UseWebSocket)
        {
            // Use of websockets is limited to subscriptions - query and mutation operations remain http
            var webSocketUri = new Uri(endPointUri.ToString().Replace("http", "ws", StringComparison.OrdinalIgnoreCase));
            graphQlClientOptions.WebSocketEndPoint = webSocketUri;
            graphQlClientOptions.WebSocketProtocol = "graphql-ws";
            // The token travels in the graphql-ws connection-init payload rather than an HTTP
            // header, and it is the token captured at connect time, not one fetched later.
            graphQlClientOptions.ConfigureWebSocketConnectionInitPayload = _ =>
                new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {bearerToken}" }
                };

            graphQlClientOptions.ConfigureWebsocketOptions = webSocketClientOptions =>
            {
                // Mirrors the handler's credential choice so the socket authenticates to a proxy
                // the same way the HTTP calls do.
                webSocketClientOptions.UseDefaultCredentials = useDefaultCredentials;
                webSocketClientOptions.Proxy = proxy;
            };

            await Helper.LogMessage(
                $"Inner websocket client options: UseDefaultCredentials={useDefaultCredentials}, {proxyStatus}",
                LogLevel.Info);
        }
        else
        {
            await Helper.LogMessage($"Connecting to {GetName()} over HTTP only (subscriptions not supported) {proxyStatus}", LogLevel.Info);
        }

        // Unknown types deserialize as JsonElement and enums as their names, so responses typed as
        // object keep their raw JSON shape.
        var graphQlSerializer = new SystemTextJsonSerializer(new JsonSerializerOptions
        {
            UnknownTypeHandling = System.Text.Json.Serialization.JsonUnknownTypeHandling.JsonElement,
            Converters =
            {
                new System.Text.Json.Serialization.JsonStringEnumConverter()
            }
        });
        // The prepared httpClient is passed in, so HTTP queries go through
        // TerminalConnectHttpMessageHandler and its 401 retry.
        graphQlClient = new GraphQLHttpClient(graphQlClientOptions, graphQlSerializer, httpClient);

        // Without websockets there is nothing to open or watch, so the client is ready as soon as
        // it exists.
        if (!UseWebSocket)
        {
            return;
        }

        // Rx observer over socket state; it only logs and records the state and never reconnects.
        var connectionStateSubscription = graphQlClient.WebsocketConnectionState.Subscribe(response =>
        {
            if (connectionStatus == response)
            {
                return;
            }

            Helper.LogToDebug($"{GetName()} status: {response}", LogLevel.Info);
            connectionStatus = response;
        });
        subscriptions.Add(CONNECTION_STATE_SUBS_ID, connectionStateSubscription);

        // Socket errors are only logged; Helper.GetFullExceptionMessage flattens the exception for
        // the log line.
        var errorsSubscription = graphQlClient.WebSocketReceiveErrors.Subscribe(async response =>
        {
            await Helper.LogMessage($"{GetName()} error: {Helper.GetFullExceptionMessage(response)}", LogLevel.Error);
        });
        subscriptions.Add(CONNECTION_ERRORS_SUBS_ID, errorsSubscription);
        try
        {
            // Opening the socket here, rather than on the first subscription, lets an unreachable
            // endpoint fail inside Connect's loop.
            await graphQlClient.InitializeWebsocketConnection();
        }
        catch (Exception)
        {
            // Both observers were added before the try, so they are removed here; leaving them
            // would make the next endpoint's Add calls throw on the duplicate keys.
            if (errorsSubscription != null)
            {
                errorsSubscription.Dispose();
                subscriptions.Remove(CONNECTION_ERRORS_SUBS_ID);
            }
            if (connectionStateSubscription != null)
            {
                connectionStateSubscription.Dispose();
                subscriptions.Remove(CONNECTION_STATE_SUBS_ID);
            }
            // Nulling the client keeps the null checks in the public methods meaningful after a
            // failed attempt.
            graphQlClient.Dispose();
            graphQlClient = null;
            throw;
        }
    }

    /// <summary>
    /// Builds the HttpClient once, then tries each endpoint in order and returns at the first that
    /// connects; if any attempt failed, the last attempt's exception is rethrown, and if every
    /// endpoint was skipped a generic exception says nothing was listening.
    /// </summary>
    public virtual async Task Connect(string bearerToken)
    {
        await Helper.LogMessage($"Connecting to {GetName()}", LogLevel.Info);
        ArgumentException.ThrowIfNullOrEmpty(bearerToken);

        // Starts from the system default proxy; an override with a non-empty address replaces it,
        // while an override with an empty address keeps the default.
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        if (proxySettings.OverrideEnabled && !string.IsNullOrEmpty(proxySettings.Address))
        {
            proxy = new WebProxy(proxySettings.Address)
            {
                BypassProxyOnLocal = proxySettings.BypassOnLocal
            };
        }
        // Default network credentials are attached when no override is active or when the override
        // asks for them; an override without UseDefaultCredentials leaves the proxy's credentials
        // as they are.
        if (proxy != null && (!proxySettings.OverrideEnabled || proxySettings.UseDefaultCredentials))
        {
            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
        }

        var httpHandler = new HttpClientHandler();
        // Without an override the handler keeps its own defaults, so the proxy chosen above only
        // feeds the proxy-status log text and the websocket options.
        if (proxySettings.OverrideEnabled)
        {
            httpHandler.Proxy = proxy;
            httpHandler.UseDefaultCredentials = proxySettings.UseDefaultCredentials;
            httpHandler.UseProxy = proxySettings.UseProxy;
            httpHandler.PreAuthenticate = proxySettings.PreAuthenticate;
        }

        // GetBearerToken is passed as a delegate so the handler can fetch a new token after a 401;
        // the token argument is the default Authorization header for every other request.
        httpClient = new HttpClient(new TerminalConnectHttpMessageHandler(GetBearerToken) { InnerHandler = httpHandler });
        httpClient.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

        // The listener snapshot is taken once before the loop, so a port that starts listening
        // mid-loop is still skipped.
        List<int> activeTcpPorts = GetActiveTcpPorts().ToList();

        Exception error = null;
        bool wasAbleToConnect = false;
        foreach (var endpointUri in GetEndPointUris())
        {
            // Loopback endpoints without a listener are skipped and do not count as failures; for
            // the local service this narrows 26 candidate ports to the open ones.
            if (endpointUri.IsLoopback && !activeTcpPorts.Contains(endpointUri.Port))
            {
                Helper.LogToDebug($"Skipping connection attempt to {endpointUri} because the port is not currently in use", LogLevel.Info);
                continue;
            }

            try
            {
                // A null proxy counts as bypassed, which leads to no proxy and the "(no proxy)"
                // status.
                var uriBypassed = proxy?.IsBypassed(endpointUri) ?? true;
                var proxyUsed = !uriBypassed && httpHandler.UseProxy ? proxy?.GetProxy(endpointUri) : null;
                // A proxy answer equal to the endpoint itself counts as no proxy, so the websocket
                // then gets null instead of a proxy.
                var uriProxied = !string.IsNullOrEmpty(proxyUsed?.ToString()) && proxyUsed.ToString() != endpointUri.ToString();
                string proxyStatus = uriProxied ? $"via proxy {proxyUsed}" : "(no proxy)";
                await Helper.LogMessage($"Trying to connect to {GetName()} on {endpointUri} {proxyStatus}...", LogLevel.Info);
                await ConnectToUri(endpointUri, bearerToken, uriProxied ? proxy : null, proxyStatus,
                    !proxySettings.OverrideEnabled || proxySettings.UseDefaultCredentials);
                wasAbleToConnect = true;
                return;
            }
            catch (Exception e)
            {
                error = e;
            }
        }

        // Thrown when at least one attempt failed, even if later endpoints were skipped.
        if (error != null)
        {
            throw error;
        }

        if (!wasAbleToConnect)
        {
            throw new Exception($"Failed to connect to {GetName()} as there was no endpoint listening");
        }
    }

    /// <summary>
    /// Starts a websocket subscription and returns a JSON object holding its new GUID, which the
    /// caller uses to match forwarded events and to cancel.
    /// </summary>
    public async Task<object> CreateSubscription(string query)
    {
        if (graphQlClient == null)
        {
            throw new TerminalNotInitializedException("Terminal connection not initialized");
        }

        if (!UseWebSocket)
        {
            throw new TerminalConnectApiException($"{GetName()} does not support subscriptions");
        }

        ArgumentException.ThrowIfNullOrEmpty(query);

        // With Multiline, ^ matches at any line start, so "subscription OnChange {" logs as
        // "subscription: OnChange"; text without a leading word and name logs just "subscription".
        var matchQuery = Regex.Match(query, @"^(\w+)\W+(\w+)", RegexOptions.Multiline);
        await Helper.LogMessage($"Creating {GetName()} {(matchQuery.Success && matchQuery.Groups[1] != null && matchQuery.Groups[2] != null ? $"{matchQuery.Groups[1].ToString().ToLower()}: {matchQuery.Groups[2]}" : "subscription")}", LogLevel.Info);

        var graphQlRequest = new GraphQLRequest
        {
            Query = query,
        };

        var subscriptionId = Guid.NewGuid().ToString();
        // The observer is an async lambda, so Rx does not wait for one event to be forwarded
        // before delivering the next.
        var subscription = graphQlClient.CreateSubscriptionStream<object>(graphQlRequest).Subscribe(
            async response =>
            {
                await HandleSubscriptionEvent(response, subscriptionId);
            });
        subscriptions.Add(subscriptionId, subscription);

        var clientResponse = new CreateSubscriptionResponse
        {
            SubscriptionId = subscriptionId
        };

        // Serializing and parsing back turns the response into a JsonObject such as
        // {"subscriptionId":"…"}, so callers get plain JSON rather than the model type.
        return JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(JsonSerializer.Serialize(clientResponse));
    }

    /// <summary>
    /// Releases the two connection observers, then the GraphQL client; nulling the client makes
    /// later calls throw TerminalNotInitializedException, and a second Dispose finds nothing left
    /// to release.
    /// </summary>
    public void Dispose()
    {
        if (subscriptions.TryGetValue(CONNECTION_ERRORS_SUBS_ID, out IDisposable errorsSubscription))
        {
            if (errorsSubscription != null)
            {
                errorsSubscription.Dispose();
                subscriptions.Remove(CONNECTION_ERRORS_SUBS_ID);
            }
        }
        if (subscriptions.TryGetValue(CONNECTION_STATE_SUBS_ID, out IDisposable connectionStateSubscription))
        {
            if (connectionStateSubscription != null)
            {
                connectionStateSubscription.Dispose();
                subscriptions.Remove(CONNECTION_STATE_SUBS_ID);
            }
        }
        if (graphQlClient != null)
        {
            graphQlClient.Dispose();
            graphQlClient = null;
        }
    }

    /// <summary>
    /// Sends a query or mutation over HTTP and returns the Data part deserialized as T; only the
    /// first GraphQL error's message is surfaced, as a TerminalConnectApiException.
    /// </summary>
    public async Task<T> ExecuteRequest<T>(string query)
    {
        if (graphQlClient == null)
        {
            throw new TerminalNotInitializedException("Terminal connection not initialized");
        }

        ArgumentException.ThrowIfNullOrEmpty(query);

        // For the BSSO token query "query {\n  bssoToken {" the \W+ spans the brace and line
        // break, giving the log text "query: bssoToken".
        var matchQuery = Regex.Match(query, @"^(\w+)\W+(\w+)", RegexOptions.Multiline);
        await Helper.LogMessage($"Executing {GetName()} {(matchQuery.Success && matchQuery.Groups[1] != null && matchQuery.Groups[2] != null ? $"{matchQuery.Groups[1].ToString().ToLower()}: {matchQuery.Groups[2]}" : "query")}", LogLevel.Info);

        var graphQlRequest = new GraphQLRequest
        {
            Query = query
        };

        var response = await graphQlClient.SendQueryAsync<T>(graphQlRequest);

        if (response.Errors != null && response.Errors.Length > 0)
        {
            throw new TerminalConnectApiException(response.Errors[0].Message);
        }

        // Data may be default(T) when the response holds neither data nor errors; GetBssoToken
        // checks for that itself.
        return response.Data;
    }

    /// <summary>
    /// Turns one subscription message into a SubscriptionEventRequest and pushes it to the client
    /// on the SubscriptionEvent topic; Error or Data is set, never both.
    /// </summary>
    private async Task HandleSubscriptionEvent(GraphQLResponse<object> response, string subscriptionId)
    {
        var eventRequest = new SubscriptionEventRequest
        {
            SubscriptionId = subscriptionId
        };

        if (response.Errors != null && response.Errors.Length > 0)
        {
            // Only the first GraphQL error is forwarded, wrapped in a TerminalConnectApiException
            // so that Name reports that type.
            string errorMessage = response.Errors[0].Message;
            await Helper.LogMessage($"{GetName()} event error ({subscriptionId}): {errorMessage}", LogLevel.Error);
            var error = new TerminalConnectApiException(errorMessage);
            eventRequest.Error = new ErrorResponseInformation
            {
                Message = error.Message,
                Name = error.GetType().Name,
                StackTrace = error.StackTrace
            };
        }
        else
        {
            // Data is sent as a JSON string, not a nested object, to fit the string Data field of
            // SubscriptionEventRequest.
            eventRequest.Data = JsonSerializer.Serialize(response.Data);
            await Helper.LogMessage($"{GetName()} event: {subscriptionId}", LogLevel.Info);
        }
        await ChannelManager.SendMessageToClient.Invoke(ChannelTopic.SubscriptionEvent, eventRequest);
    }
}
