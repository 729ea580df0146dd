/*
 * Wraps libsignal-ffi entry points for chat connections around one process-wide async runtime and
 * one connection manager, both created lazily under a single lock. The manager is rebuilt when the
 * requested server environment changes. Every EnsureConnectionManager call reapplies the proxy
 * from the options: it clears the proxy when none is set and marks it invalid when the native side
 * rejects it. Smaller helpers build and destroy HTTP requests, marshal strings to NUL-terminated
 * UTF-8, copy chat responses and alert lists into managed values, free their native buffers, send
 * server acks and cancel pending operations. Cancel does nothing until the runtime exists.
 */
using System.Runtime.InteropServices;
using SignalCpf.Core.Options;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Chat-connection plumbing over libsignal-ffi. A single
/// <c>signal_connection_manager</c> and a single async runtime are shared
/// by every caller in the process.
/// </summary>
public static class ChatConnectionNative
{
    /// <summary>
    /// Serializes runtime creation and manager build or rebuild; C# lock is reentrant, so
    /// EnsureRuntime can take it again while EnsureConnectionManager already holds it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Zero until EnsureRuntime creates it; nothing in this class destroys it, so it lives for the
    /// process.
    /// </summary>
    private static SignalMutPointer _runtime;
    /// <summary>
    /// Zero until a manager is built; this class owns it and destroys it only when the environment
    /// changes.
    /// </summary>
    private static SignalConstPointer _connectionManager;
    /// <summary>
    /// -1 marks that no manager has been built yet; after a build it holds the environment byte
    /// that manager was created for.
    /// </summary>
    private static int _environment = -1;

    // --- libsignal-ffi bindings ---------------------------------------------------

    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_tokio_async_context_new(out SignalMutPointer outCtx);

    /// <summary>
    /// Uses the shared runtime and an id taken from a pending operation; only Cancel calls it.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_tokio_async_context_cancel(
        SignalConstPointer context,
        ulong cancellationId);

    /// <summary><c>signal_bridged_string_map_new(&amp;map, initial_capacity)</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_bridged_string_map_new(out SignalMutPointer outMap, uint initialCapacity);

    /// <summary>
    /// Called in a finally after manager creation, whether or not creation succeeded.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_bridged_string_map_destroy(SignalMutPointer p);

    /// <summary><c>signal_connection_manager_new(&amp;manager, environment, user_agent, remote_config, build_variant)</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_manager_new(
        out SignalMutPointer outManager,
        byte environment,
        IntPtr userAgentUtf8,
        SignalMutPointer remoteConfig,
        byte buildVariant);

    /// <summary>
    /// Called only when EnsureConnectionManager switches environments.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_manager_destroy(SignalMutPointer p);

    /// <summary>
    /// Takes a config built by signal_connection_proxy_config_new; ApplyProxy still destroys that
    /// config itself afterwards.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_manager_set_proxy(
        SignalConstPointer manager,
        SignalConstPointer proxy);

    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_manager_clear_proxy(SignalConstPointer manager);

    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_manager_set_invalid_proxy(SignalConstPointer manager);

    /// <summary><c>signal_connection_proxy_config_new(&amp;proxy, scheme, host, port, username, password)</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_proxy_config_new(
        out SignalMutPointer outProxy,
        IntPtr scheme,
        IntPtr host,
        int port,
        IntPtr username,
        IntPtr password);

    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_connection_proxy_config_destroy(SignalMutPointer p);

    /// <summary><c>signal_http_request_new_with_body(&amp;req, method, path, body)</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_http_request_new_with_body(
        out SignalMutPointer outRequest,
        IntPtr method,
        IntPtr path,
        SignalBorrowedBuffer body);

    /// <summary>
    /// Chosen by NewHttpRequest when the body is null or has zero length.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_http_request_new_without_body(
        out SignalMutPointer outRequest,
        IntPtr method,
        IntPtr path);

    /// <summary>
    /// Headers are added one at a time through AddHeader after the request exists.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_http_request_add_header(
        SignalConstPointer request,
        IntPtr name,
        IntPtr value);

    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_http_request_destroy(SignalMutPointer p);

    /// <summary>Frees a <c>SignalOwnedBuffer&lt;CStringPtr&gt;</c> of header strings.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern void signal_free_list_of_strings(SignalOwnedBufferOfCStringPtr buffer);

    /// <summary>Frees the two buffers of a returned <c>SignalBytestringArray</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern void signal_free_bytestring_array(SignalBytestringArray array);

    /// <summary><c>signal_server_message_ack_send(ack)</c>.</summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_server_message_ack_send(SignalConstPointer ack);

    /// <summary>
    /// SendAck calls this in a finally, so the ack is released even when sending throws.
    /// </summary>
    [DllImport("signal_ffi", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr signal_server_message_ack_destroy(SignalMutPointer p);

    // --- public helpers ----------------------------------------------------------

    public static bool IsSupported => LibSignalNative.IsAvailable;

    public static SignalConstPointer Runtime
    {
        // Reading this property may create the runtime on first access; later reads return a const
        // view of the same pointer.
        get
        {
            EnsureRuntime();
            return SignalConstPointer.From(_runtime);
        }
    }

    /// <summary>
    /// Lazily builds the shared connection manager and applies the configured
    /// system proxy (or clears it).
    /// </summary>
    public static SignalConstPointer EnsureConnectionManager(SignalServerOptions options)
    {
        // Any profile other than Staging, including unrecognized values, selects production.
        var env = options.Profile == SignalServerProfile.Staging ? CdsiNative.EnvironmentStaging : CdsiNative.EnvironmentProduction;

        lock (Gate)
        {
            // The runtime is created before the manager and inside the same lock.
            EnsureRuntime();
            // Fast path reuses the manager for the same environment, but the proxy is still
            // reapplied so proxy changes take effect without a rebuild.
            if (_connectionManager.Raw != IntPtr.Zero && _environment == env)
            {
                ApplyProxy(_connectionManager, options.Proxy);
                return _connectionManager;
            }

            // An environment switch invalidates the manager. Rebuild it.
            if (_connectionManager.Raw != IntPtr.Zero)
            {
                // Any pointer this method returned earlier for the old environment refers to a
                // destroyed manager after this call.
                LibSignalInterop.Check(signal_connection_manager_destroy(SignalMutPointer.FromConst(_connectionManager)));
                // Cleared at once so that, if the build below throws, the next call sees no
                // manager and rebuilds instead of reusing a destroyed one.
                _connectionManager = default;
            }

            // An empty remote-config map with zero initial capacity; the finally below destroys it
            // whether manager creation succeeds or throws.
            LibSignalInterop.Check(signal_bridged_string_map_new(out var remoteConfig, 0));
            try
            {
                // A null, empty or whitespace-only user agent is replaced by a fixed default;
                // Utf8Z appends the terminating zero byte.
                var ua = Utf8Z(string.IsNullOrWhiteSpace(options.UserAgent)
                    ? "Signal-Desktop/8.24.1"
                    : options.UserAgent!);
                SignalMutPointer manager = default;
                unsafe
                {
                    // Pinning keeps the user-agent bytes from moving during the native call; the
                    // pointer is valid only inside this block.
                    fixed (byte* uaPtr = ua)
                    {
                        // The build variant is always Production, even when the environment is
                        // staging.
                        LibSignalInterop.Check(signal_connection_manager_new(
                            out manager,
                            env,
                            (IntPtr)uaPtr,
                            remoteConfig,
                            (byte)SignalBuildVariant.Production));
                    }
                }

                // Stored only after Check returned, so a failed creation leaves the field zero.
                _connectionManager = SignalConstPointer.From(manager);
                _environment = env;
            }
            finally
            {
                _ = signal_bridged_string_map_destroy(remoteConfig);
            }

            // Runs after the remote-config map has been freed; a proxy failure cannot undo the
            // manager build.
            ApplyProxy(_connectionManager, options.Proxy);
            return _connectionManager;
        }
    }

    private static void EnsureRuntime()
    {
        lock (Gate)
        {
            // Creation happens at most once; later calls return here.
            if (_runtime.Raw != IntPtr.Zero)
            {
                return;
            }

            LibSignalInterop.Check(signal_tokio_async_context_new(out _runtime));
        }
    }

    /// <summary>
    /// Has three outcomes: a null proxy clears it, a valid one is set, and a LibSignalException
    /// marks the proxy invalid.
    /// </summary>
    private static void ApplyProxy(SignalConstPointer manager, SystemProxyConfig? proxy)
    {
        if (proxy is null)
        {
            // Failures while clearing are swallowed, so a null proxy never throws from here.
            try { LibSignalInterop.Check(signal_connection_manager_clear_proxy(manager)); }
            catch { /* best effort */ }
            return;
        }

        var scheme = Utf8Z(proxy.Scheme);
        var host = Utf8Z(proxy.Host);
        // A null username or password becomes an empty string, which encodes to a single zero
        // byte.
        var username = Utf8Z(proxy.Username ?? string.Empty);
        var password = Utf8Z(proxy.Password ?? string.Empty);
        SignalMutPointer proxyConfig = default;
        try
        {
            unsafe
            {
                // All four buffers stay pinned for the whole native call.
                fixed (byte* pScheme = scheme)
                fixed (byte* pHost = host)
                fixed (byte* pUser = username)
                fixed (byte* pPass = password)
                {
                    // The port is passed through unchanged; no range check is done here.
                    LibSignalInterop.Check(signal_connection_proxy_config_new(
                        out proxyConfig,
                        (IntPtr)pScheme,
                        (IntPtr)pHost,
                        proxy.Port,
                        (IntPtr)pUser,
                        (IntPtr)pPass));
                }
            }

            // The config is applied here and then destroyed in the finally below, after set_proxy
            // has returned.
            LibSignalInterop.Check(signal_connection_manager_set_proxy(manager, SignalConstPointer.From(proxyConfig)));
        }
        catch (LibSignalException)
        {
            // A malformed proxy marks the manager's proxy as invalid instead
            // of leaving it half-configured.
            try { LibSignalInterop.Check(signal_connection_manager_set_invalid_proxy(manager)); }
            catch { /* best effort */ }
        }
        finally
        {
            // Destroyed only if it was created; when creation threw, proxyConfig is still default
            // and has a zero Raw.
            if (proxyConfig.Raw != IntPtr.Zero)
            {
                _ = signal_connection_proxy_config_destroy(proxyConfig);
            }
        }
    }

    /// <summary>
    /// Creates a chat request. Empty / null bodies use the no-body constructor.
    /// </summary>
    public static SignalMutPointer NewHttpRequest(string method, string path, byte[]? body)
    {
        // Both strings are allocated around the native call and freed in reverse order once it
        // returns. The caller owns the returned request and releases it with DestroyHttpRequest.
        return WithUtf8(method, methodPtr => WithUtf8(path, pathPtr =>
        {
            SignalMutPointer request = default;
            // For example, a null body or new byte[0] takes the no-body constructor, while a
            // 3-byte body is lent as a borrowed buffer.
            if (body is { Length: > 0 })
            {
                // The lambda assigns the captured request variable, which is returned after the
                // buffer is released.
                LibSignalInterop.WithBorrowedBuffer(body, buf =>
                    LibSignalInterop.Check(signal_http_request_new_with_body(out request, methodPtr, pathPtr, buf)));
            }
            else
            {
                LibSignalInterop.Check(signal_http_request_new_without_body(out request, methodPtr, pathPtr));
            }
            return request;
        }));
    }

    /// <summary>
    /// The request must have been created by NewHttpRequest and not yet destroyed.
    /// </summary>
    public static void AddHeader(SignalMutPointer request, string name, string value)
    {
        WithUtf8(name, namePtr => WithUtf8(value, valuePtr =>
        {
            LibSignalInterop.Check(signal_http_request_add_header(
                SignalConstPointer.From(request),
                namePtr,
                valuePtr));
            // The value is unused; it only lets the lambda fit the Func-returning WithUtf8.
            return true;
        }));
    }

    public static void DestroyHttpRequest(SignalMutPointer request)
    {
        // A default request with a zero Raw is ignored.
        if (request.Raw != IntPtr.Zero)
        {
            LibSignalInterop.Check(signal_http_request_destroy(request));
        }
    }

    /// <summary>Converts a managed string to a freshly allocated UTF-8 NUL-terminated buffer.</summary>
    public static T WithUtf8<T>(string value, Func<IntPtr, T> body)
    {
        // The UTF-8 copy is NUL-terminated and freed as soon as body returns, so the callee must
        // not keep the pointer.
        var ptr = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return body(ptr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptr);
        }
    }

    public static T WithUtf8<T>(string first, string second, Func<IntPtr, IntPtr, T> body)
    {
        // The first string is allocated first and freed last.
        return WithUtf8(first, firstPtr => WithUtf8(second, secondPtr => body(firstPtr, secondPtr)));
    }

    /// <summary>Status, message and body copied out of a <c>SignalFfiChatResponse</c>.</summary>
    public readonly record struct ChatResponse(int Status, string Message, byte[] Body);

    /// <summary>
    /// The message is copied but not freed here, so callers still pair this with FreeResponse. The
    /// body goes by ref to TakeBuffer, which may update response.Body before FreeResponse checks
    /// it.
    /// </summary>
    public static ChatResponse ReadResponse(ref SignalFfiChatResponse response)
    {
        var status = response.Status;
        // A null message pointer becomes an empty string.
        var message = response.Message != IntPtr.Zero
            ? Marshal.PtrToStringUTF8(response.Message) ?? string.Empty
            : string.Empty;
        var body = LibSignalInterop.TakeBuffer(ref response.Body);
        return new ChatResponse(status, message, body);
    }

    /// <summary>
    /// Releases every owned buffer inside a <c>SignalFfiChatResponse</c> via the
    /// matching libsignal free functions.
    /// </summary>
    public static void FreeResponse(ref SignalFfiChatResponse response)
    {
        // Each pointer is zeroed after it is freed, so a second call frees nothing again.
        if (response.Message != IntPtr.Zero)
        {
            LibSignalNative.FreeString(response.Message);
            response.Message = IntPtr.Zero;
        }

        if (response.Headers.Base != IntPtr.Zero)
        {
            signal_free_list_of_strings(response.Headers);
            response.Headers = default;
        }

        if (response.Body.Base != IntPtr.Zero)
        {
            LibSignalNative.FreeBuffer(response.Body.Base, response.Body.Length);
            response.Body = default;
        }
    }

    /// <summary>
    /// Copies a <c>SignalBytestringArray</c> into managed UTF-8 strings and
    /// frees it with <c>signal_free_bytestring_array</c>.
    /// </summary>
    public static string[] TakeAlerts(SignalBytestringArray alerts)
    {
        // A missing or zero-length byte buffer returns an empty array without calling the native
        // free.
        if (alerts.Bytes.Base == IntPtr.Zero || (nint)alerts.Bytes.Length == 0)
        {
            return Array.Empty<string>();
        }

        // Each entry in Lengths is the byte length of one alert, read as a 64-bit value.
        var count = (int)alerts.Lengths.Length;
        var lengths = new long[count];
        if (alerts.Lengths.Base != IntPtr.Zero)
        {
            Marshal.Copy(alerts.Lengths.Base, lengths, 0, count);
        }

        var results = new string[count];
        var byteBase = alerts.Bytes.Base;
        // Alerts are packed back to back. For example, lengths [3, 0, 5] give bytes 0–2, then an
        // empty string, then bytes 3–7, and offset ends at 8.
        var offset = 0L;
        for (var i = 0; i < count; i++)
        {
            var length = lengths[i];
            var buffer = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(byteBase + (nint)offset, buffer, 0, buffer.Length);
            }

            offset += length;
            results[i] = System.Text.Encoding.UTF8.GetString(buffer);
        }

        // Freed only after every alert has been copied into managed memory.
        signal_free_bytestring_array(alerts);
        return results;
    }

    /// <summary>
    /// Sends and destroys a server-issued ack. Consumes a non-null input.
    /// </summary>
    public static void SendAck(SignalMutPointer ack)
    {
        // A null ack has nothing to send or destroy.
        if (ack.Raw == IntPtr.Zero)
        {
            return;
        }

        try
        {
            LibSignalInterop.Check(signal_server_message_ack_send(SignalConstPointer.From(ack)));
        }
        finally
        {
            _ = signal_server_message_ack_destroy(ack);
        }
    }

    internal static byte[] Utf8Z(string value)
    {
        // Appending "\0" before encoding makes the array end in a zero byte, as the fixed-pointer
        // native calls above need.
        return System.Text.Encoding.UTF8.GetBytes(value + "\0");
    }

    /// <summary>
    /// Cancels a pending operation on the shared async context by its
    /// cancellation id. A no-op if the id is zero or no async context has
    /// been created yet.
    /// </summary>
    public static void Cancel(ulong cancellationId)
    {
        // A zero id means no pending operation, and without a runtime nothing can be pending.
        if (cancellationId == 0 || _runtime.Raw == IntPtr.Zero)
        {
            return;
        }

        LibSignalInterop.Check(signal_tokio_async_context_cancel(
            SignalConstPointer.From(_runtime),
            cancellationId));
    }
}
