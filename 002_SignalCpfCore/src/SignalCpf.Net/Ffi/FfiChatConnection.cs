/*
 * Wraps a native libsignal chat connection handle, in either authenticated or unauthenticated
 * mode, and issues HTTP-style requests over it. The static factories construct an instance and
 * then connect it, so the handle exists before any caller receives the object. Each send builds a
 * native request, adds headers, awaits a native promise and copies the response into managed
 * memory before freeing the native objects. Incoming envelopes come from a listener that is
 * attached once the connection is made. DisposeAsync runs only once: it disconnects, destroys the
 * handle and completes the listener's envelope channel.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Net.Ffi;

/// <summary>
/// 通过 libsignal chat-connection 维持已认证的 Signal WebSocket 连接。
/// </summary>
public sealed class FfiChatConnection : IAsyncDisposable
{
    private readonly SignalServerOptions _options;
    /// <summary>
    /// Fixed at construction, this flag chooses the native function in each pair: Send or
    /// UnauthSend, Disconnect or UnauthDisconnect, Destroy or UnauthDestroy.
    /// </summary>
    private readonly bool _authenticated;
    /// <summary>
    /// The handle is zero until ConnectAsync succeeds and is reset to default after it is
    /// destroyed; SendRawAsync and DisconnectAsync check for zero before using it.
    /// </summary>
    private SignalMutPointer _handle;
    private readonly FfiChatListener _listener = new();
    /// <summary>
    /// Declared as an int so that Interlocked.Exchange can guard DisposeAsync.
    /// </summary>
    private int _disposed;

    private FfiChatConnection(SignalServerOptions options, bool authenticated)
    {
        _options = options;
        _authenticated = authenticated;
    }

    public FfiChatListener Listener => _listener;
    public System.Threading.Channels.ChannelReader<FfiIncomingEnvelope> Envelopes => _listener.Envelopes;

    public static async Task<FfiChatConnection> ConnectAuthenticatedAsync(
        SignalServerOptions options,
        string aci,
        int deviceId,
        string password,
        CancellationToken ct = default)
    {
        var conn = new FfiChatConnection(options, authenticated: true);
        await conn.ConnectAsync(aci, deviceId, password, ct).ConfigureAwait(false);
        return conn;
    }

    public static async Task<FfiChatConnection> ConnectUnauthenticatedAsync(
        SignalServerOptions options,
        CancellationToken ct = default)
    {
        var conn = new FfiChatConnection(options, authenticated: false);
        await conn.ConnectAsync(null, 0, null, ct).ConfigureAwait(false);
        return conn;
    }

    public async Task<(int StatusCode, string Body)> SendAsync(
        string verb,
        string path,
        byte[]? body = null,
        CancellationToken ct = default,
        IReadOnlyList<string>? extraHeaders = null,
        string? contentType = null)
    {
        var response = await SendRawAsync(verb, path, body, ct, extraHeaders, contentType).ConfigureAwait(false);
        // When the body is empty, the response's status message is returned instead, so a reply
        // with no body still yields readable text.
        var text = response.Body.Length == 0 ? response.Message : Encoding.UTF8.GetString(response.Body);
        return (response.Status, text);
    }

    public async Task<ChatConnectionNative.ChatResponse> SendRawAsync(
        string verb,
        string path,
        byte[]? body,
        CancellationToken ct,
        IReadOnlyList<string>? extraHeaders = null,
        string? contentType = null)
    {
        if (!ChatConnectionNative.IsSupported)
            throw new InvalidOperationException("FFI 聊天连接需要 signal_ffi。");
        if (_handle.Raw == IntPtr.Zero)
            throw new InvalidOperationException("FFI 聊天连接未建立。");

        // NormalizePath turns "v1/x" into "/v1/x" and leaves "/v1/x" as it is.
        var request = ChatConnectionNative.NewHttpRequest(verb, NormalizePath(path), body);
        try
        {
            ChatConnectionNative.AddHeader(request, "accept", "application/json");
            ChatConnectionNative.AddHeader(request, "user-agent", _options.UserAgent);
            ChatConnectionNative.AddHeader(request, "x-signal-agent", _options.UserAgent);
            // A content-type header is added only for a non-empty body, and it falls back to
            // application/json when the caller passes none.
            if (body is { Length: > 0 })
                ChatConnectionNative.AddHeader(request, "content-type", contentType ?? "application/json");
            if (extraHeaders != null)
            {
                foreach (var header in extraHeaders)
                {
                    // Each extra header is split at its first colon: "X-A: b:c" gives the name
                    // "X-A" and the value "b:c". Entries with no colon, or with a colon at index
                    // 0, are silently skipped.
                    var colon = header.IndexOf(':');
                    if (colon > 0)
                        ChatConnectionNative.AddHeader(request, header[..colon].Trim(), header[(colon + 1)..].Trim());
                }
            }

            var runtime = ChatConnectionNative.Runtime;
            var handle = SignalConstPointer.From(_handle);
            var requestConst = SignalConstPointer.From(request);
            // The same timeout value, 60_000, is passed to the native call in both modes.
            var responsePtr = await PromiseInvoker.InvokeResponseAsync(
                promise => _authenticated
                    ? FfiChatConnectionNative.Send(promise, runtime, handle, requestConst, 60_000)
                    : FfiChatConnectionNative.UnauthSend(promise, runtime, handle, requestConst, 60_000),
                ct).ConfigureAwait(false);

            // The response is copied into a managed result before the native response is freed, so
            // the returned value does not depend on native memory.
            var result = ChatConnectionNative.ReadResponse(ref responsePtr);
            ChatConnectionNative.FreeResponse(ref responsePtr);
            return result;
        }
        finally
        {
            // The native request is destroyed whether the send succeeds, throws or is cancelled.
            ChatConnectionNative.DestroyHttpRequest(request);
        }
    }

    /// <summary>
    /// The handle stays set after a disconnect; only DisposeAsync destroys it and clears it.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        if (_handle.Raw == IntPtr.Zero)
            return;

        var runtime = ChatConnectionNative.Runtime;
        var handle = SignalConstPointer.From(_handle);
        await PromiseInvoker.InvokeBoolAsync(
            promise => _authenticated
                ? FfiChatConnectionNative.Disconnect(promise, runtime, handle)
                : FfiChatConnectionNative.UnauthDisconnect(promise, runtime, handle),
            ct).ConfigureAwait(false);
    }

    private async Task ConnectAsync(string? aci, int deviceId, string? password, CancellationToken ct)
    {
        if (!ChatConnectionNative.IsSupported)
            throw new InvalidOperationException("FFI 聊天连接需要 signal_ffi（native/signal_ffi.dll）。");

        var manager = ChatConnectionNative.EnsureConnectionManager(_options);
        var runtime = ChatConnectionNative.Runtime;

        // The languages argument is passed as an empty default array in both connect paths.
        var languages = default(SignalBorrowedBytestringArray);
        IntPtr handle;
        if (_authenticated)
        {
            // The username is the normalized ACI, a dot and the device ID; for device 2 it ends in
            // ".2".
            var username = $"{Http.SignalAuth.NormalizeAci(aci!)}.{deviceId}";
            handle = await ChatConnectionNative.WithUtf8(username, password!,
                (usernamePtr, passwordPtr) => PromiseInvoker.InvokePtrAsync(
                    promise => FfiChatConnectionNative.Connect(promise, runtime, manager, usernamePtr, passwordPtr, false, languages),
                    ct)).ConfigureAwait(false);
        }
        else
        {
            handle = await PromiseInvoker.InvokePtrAsync(
                promise => FfiChatConnectionNative.UnauthConnect(promise, runtime, manager, languages),
                ct).ConfigureAwait(false);
        }

        // A zero handle from the promise counts as a failed connect, and _handle stays unset.
        if (handle == IntPtr.Zero)
            throw new LibSignalException("libsignal 未返回聊天连接句柄。", 0, null, null, null);

        _handle = SignalMutPointer.From(handle);
        // The listener is attached only after _handle is stored, using a const view of the same
        // handle.
        _listener.AttachTo(SignalConstPointer.From(_handle), _authenticated);
    }

    private static string NormalizePath(string path) =>
        path.StartsWith('/') ? path : "/" + path;

    public async ValueTask DisposeAsync()
    {
        // The exchange makes only the first call do the teardown, even when several calls run at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Disconnect failures are swallowed so that the destroy and Complete calls below still
        // run.
        try { await DisconnectAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
        if (_handle.Raw != IntPtr.Zero)
        {
            try
            {
                if (_authenticated)
                    FfiChatConnectionNative.Destroy(_handle);
                else
                    FfiChatConnectionNative.UnauthDestroy(_handle);
            }
            catch { }
            // Resetting the handle makes any later SendRawAsync throw its "not established" error
            // rather than use a destroyed handle.
            _handle = default;
        }

        // Completing the listener ends the Envelopes channel, so readers waiting on it finish.
        _listener.Complete();
    }
}
