/*
 * Declares libsignal FFI entry points and callback delegates for a provisioning chat connection
 * and for authenticated and unauthenticated chat connections. Each connection type has connect,
 * init-listener, disconnect and destroy entry points, and the two chat connections can also send.
 * Connect, Send and Disconnect take a promise pointer and the async runtime, so their outcome
 * arrives later through that promise; the nint result follows the libsignal FFI convention of an
 * error pointer, zero on success.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

public static class FfiProvisioningConnectionNative
{
    /// <summary>
    /// Callbacks are Cdecl delegates; any instance handed to native code must stay referenced for
    /// as long as native code may call it, or the garbage collector can reclaim it and the call
    /// crashes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int AddressFn(nint ctx, nint addressUtf8, SignalMutPointer ack);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int EnvelopeFn(nint ctx, SignalOwnedBuffer envelope, SignalMutPointer ack);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int InterruptedFn(nint ctx, nint error);

    /// <summary>
    /// The promise pointer must stay valid until native code completes it, because the call returns
    /// before the connection exists.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_provisioning_chat_connection_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Connect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer connectionManager);

    [DllImport("signal_ffi", EntryPoint = "signal_provisioning_chat_connection_init_listener", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint InitListener(SignalConstPointer chat, SignalConstPointer listener);

    [DllImport("signal_ffi", EntryPoint = "signal_provisioning_chat_connection_disconnect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Disconnect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer chat);

    [DllImport("signal_ffi", EntryPoint = "signal_provisioning_chat_connection_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Destroy(SignalMutPointer chat);
}

public static class FfiChatConnectionNative
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int AlertsFn(nint ctx, SignalBytestringArray alerts);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ConnectionInterruptedFn(nint ctx, nint error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int IncomingMessageFn(
        nint ctx,
        SignalOwnedBuffer envelope,
        ulong timestamp,
        SignalMutPointer ack);

    /// <summary>
    /// ListenerDestroyFn returns void, unlike the other callbacks, which return an int status to
    /// native code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ListenerDestroyFn(nint ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int QueueEmptyFn(nint ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ServerTimestampFn(nint ctx, ulong timestamp);

    /// <summary>
    /// usernameUtf8 and passwordUtf8 are raw pointers, so the caller marshals null-terminated UTF-8
    /// strings; receiveStories marshals as one byte through I1, not the four-byte default bool.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_authenticated_chat_connection_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Connect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer connectionManager,
        nint usernameUtf8,
        nint passwordUtf8,
        [MarshalAs(UnmanagedType.I1)] bool receiveStories,
        SignalBorrowedBytestringArray languages);

    /// <summary>
    /// Attaches a listener of callbacks to a chat handle obtained from Connect.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_authenticated_chat_connection_init_listener", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint InitListener(SignalConstPointer chat, SignalConstPointer listener);

    /// <summary>
    /// timeoutMillis bounds the request in milliseconds, and the response completes through the
    /// promise.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_authenticated_chat_connection_send", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Send(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer chat,
        SignalConstPointer httpRequest,
        uint timeoutMillis);

    [DllImport("signal_ffi", EntryPoint = "signal_authenticated_chat_connection_disconnect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Disconnect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer chat);

    /// <summary>
    /// Destroy takes a mutable pointer to release the native connection; the handle must not be
    /// used after it.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_authenticated_chat_connection_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Destroy(SignalMutPointer chat);

    /// <summary>
    /// The unauthenticated variants mirror the authenticated ones but connect without credentials
    /// or the receiveStories flag.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_unauthenticated_chat_connection_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint UnauthConnect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer connectionManager,
        SignalBorrowedBytestringArray languages);

    [DllImport("signal_ffi", EntryPoint = "signal_unauthenticated_chat_connection_init_listener", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint UnauthInitListener(
        SignalConstPointer chat,
        SignalConstPointer listener);

    [DllImport("signal_ffi", EntryPoint = "signal_unauthenticated_chat_connection_send", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint UnauthSend(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer chat,
        SignalConstPointer httpRequest,
        uint timeoutMillis);

    [DllImport("signal_ffi", EntryPoint = "signal_unauthenticated_chat_connection_disconnect", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint UnauthDisconnect(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer chat);

    [DllImport("signal_ffi", EntryPoint = "signal_unauthenticated_chat_connection_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint UnauthDestroy(SignalMutPointer chat);
}
