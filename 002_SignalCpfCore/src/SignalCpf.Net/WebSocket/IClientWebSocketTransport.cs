using System.Net.WebSockets;

namespace SignalCpf.Net.WebSocket
{
    /// <summary>
    /// Abstraction over a client WebSocket.
    /// </summary>
    public interface IClientWebSocketTransport : IAsyncDisposable
    {
        WebSocketState State { get; }

        /// <summary>
        /// Sets an HTTP header used during the WebSocket upgrade handshake.
        /// Headers must be set before <see cref="ConnectAsync"/>.
        /// </summary>
        void SetRequestHeader(string name, string value);

        Task ConnectAsync(Uri uri, CancellationToken ct);
        /// <summary>
        /// Passing endOfMessage as false sends a fragment; later calls continue that message until
        /// one passes true.
        /// </summary>
        Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken ct);
        /// <summary>
        /// One call may fill only part of the buffer or return one fragment; keep reading until
        /// EndOfMessage is set. A Close message type means the peer is closing.
        /// </summary>
        Task<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct);
        Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken ct);
    }

    /// <summary>
    /// Sends an HTTP request (verb/path/optional body) over an authenticated transport.
    /// </summary>
    public interface IAuthenticatedApiTransport
    {
        /// <summary>
        /// Sends a request and returns the HTTP status code and response body text.
        /// </summary>
        /// <param name="verb">HTTP method.</param>
        /// <param name="path">Request path.</param>
        /// <param name="body">Optional request body bytes.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="extraHeaders">Optional per-request headers.</param>
        Task<(int StatusCode, string Body)> SendAsync(string verb, string path, byte[]? body = null, CancellationToken ct = default, IReadOnlyList<string>? extraHeaders = null);
    }
}
