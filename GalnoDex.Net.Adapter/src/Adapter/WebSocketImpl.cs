/*
 * Wraps a ClientWebSocket so callers can send and receive text messages through events, without
 * awaiting anything themselves. Open connects and, once the socket is open, starts three
 * long-running loops that share one cancellation token. Send queues UTF-8 bytes for the sender
 * loop. The receiver loop puts whole messages into a queue, and the dispatcher loop raises
 * MessageReceived for each of them. AutoResetEvents wake the loops, and the receiver cancels the
 * shared token when the socket stops being open or the peer sends a close frame.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Text;
using GalnoDex.Net.Adapter.Interfaces;
using GalnoDex.Net.Adapter.Logging;

namespace GalnoDex.Net.Adapter;

[ExcludeFromCodeCoverage]
class WebSocketImpl : IWebSocket, IAPIService, IDisposable
{
    #region Constructor(s) and Destructor

    public WebSocketImpl(string url, SynchronizationContext syncContext)
    {
        this.websocket = new ClientWebSocket();
        this.url = url;
        this.syncContext = syncContext;
    }

    #endregion

    #region Properties

    public WebSocketState State => this.websocket.State;

    /// <summary>
    /// Counts Aborted as closed, so Close does not try a close handshake on a socket that has
    /// already failed.
    /// </summary>
    public bool IsClosed => this.websocket.State is WebSocketState.Closed or WebSocketState.Aborted;

    #endregion
    
    #region Events

    /// <inheritdoc/>
    public event EventHandler Opened;

    /// <inheritdoc/>
    public event EventHandler<IWebSocket.ErrorEventArgs> Error;

    /// <inheritdoc/>
    public event EventHandler Closed;

    /// <inheritdoc/>
    public event EventHandler<IWebSocket.MessageReceivedEventArgs> MessageReceived;

    #endregion

    #region Methods

    /// <inheritdoc/>
    public void Close()
    {
        // ClientWebsocket doesn't like closing while it's in Connecting state.
        if (this.websocket.State == WebSocketState.Connecting)
        {
            // Disposing is the only way to stop a pending connect here, so this instance cannot be
            // opened again afterwards.
            this.websocket.Dispose();
            return;
        }
        
        // Waits at most 2000 ms for the close handshake, then returns whether or not it finished.
        if (!this.IsClosed)
            this.websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Close", CancellationToken.None)
                .Wait(2000);
    }

    public void Dispose()
    {
        this.Close();
        // The null check covers a socket that was never opened, because the token source is only
        // created after a successful connect.
        this.tokenSource?.Cancel();
        this.websocket.Dispose();
    }

    /// <inheritdoc/>
    public void Open()
    {
        try
        {
            // A failed connect is detected by checking State in the continuation rather than by
            // inspecting the task. The catch below only sees exceptions thrown before the task
            // starts, such as a malformed url passed to the Uri constructor.
            this.websocket.ConnectAsync(new Uri(this.url), CancellationToken.None).ContinueWith(t =>
            {
                if (this.websocket.State == WebSocketState.Open)
                {
                    this.Opened?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    this.Error?.Invoke(this, new IWebSocket.ErrorEventArgs("Unable to open socket"));
                    return;
                }

                // Every loop and every blocking receive share this token, so one Cancel call from
                // Dispose or from the receiver stops all three loops.
                this.tokenSource = new CancellationTokenSource();
                this.cancelToken = this.tokenSource.Token;

                Task.Factory.StartNew(() => { this.Receiver(this.syncContext); }, this.cancelToken,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);

                Task.Factory.StartNew(() => { this.ReceivedMessageDispatcher(this.syncContext); }, this.cancelToken,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);

                Task.Factory.StartNew(() => { this.Sender(this.syncContext); }, this.cancelToken,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
            });
        }
        catch (Exception e)
        {
            this.Error?.Invoke(this, new IWebSocket.ErrorEventArgs(e.Message));
            throw;
        }
    }

    /// <inheritdoc/>
    public void Send(string message)
    {
        // Messages sent before Open just stay in the queue until the sender loop starts and drains
        // them.
        var byteMessage = Encoding.UTF8.GetBytes(message);
        var buffer = new ArraySegment<byte>(byteMessage, 0, byteMessage.Length);
        this.queuedSends.Enqueue(buffer);
        // Several Sets before the sender wakes merge into one signal. This is harmless because the
        // sender empties the whole queue each time it wakes.
        this.itemsQueuedForSendingEvent.Set();
    }

    #endregion

    #region File Constants, Variables, and Private Methods

    /// <summary>
    /// The wait timeout lets each loop check for cancellation at least every half second, even when
    /// nothing is queued.
    /// </summary>
    private const int PollingIntervalMs = 500;
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(WebSocketImpl));

    private readonly string url;
    private ClientWebSocket websocket;

    private CancellationTokenSource tokenSource;
    private CancellationToken cancelToken;
    private SynchronizationContext syncContext;

    private readonly AutoResetEvent itemsQueuedForEventDispatchEvent = new(false);
    private readonly AutoResetEvent itemsQueuedForSendingEvent = new(false);
    
    private readonly ConcurrentQueue<IWebSocket.MessageReceivedEventArgs> queuedEvents = new();
    private readonly ConcurrentQueue<ArraySegment<byte>> queuedSends = new();

    private void Sender(SynchronizationContext syncContext)
    {
        Logger.Debug($"WebSocket Sender Started {Thread.CurrentThread.ManagedThreadId}");

        while (!this.cancelToken.IsCancellationRequested)
        {
            // The wait returns false on timeout, so the loop checks the token again without
            // dequeuing anything.
            if (itemsQueuedForSendingEvent.WaitOne(PollingIntervalMs))
            {
                while (this.queuedSends.TryDequeue(out var buffer))
                {
                    try
                    {
                        // Sends run one at a time on this thread, so frames from queued messages
                        // never interleave on the socket.
                        this.websocket.SendAsync(buffer, WebSocketMessageType.Text, true, CancellationToken.None)
                            .Wait(cancelToken);
                    }
                    catch (AggregateException e)
                    {
                        Logger.Error($"WebSocket send failed: {e.InnerException?.Message}");
                    }
                }
            }
        }

        Logger.Debug(
            $"WebSocket Sender Exited {Thread.CurrentThread.ManagedThreadId} Cancellation: {cancelToken.IsCancellationRequested}");
    }
    
    private void ReceivedMessageDispatcher(SynchronizationContext syncContext)
    {
        Logger.Debug($"WebSocket EventDispatcher Started {Thread.CurrentThread.ManagedThreadId}");

        while (!this.cancelToken.IsCancellationRequested)
        {
            if (this.itemsQueuedForEventDispatchEvent.WaitOne(PollingIntervalMs))
            {
                while (this.queuedEvents.TryDequeue(out var message))
                {
                    // Each message is handed to ExecuteInContext separately. With a
                    // synchronization context the handlers are posted there; without one they go
                    // to the thread pool and may run concurrently.
                    this.ExecuteInContext(() => { this.MessageReceived?.Invoke(this, message); });
                }
            }
        }

        Logger.Debug(
            $"WebSocket EventDispatcher Exited {Thread.CurrentThread.ManagedThreadId} Cancellation: {cancelToken.IsCancellationRequested}");
    }

    private void Receiver(SynchronizationContext syncContext)
    {
        Logger.Debug($"WebSocket Receiver Started {Thread.CurrentThread.ManagedThreadId}");

        // A message larger than 2048 bytes comes in several receives. For example, a 5000-byte
        // message could arrive as 2048, 2048 and 904 bytes and be joined in sb.
        var buffer = new byte[2048];
        var sb = new StringBuilder(buffer.Length);
        // One decoder is kept across receives so a multi-byte UTF-8 character split between two
        // chunks is decoded correctly. Passing endOfMessage as the flush flag resets the decoder
        // at each message boundary.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var receiveBuffer = new ArraySegment<byte>(buffer, 0, buffer.Length);
        while (!this.cancelToken.IsCancellationRequested)
        {
            if (this.websocket.State != WebSocketState.Open)
            {
                Logger.Debug(
                    $"WebSocketImpl: Socket closed before ReceiveAsync - State: {this.websocket.State}");
                // Cancelling here makes the while condition false, so the continue ends the loop
                // after raising Closed once.
                this.tokenSource.Cancel();
                this.ExecuteInContext(() => this.Closed?.Invoke(this, EventArgs.Empty));
                continue;
            }

            var endOfMessage = false;
            sb.Clear();
            do
            {
                try
                {
                    var result = this.websocket.ReceiveAsync(receiveBuffer, this.cancelToken).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Debug(
                            $"WebSocketImpl: Socket closed during ReceiveAsync - State: {this.websocket.State}");
                        this.tokenSource.Cancel();
                        this.ExecuteInContext(() => this.Closed?.Invoke(this, EventArgs.Empty));
                        // Leaves endOfMessage false, so any partially received message is dropped
                        // instead of being queued.
                        break;
                    }

                    endOfMessage = result.EndOfMessage;
                    sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, endOfMessage));
                }
                catch (AggregateException e) when (e.InnerException is TaskCanceledException or WebSocketException)
                {
                    // Expected on closing application. The only way to end the task is to cancel the token so we catch the exception
                    break;
                }
            } while (!endOfMessage);

            if (endOfMessage)
            {
                // Only complete messages reach the dispatcher queue.
                this.queuedEvents.Enqueue(new IWebSocket.MessageReceivedEventArgs(sb.ToString()));
                this.itemsQueuedForEventDispatchEvent.Set();
            }
        }

        Logger.Debug(
            $"WebSocketImpl: Receiver Exit - Cancelled: {cancelToken.IsCancellationRequested} State: {this.websocket.State}");
    }

    private void ExecuteInContext(Action action)
    {
        // Posting to the context returns immediately, so these loops never block on the callers'
        // event handlers.
        if (this.syncContext != null)
        {
            this.syncContext.Post(_ => { action(); }, null);
        }
        else
        {
            ThreadPool.QueueUserWorkItem(_ => { action(); });
        }
    }

    #endregion
}
