/*
 * Creates a runtime instance for an externally started runtime on a given port, connects, then
 * opens a channel provider whose topics map to handlers. Each handler runs through Respond, which
 * turns a result into a successful AdapterResponse holding its JSON and turns any exception into a
 * failed one with message, type name and stack trace, so no handler exception reaches the channel.
 * Connect sets up the local and remote Terminal Connect services that the other topics use. Those
 * services are disposed on Disconnect, on a new Connect and when the current client leaves. The
 * client is kept in a static field, so the last client to connect across all instances is the one
 * SendMessageToClient uses.
 */
using System.Text.Json;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Channels;
using GalnoDex.Talrotro.Exceptions;
using GalnoDex.Talrotro.Models;
using GalnoDex.Talrotro.TerminalConnect;

namespace GalnoDex.Talrotro;

/// <summary>
/// Connects to the runtime with the adapter and serves the desktop app's channel: each ChannelTopic that the
/// client sends is answered with an AdapterResponse, against the local and the remote Terminal Connect services.
/// </summary>
internal class ChannelManager : IChannelManager
{
    /// <summary>
    /// Static so the static SendMessageToClient can reach it; a newly connected client replaces the
    /// previous one.
    /// </summary>
    private static IChannelClient? connectedClient;

    private readonly ProxySettings proxySettings;
    private readonly Uri? remoteEndPoint;
    /// <summary>
    /// Completed by the first Disconnected event; later events do nothing.
    /// </summary>
    private readonly TaskCompletionSource runtimeClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ITerminalConnectService? localTerminalConnectSvc;
    private ITerminalConnectService? remoteTerminalConnectSvc;

    public ChannelManager(ProxySettings proxySettings, Uri? remoteEndPoint = null)
    {
        this.proxySettings = proxySettings;
        this.remoteEndPoint = remoteEndPoint;
    }

    /// <summary>
    /// Dispatches a topic to the connected client.
    /// </summary>
    public static Func<ChannelTopic, object, Task> SendMessageToClient { get; } = (topic, payload) =>
        connectedClient?.DispatchAsync(topic.ToString(), payload) ?? throw new ClientConnectionException();

    /// <summary>
    /// Completes when the runtime connection closes.
    /// </summary>
    public Task RuntimeClosed => runtimeClosed.Task;

    public async Task Connect(string ownerUuid, string licenseKey, int port, string securityRealm, string channelName)
    {
        var runtime = RuntimeFactory.Instance.GetRuntimeInstance(new RuntimeOptions
        {
            UUID = $"{ownerUuid}-{channelName}",
            LicenseKey = licenseKey,
            Port = port,
            SecurityRealm = securityRealm,
            RuntimeConnectOptions = RuntimeConnectOptions.DirectLaunch | RuntimeConnectOptions.UseExternal,
            PortDiscoveryMode = PortDiscoveryMode.None
        });
        // Hooked before connecting, so a close during ConnectAsync also completes RuntimeClosed.
        runtime.Disconnected += (_, _) => runtimeClosed.TrySetResult();
        try
        {
            await runtime.ConnectAsync();
        }
        catch (Exception e)
        {
            // Any connect failure surfaces as a RuntimeConnectionException built from the
            // original.
            throw new RuntimeConnectionException(e);
        }
        Helper.LogToDebug($"Connected to the runtime on port {port}", LogLevel.Info);

        var provider = runtime.GetService<IChannels>().CreateProvider(channelName);
        provider.ClientConnected += OnClientConnected;
        provider.ClientDisconnected += OnClientDisconnected;
        // Topic names come from the enum's ToString, so ChannelTopic.Connect registers "Connect".
        provider.RegisterTopic<ConnectRequest, Task<AdapterResponse>>(ChannelTopic.Connect.ToString(),
            request => Respond(() => ConnectTerminal(request.ApiKey)));
        provider.RegisterTopic(ChannelTopic.Disconnect.ToString(),
            () => Respond(DisconnectTerminal));
        provider.RegisterTopic<ExecuteRequestRequest, Task<AdapterResponse>>(ChannelTopic.ExecuteRequest.ToString(),
            request => Respond(async () => await GetService(request.Service).ExecuteRequest<object>(request.Query)));
        provider.RegisterTopic<CreateSubscriptionRequest, Task<AdapterResponse>>(ChannelTopic.CreateSubscription.ToString(),
            request => Respond(() => GetService(request.Service).CreateSubscription(request.Query)));
        provider.RegisterTopic<CancelSubscriptionRequest, Task<AdapterResponse>>(ChannelTopic.CancelSubscription.ToString(),
            request => Respond(async () =>
            {
                await GetService(request.Service).CancelSubscription(request.SubscriptionId);
                // Nothing to return, so Respond sends Data as null.
                return null;
            }));
        // Opened last, so every topic is registered before a client can call.
        await provider.OpenAsync();
        Helper.LogToDebug($"Serving channel {channelName}", LogLevel.Info);
    }

    private void OnClientConnected(object? sender, ChannelConnectedEventArgs e)
    {
        // A missing payload leaves request null, and the version is then logged as unknown.
        var request = e.Payload?.Deserialize<AdapterConnectionRequest>();
        connectedClient = e.Client;
        Helper.LogToDebug($"Client {e.Client.RemoteEndpoint.Uuid} connected (version {request?.Version ?? "unknown"})", LogLevel.Info);
    }

    private void OnClientDisconnected(object? sender, ChannelDisconnectedEventArgs e)
    {
        // Only the tracked client's departure tears down the terminal services; a client already
        // replaced by a newer one leaves them alone.
        if (connectedClient == e.Client)
        {
            connectedClient = null;
            DisposeTerminal();
        }
        Helper.LogToDebug($"Client {e.Client.RemoteEndpoint.Uuid} disconnected", LogLevel.Info);
    }

    private async Task<object?> ConnectTerminal(string apiKey)
    {
        // Disposes any earlier services first, so a repeated Connect starts fresh.
        DisposeTerminal();
        var local = new LocalTerminalConnectService(proxySettings);
        // Without a remote endpoint, the service keeps whatever EndPoint it starts with.
        var remote = remoteEndPoint == null
            ? new RemoteTerminalConnectService(proxySettings)
            : new RemoteTerminalConnectService(proxySettings) { EndPoint = remoteEndPoint };
        try
        {
            await local.Connect(apiKey);
            // The remote service connects with the already connected local one, so this order is
            // required.
            await remote.Connect(local);
        }
        catch (Exception e)
        {
            // Both services are disposed on failure and the fields stay null, so later topics
            // throw TerminalNotInitializedException inside Respond.
            local.Dispose();
            remote.Dispose();
            throw new TerminalInitializationException(e);
        }
        localTerminalConnectSvc = local;
        remoteTerminalConnectSvc = remote;
        await Helper.LogMessage("Connected to the Terminal Connect services", LogLevel.Info);
        return null;
    }

    private async Task<object?> DisconnectTerminal()
    {
        DisposeTerminal();
        await Helper.LogMessage("Disconnected from the Terminal Connect services", LogLevel.Info);
        return null;
    }

    private void DisposeTerminal()
    {
        localTerminalConnectSvc?.Dispose();
        remoteTerminalConnectSvc?.Dispose();
        localTerminalConnectSvc = null;
        remoteTerminalConnectSvc = null;
    }

    /// <summary>
    /// Remote picks the remote service; null or any other value picks the local one. A service not
    /// yet connected throws, which Respond turns into a failed response.
    /// </summary>
    private ITerminalConnectService GetService(TerminalConnectService? service) =>
        (service == TerminalConnectService.Remote ? remoteTerminalConnectSvc : localTerminalConnectSvc)
        ?? throw new TerminalNotInitializedException();

    private static async Task<AdapterResponse> Respond(Func<Task<object?>> action)
    {
        try
        {
            // Data is null when the action returns null; otherwise it is the result serialized to
            // a JSON string.
            var data = await action();
            return new AdapterResponse
            {
                Success = true,
                Data = data == null ? null : JsonSerializer.Serialize(data)
            };
        }
        catch (Exception e)
        {
            var message = Helper.GetFullExceptionMessage(e);
            await Helper.LogMessage(message, LogLevel.Error);
            return new AdapterResponse
            {
                Success = false,
                Error = new ErrorResponseInformation
                {
                    Message = message,
                    Name = e.GetType().Name,
                    StackTrace = e.StackTrace
                }
            };
        }
    }
}
