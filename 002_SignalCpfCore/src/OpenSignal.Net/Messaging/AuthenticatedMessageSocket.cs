/*
 * Keeps one authenticated WebSocket and multiplexes it. StartAsync connects with Basic credentials
 * and launches a receive loop and a keep-alive loop on a shared cancellation source. The receive
 * loop reassembles frames, hands RESPONSE frames to the waiter registered under their id, queues
 * message envelopes into an unbounded channel and acknowledges server requests. SendAsync
 * registers a waiter, sends a REQUEST under a lock shared with those acknowledgements, and waits.
 * When the loop ends, waiters fail and the channel completes; DisposeAsync cancels both loops and
 * closes the socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Options;
using SignalCpf.Net.Ffi;
using SignalCpf.Net.Http;
using SignalCpf.Net.WebSocket;

namespace SignalCpf.Net.Messaging;

/// <summary>
/// 已认证的消息 WebSocket（{ApiBaseUrl}/v1/websocket/，Basic "{aci}.{deviceId}:{password}"）。
/// 帧是 WebSocketMessage：服务器推来的 PUT /api/v1/message（正文为 Envelope）写进 <see cref="Envelopes"/> 后回 200；
/// <see cref="SendAsync"/> 把账号认证的 REST 请求当 REQUEST 发出，等同 id 的 RESPONSE。
/// 连接断开时 <see cref="Envelopes"/> 结束，由拥有者重连。
/// 传输用 SignalCpfApp.UseWebSocketFactory 注册的实现，没有时用 .NET 的 ClientWebSocket。
/// </summary>
public sealed class AuthenticatedMessageSocket : IAuthenticatedApiTransport, IAsyncDisposable
{
    /// <summary>
    /// This timeout applies to each SendAsync call on top of the caller's token. A response
    /// arriving later is dropped, because its id has already left _pending.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This is the pause between keep-alive GETs. Each keep-alive goes through SendAsync, so it
    /// also waits for a reply.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);

    private readonly SignalServerOptions _options;
    private readonly string _aci;
    private readonly int _deviceId;
    private readonly string _password;
    /// <summary>
    /// Being unbounded, the channel never makes the receive loop wait on a slow reader. It is
    /// completed when the loop ends or on dispose.
    /// </summary>
    private readonly Channel<FfiIncomingEnvelope> _envelopes = Channel.CreateUnbounded<FfiIncomingEnvelope>();
    /// <summary>
    /// Holds waiters keyed by request id: SendAsync adds and removes them, and the receive loop
    /// completes them.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<WebSocketResponseMessage>> _pending = new();
    /// <summary>
    /// Serializes whole-frame sends, because callers, the keep-alive loop and request
    /// acknowledgements can all send at once and ClientWebSocket allows only one send in flight.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Shared by both background loops; it is cancelled and then disposed in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IClientWebSocketTransport? _socket;
    /// <summary>
    /// Incremented atomically, so the first id is 1 and ids do not repeat within one instance.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Holds 0 or 1; DisposeAsync swaps it to 1, so only the first dispose does any work.
    /// </summary>
    private int _disposed;

    public AuthenticatedMessageSocket(SignalServerOptions options, string aci, int deviceId, string password)
    {
        _options = options;
        _aci = aci;
        _deviceId = deviceId;
        _password = password;
    }

    public ChannelReader<FfiIncomingEnvelope> Envelopes => _envelopes.Reader;

    public async Task StartAsync(CancellationToken ct = default)
    {
        var socket = SignalCpfApp.WebSocketFactory?.Invoke() ?? new DotNetClientWebSocket();
        // The Basic user joins the normalized ACI and the device id with a dot (for example
        // aci.2), and the password follows the colon.
        var credentials = $"{SignalAuth.NormalizeAci(_aci)}.{_deviceId}:{_password}";
        socket.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        socket.SetRequestHeader("X-Signal-Agent", _options.UserAgent);
        socket.SetRequestHeader("User-Agent", _options.UserAgent);
        // The socket is stored before connecting, so DisposeAsync can reach it even if
        // ConnectAsync fails. SendAsync still refuses it until its state is Open.
        _socket = socket;
        await socket.ConnectAsync(WebSocketUri(_options.ApiBaseUrl, "/v1/websocket/"), ct).ConfigureAwait(false);
        // Both loops run unobserved. Their end shows only through the completed Envelopes channel
        // and the failed waiters.
        _ = ReceiveLoopAsync(socket, _cts.Token);
        _ = KeepAliveLoopAsync(_cts.Token);
    }

    /// <summary>REST 基址换成 ws/wss 再接上路径。</summary>
    internal static Uri WebSocketUri(string apiBaseUrl, string path)
    {
        // Trailing slashes on the base are trimmed, so joining it with the leading slash of path
        // gives a single slash.
        var builder = new UriBuilder(apiBaseUrl.TrimEnd('/') + path);
        // Only http and https are mapped, to ws and wss; any other scheme is kept. An https base
        // with path /api becomes wss with path /api/v1/websocket/.
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttp ? "ws" : builder.Scheme == Uri.UriSchemeHttps ? "wss" : builder.Scheme;
        return builder.Uri;
    }

    public async Task<(int StatusCode, string Body)> SendAsync(string verb, string path, byte[]? body = null,
        CancellationToken ct = default, IReadOnlyList<string>? extraHeaders = null)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException("消息连接未建立。");

        // Ids come from the shared counter, so concurrent callers never share a waiter.
        var id = (ulong)Interlocked.Increment(ref _nextId);
        var request = new WebSocketRequestMessage { Id = id, Verb = verb, Path = path };
        if (body is not null)
        {
            request.Body = ByteString.CopyFrom(body);
            // Any body gets a JSON content-type header, and extra headers are appended after it as
            // given.
            request.Headers.Add("content-type:application/json");
        }
        if (extraHeaders is not null)
            request.Headers.AddRange(extraHeaders);

        // Running continuations asynchronously keeps caller code from running inline inside
        // TrySetResult on the receive loop, which would stall frame reading.
        var waiter = new TaskCompletionSource<WebSocketResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the frame is sent, so a fast response cannot arrive with
        // nobody waiting for it.
        _pending[id] = waiter;
        try
        {
            await SendFrameAsync(socket, new WebSocketMessage { Type = WebSocketMessage.Types.Type.Request, Request = request }, ct)
                .ConfigureAwait(false);
            // This wait ends with a TimeoutException after 30 seconds, with cancellation, or with
            // the loop's error when the connection drops.
            var response = await waiter.Task.WaitAsync(RequestTimeout, ct).ConfigureAwait(false);
            // The body is decoded as UTF-8, so a response without a body yields an empty string.
            return ((int)response.Status, response.Body.ToStringUtf8());
        }
        finally
        {
            // Removing the id in finally keeps _pending from growing after timeouts, cancellations
            // and failures.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendFrameAsync(IClientWebSocketTransport socket, WebSocketMessage message, CancellationToken ct)
    {
        // Serializing before taking the lock means the lock covers only the socket write.
        var bytes = message.ToByteArray();
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(IClientWebSocketTransport socket, CancellationToken ct)
    {
        Exception? failure = null;
        // The buffer is reused for every read. Frames over 64 KiB arrive in several reads and are
        // stitched together in a MemoryStream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var message = WebSocketMessage.Parser.ParseFrom(frame.ToArray());
                if (message.Type == WebSocketMessage.Types.Type.Response && message.Response is { } response)
                {
                    // A response whose id is no longer pending, for example because its caller
                    // timed out, is ignored.
                    if (_pending.TryGetValue(response.Id, out var waiter))
                        waiter.TrySetResult(response);
                }
                else if (message.Type == WebSocketMessage.Types.Type.Request && message.Request is { } request)
                {
                    // Requests are handled inline, so nothing more is read until the
                    // acknowledgement has been sent.
                    await HandleRequestAsync(socket, request, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Any error ends the loop, including cancellation from DisposeAsync or a frame that
            // fails to parse. That error is then passed to every waiter.
            failure = ex;
        }
        finally
        {
            foreach (var waiter in _pending.Values)
                waiter.TrySetException(failure ?? new WebSocketException("消息连接已关闭。"));
            // TryComplete copes with DisposeAsync having completed the writer first.
            _envelopes.Writer.TryComplete();
        }
    }

    private async Task HandleRequestAsync(IClientWebSocketTransport socket, WebSocketRequestMessage request, CancellationToken ct)
    {
        // Every server request is answered. Only message PUTs are parsed; other verbs and paths
        // are acknowledged with 200 and otherwise ignored.
        uint status = 200;
        if (request.Verb == "PUT" && request.Path == "/api/v1/message")
        {
            try
            {
                var raw = request.Body.ToByteArray();
                // The raw bytes travel with the parsed envelope, so later stages get exactly what
                // the server sent.
                var envelope = Envelope.Parser.ParseFrom(raw);
                await _envelopes.Writer.WriteAsync(new FfiIncomingEnvelope(envelope, envelope.ServerTimestamp, raw), ct)
                    .ConfigureAwait(false);
            }
            catch (InvalidProtocolBufferException)
            {
                // An unparsable envelope is answered with 400 and not queued, and the receive loop
                // carries on.
                status = 400;
            }
        }

        var response = new WebSocketResponseMessage { Id = request.Id, Status = status, Message = status == 200 ? "OK" : "Bad Request" };
        await SendFrameAsync(socket, new WebSocketMessage { Type = WebSocketMessage.Types.Type.Response, Response = response }, ct)
            .ConfigureAwait(false);
    }

    private async Task KeepAliveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(KeepAliveInterval, ct).ConfigureAwait(false);
                // The first failed or timed-out keep-alive ends this loop, and it does not
                // restart.
                await SendAsync("GET", "/v1/keepalive", null, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // 连接断了由接收循环结束 Envelopes，这里不另报。
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so a second call sees 1 and returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first stops both loops, and the receive loop then fails waiters and completes
        // Envelopes.
        _cts.Cancel();
        var socket = _socket;
        // Clearing the field makes any later SendAsync fail fast with the not-connected error.
        _socket = null;
        if (socket is not null)
        {
            try
            {
                // Close errors are swallowed, so the socket is still disposed afterwards.
                if (socket.State == WebSocketState.Open)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            await socket.DisposeAsync().ConfigureAwait(false);
        }
        // Completes Envelopes even when the receive loop never started, as when StartAsync was not
        // called or failed to connect.
        _envelopes.Writer.TryComplete();
        _cts.Dispose();
    }

    /// <summary>没有注册 WebSocket 工厂时用的 .NET ClientWebSocket。</summary>
    internal sealed class DotNetClientWebSocket : IClientWebSocketTransport
    {
        /// <summary>
        /// Headers must be set before ConnectAsync, because ClientWebSocket options cannot change
        /// once connecting starts.
        /// </summary>
        private readonly ClientWebSocket _socket = new();

        public WebSocketState State => _socket.State;

        public void SetRequestHeader(string name, string value) => _socket.Options.SetRequestHeader(name, value);

        public Task ConnectAsync(Uri uri, CancellationToken ct) => _socket.ConnectAsync(uri, ct);

        public Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken ct) =>
            _socket.SendAsync(data, type, endOfMessage, ct).AsTask();

        public Task<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct) =>
            _socket.ReceiveAsync(buffer, ct).AsTask();

        public Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken ct) =>
            _socket.CloseAsync(status, description, ct);

        public ValueTask DisposeAsync()
        {
            // ClientWebSocket disposes synchronously, so an already completed ValueTask is
            // returned.
            _socket.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
