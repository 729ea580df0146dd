// 替身（stand-in）：Signal 聊天服务器的两种 websocket，帧是 WebSocketMessage（二进制 protobuf，Proto/WebSocketResources.proto）。
// 已认证的消息 socket  /v1/websocket/：认证 = Authorization: Basic（同 REST），或查询串 ?login={aci}.{设备号}&password=...
//   服务器推：PUT /api/v1/message（正文 = Envelope），队列清空后推一次 PUT /api/v1/queue/empty；
//   客户端回 2xx（同一个 id）即确认，那条消息从设备队列删除；没确认的下次连上再推。
//   客户端发来的请求：GET /v1/keepalive 直接回 200；其它按同样的认证转给本服务器的 HTTP 路由，回应带状态与正文。
// 关联设备 socket  /v1/websocket/provisioning/：不认证；连上后服务器推 PUT /v1/address（正文 = ProvisioningUuid），
//   主手机发来关联消息时推 PUT /v1/message（正文 = ProvisionEnvelope）。
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Google.Protobuf;
using SignalServer.Wire;

namespace SignalServer;

public sealed class ChatSockets
{
    private readonly SignalStore _store;
    private readonly HttpClient _loopback;
    private readonly ConcurrentDictionary<string, Connection> _devices = new();
    private readonly ConcurrentDictionary<string, Connection> _provisioning = new();

    public ChatSockets(SignalStore store, string baseUrl)
    {
        _store = store;
        _loopback = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri(baseUrl) };
        store.Queued += (aci, device) =>
        {
            if (_devices.TryGetValue(aci + "." + device, out var c)) c.Wake.Release();
        };
    }

    public bool IsConnected(string aci, int device) => _devices.ContainsKey(aci + "." + device);

    public void Map(WebApplication app)
    {
        app.Map("/v1/websocket/provisioning", ProvisioningAsync);
        app.Map("/v1/websocket", MessagesAsync);
    }

    /// <summary>把关联消息推给等在 <paramref name="address"/> 上的新设备；没有这个连接时返回 false。</summary>
    public async Task<bool> ProvisionAsync(string address, ProvisionEnvelope envelope)
    {
        if (!_provisioning.TryGetValue(address, out var c)) return false;
        await c.RequestAsync("PUT", "/v1/message", envelope.ToByteArray());
        return true;
    }

    private async Task MessagesAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var authorization = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(authorization) && ctx.Request.Query.ContainsKey("login"))
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ctx.Request.Query["login"] + ":" + ctx.Request.Query["password"]));
        string aci;
        int deviceId;
        lock (_store.Gate)
        {
            if (Auth.Device(_store, authorization) is not (var account, var device)) { ctx.Response.StatusCode = 401; return; }
            aci = account.Aci;
            deviceId = device.Id;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var c = new Connection(ws);
        var key = aci + "." + deviceId;
        if (_devices.TryGetValue(key, out var old)) old.Abort();
        _devices[key] = c;
        var inFlight = new ConcurrentDictionary<ulong, string>();
        var delivery = DeliverAsync(c, aci, deviceId, inFlight);
        try
        {
            await c.ReceiveAsync(
                request => AnswerAsync(c, request, authorization),
                response =>
                {
                    if (inFlight.TryRemove(response.Id, out var guid) && response.Status is >= 200 and < 300)
                        _store.Acknowledge(aci, deviceId, guid);
                });
        }
        finally
        {
            _devices.TryRemove(new KeyValuePair<string, Connection>(key, c));
            c.Abort();
            await delivery;
        }
    }

    private async Task DeliverAsync(Connection c, string aci, int device, ConcurrentDictionary<ulong, string> inFlight)
    {
        var emptySent = false;
        try
        {
            while (!c.Closed.IsCancellationRequested)
            {
                foreach (var m in _store.Pending(aci, device))
                {
                    if (inFlight.Values.Contains(m.Guid)) continue;
                    var id = c.NextId();
                    inFlight[id] = m.Guid;
                    await c.RequestAsync("PUT", "/api/v1/message", Convert.FromBase64String(m.Envelope), id,
                        "X-Signal-Key: false", "X-Signal-Timestamp: " + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }
                if (!emptySent)
                {
                    emptySent = true;
                    await c.RequestAsync("PUT", "/api/v1/queue/empty", null);
                }
                await c.Wake.WaitAsync(c.Closed.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>客户端经 socket 发来的请求：keepalive 直接回，其它转给本服务器的 HTTP 路由。</summary>
    private async Task AnswerAsync(Connection c, WebSocketRequestMessage request, string? authorization)
    {
        if (request.Verb == "GET" && request.Path.StartsWith("/v1/keepalive"))
        {
            await c.RespondAsync(request.Id, 200, "OK", null);
            return;
        }
        using var http = new HttpRequestMessage(new HttpMethod(request.Verb), request.Path);
        if (!request.Body.IsEmpty)
        {
            http.Content = new ByteArrayContent(request.Body.ToByteArray());
            http.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        if (!string.IsNullOrEmpty(authorization)) http.Headers.TryAddWithoutValidation("Authorization", authorization);
        foreach (var header in request.Headers)
        {
            var colon = header.IndexOf(':');
            if (colon <= 0) continue;
            var (name, value) = (header[..colon].Trim(), header[(colon + 1)..].Trim());
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                http.Content?.Headers.Remove("Content-Type");
                http.Content?.Headers.TryAddWithoutValidation(name, value);
            }
            else if (!http.Headers.TryAddWithoutValidation(name, value))
                http.Content?.Headers.TryAddWithoutValidation(name, value);
        }
        try
        {
            using var resp = await _loopback.SendAsync(http);
            var body = await resp.Content.ReadAsByteArrayAsync();
            await c.RespondAsync(request.Id, (int)resp.StatusCode, resp.ReasonPhrase ?? "", body,
                resp.Content.Headers.ContentType is { } type ? "Content-Type: " + type : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or WebSocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ProvisioningAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var c = new Connection(ws);
        var address = Guid.NewGuid().ToString();
        _provisioning[address] = c;
        try
        {
            await c.RequestAsync("PUT", "/v1/address", new ProvisioningUuid { Uuid = address }.ToByteArray());
            await c.ReceiveAsync(
                request => request.Verb == "GET" && request.Path.StartsWith("/v1/keepalive")
                    ? c.RespondAsync(request.Id, 200, "OK", null)
                    : c.RespondAsync(request.Id, 404, "Not Found", null),
                _ => { });
        }
        finally
        {
            _provisioning.TryRemove(address, out _);
            c.Abort();
        }
    }

    /// <summary>一条 websocket：发送串行，收到的请求与回应交给调用方。</summary>
    private sealed class Connection(WebSocket ws)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        private long _nextId = Random.Shared.NextInt64(1, long.MaxValue / 2);

        public SemaphoreSlim Wake { get; } = new(0);
        public CancellationTokenSource Closed { get; } = new();

        public ulong NextId() => (ulong)Interlocked.Increment(ref _nextId);

        public Task RequestAsync(string verb, string path, byte[]? body, ulong? id = null, params string[] headers)
        {
            var request = new WebSocketRequestMessage { Verb = verb, Path = path, Id = id ?? NextId() };
            if (body is not null) request.Body = ByteString.CopyFrom(body);
            request.Headers.AddRange(headers);
            return SendAsync(new WebSocketMessage { Type = WebSocketMessage.Types.Type.Request, Request = request });
        }

        public Task RespondAsync(ulong id, int status, string message, byte[]? body, string? header = null)
        {
            var response = new WebSocketResponseMessage { Id = id, Status = (uint)status, Message = message };
            if (body is { Length: > 0 }) response.Body = ByteString.CopyFrom(body);
            if (header is not null) response.Headers.Add(header);
            return SendAsync(new WebSocketMessage { Type = WebSocketMessage.Types.Type.Response, Response = response });
        }

        private async Task SendAsync(WebSocketMessage message)
        {
            await _send.WaitAsync();
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, Closed.Token);
            }
            finally
            {
                _send.Release();
            }
        }

        /// <summary>读到连接关闭为止；请求各自在后台回答（一个慢请求不挡住确认）。</summary>
        public async Task ReceiveAsync(Func<WebSocketRequestMessage, Task> onRequest, Action<WebSocketResponseMessage> onResponse)
        {
            var buffer = new byte[64 * 1024];
            using var frame = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, Closed.Token);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    frame.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    WebSocketMessage message;
                    try { message = WebSocketMessage.Parser.ParseFrom(frame.ToArray()); }
                    catch (InvalidProtocolBufferException) { frame.SetLength(0); continue; }
                    frame.SetLength(0);
                    if (message.Type == WebSocketMessage.Types.Type.Request && message.Request is { } request)
                        _ = Task.Run(() => onRequest(request));
                    else if (message.Type == WebSocketMessage.Types.Type.Response && message.Response is { } response)
                        onResponse(response);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
            {
            }
        }

        public void Abort()
        {
            if (Closed.IsCancellationRequested) return;
            Closed.Cancel();
            try { ws.Abort(); } catch (ObjectDisposedException) { }
        }
    }
}
