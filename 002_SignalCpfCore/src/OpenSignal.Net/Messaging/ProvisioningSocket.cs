/*
 * Runs the unauthenticated provisioning exchange on one WebSocket. ConnectAsync connects and waits
 * for the address PUT, returning the uuid. ReceiveEnvelopeAsync then waits for the message PUT
 * carrying the envelope. Both use ReceiveRequestAsync, which acknowledges every request frame and
 * skips those for other paths; the calls read the same socket in sequence.
 */
using System.Net.WebSockets;
using Google.Protobuf;
using SignalCpf.Core.Options;
using SignalCpf.Net.Provisioning;
using SignalCpf.Net.WebSocket;

namespace SignalCpf.Net.Messaging;

/// <summary>
/// 新设备关联时的 socket（{ApiBaseUrl}/v1/websocket/provisioning/，不认证）：
/// 服务器先推 PUT /v1/address（正文 ProvisioningUuid，放进 QR），主手机扫码后推 PUT /v1/message（正文 ProvisionEnvelope）。
/// 每个请求回 200。
/// </summary>
public sealed class ProvisioningSocket : IAsyncDisposable
{
    private readonly SignalServerOptions _options;
    private readonly IClientWebSocketTransport _socket;

    public ProvisioningSocket(SignalServerOptions options)
    {
        _options = options;
        // Transport choice matches the message socket: the registered factory if there is one,
        // otherwise the built-in ClientWebSocket wrapper.
        _socket = SignalCpfApp.WebSocketFactory?.Invoke() ?? new AuthenticatedMessageSocket.DotNetClientWebSocket();
    }

    public async Task<string> ConnectAsync(CancellationToken ct)
    {
        // Only a User-Agent is set; this endpoint is reached without credentials.
        _socket.SetRequestHeader("User-Agent", _options.UserAgent);
        await _socket.ConnectAsync(AuthenticatedMessageSocket.WebSocketUri(_options.ApiBaseUrl, "/v1/websocket/provisioning/"), ct);
        var body = await ReceiveRequestAsync("/v1/address", ct);
        return ProvisioningUuid.Parser.ParseFrom(body).Uuid;
    }

    public async Task<ProvisionEnvelope> ReceiveEnvelopeAsync(CancellationToken ct) =>
        ProvisionEnvelope.Parser.ParseFrom(await ReceiveRequestAsync("/v1/message", ct));

    private async Task<byte[]> ReceiveRequestAsync(string path, CancellationToken ct)
    {
        // Reads 16 KiB at a time; longer frames are assembled over several reads.
        var buffer = new byte[16 * 1024];
        while (true)
        {
            using var frame = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException("关联连接已被服务器关闭。");
                frame.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var message = WebSocketMessage.Parser.ParseFrom(frame.ToArray());
            if (message.Type != WebSocketMessage.Types.Type.Request || message.Request is not { } request)
                continue;
            var response = new WebSocketResponseMessage { Id = request.Id, Status = 200, Message = "OK" };
            // The acknowledgement is sent before the path check, so requests for other paths are
            // answered too and then skipped.
            await _socket.SendAsync(new WebSocketMessage { Type = WebSocketMessage.Types.Type.Response, Response = response }.ToByteArray(),
                WebSocketMessageType.Binary, true, ct);
            if (request.Verb == "PUT" && request.Path == path)
                return request.Body.ToByteArray();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
        await _socket.DisposeAsync();
    }
}
