using System.Runtime.InteropServices;
using System.Threading.Channels;
using Google.Protobuf;
using SignalCpf.LibSignal.Native;
using Belvevio;

namespace SignalCpf.Net.Ffi;

/// <summary>
/// One envelope received through the chat listener's incoming-message callback.
/// The Envelope property is the parsed proto view; Raw holds the original bytes.
/// </summary>
public sealed record FfiIncomingEnvelope(Envelope Envelope, ulong ServerTimestamp, byte[] Raw);

/// <summary>
/// Wraps SignalFfiChatListener. Implements the chat-listener vtable and bridges every callback to a
/// CLR event or a Channel. The listener holds a GCHandle on its C# wrapper so the pointer keeps the
/// managed object alive for as long as libsignal-client could call back.
/// </summary>
public sealed class FfiChatListener
{
    /// <summary>
    /// Unbounded, so TryWrite from the native callback never blocks or fails for lack of space. It
    /// returns false only after Complete, and the envelope is then dropped.
    /// </summary>
    private readonly Channel<FfiIncomingEnvelope> _envelopes =
        Channel.CreateUnbounded<FfiIncomingEnvelope>(new UnboundedChannelOptions { SingleReader = false, SingleWriter = false });

    public ChannelReader<FfiIncomingEnvelope> Envelopes => _envelopes.Reader;
    public event Action? QueueEmpty;
    public event Action<string[]>? Alerts;
    public event Action<ulong>? ServerTimestampSeen;
    public event Action<Exception?>? Interrupted;

    private bool _attached;

    /// <summary>
    /// Allocates an SignalFfiChatListenerStruct that inlines the function-pointer vtable in the right order:
    /// ReceivedIncomingMessage, ReceivedQueueEmpty, ReceivedAlerts, ReceivedServerTimestamp,
    /// ConnectionInterrupted, Destroy.
    /// </summary>
    public void AttachTo(SignalConstPointer chat, bool authenticated)
    {
        // Checked before the handle is allocated, so a second call throws without leaking a
        // GCHandle.
        if (_attached) throw new InvalidOperationException("Listener already attached");

        // A normal (not pinned) handle. It is freed here only on init failure; otherwise DestroyFn
        // frees it.
        var handle = GCHandle.Alloc(this);

        var sz = Marshal.SizeOf<SignalFfiChatListenerStruct>();
        var ptr = Marshal.AllocHGlobal(sz);
        try
        {
            // The delegates are static readonly fields, so they stay rooted and their function
            // pointers remain valid after this method returns.
            var s = new SignalFfiChatListenerStruct
            {
                Ctx = GCHandle.ToIntPtr(handle),
                ReceivedIncomingMessage = Marshal.GetFunctionPointerForDelegate(IncomingFn),
                ReceivedQueueEmpty      = Marshal.GetFunctionPointerForDelegate(QueueEmptyFn),
                ReceivedAlerts          = Marshal.GetFunctionPointerForDelegate(AlertsFn),
                ReceivedServerTimestamp = Marshal.GetFunctionPointerForDelegate(ServerTimestampFn),
                ConnectionInterrupted   = Marshal.GetFunctionPointerForDelegate(InterruptedFn),
                Destroy                 = Marshal.GetFunctionPointerForDelegate(DestroyFn),
            };
            // fDeleteOld is false because the block was just allocated and holds no prior struct
            // to release.
            Marshal.StructureToPtr(s, ptr, false);

            IntPtr err = authenticated
                ? FfiChatConnectionNative.InitListener(chat, SignalConstPointer.From(ptr))
                : FfiChatConnectionNative.UnauthInitListener(chat, SignalConstPointer.From(ptr));

            // On failure the listener is not taken over, so we must free our GCHandle.
            if (err != IntPtr.Zero)
            {
                // Freed before Check, because Check throws and the handle would otherwise never be
                // released.
                handle.Free();
                LibSignalInterop.Check(err);   // throws with the underlying SignalError
            }

            // Set only after a successful init, so a failed attach can be retried.
            _attached = true;
        }
        finally
        {
            // The staging copy of the struct is only needed during init.
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// TryComplete makes repeat calls harmless. A non-null error is surfaced to readers once the
    /// channel drains.
    /// </summary>
    public void Complete(Exception? error = null) => _envelopes.Writer.TryComplete(error);

    // ---- delegates we hand to libsignal-client as function pointers --------

    private static readonly FfiChatConnectionNative.IncomingMessageFn IncomingFn =
        (ctx, envelope, timestamp, ack) =>
        {
            // The finally sends the ack on every path: missing listener, empty buffer, or a parse
            // failure.
            try
            {
                var raw = LibSignalInterop.TakeBuffer(ref envelope);
                var listener = From(ctx);
                // An empty buffer or a freed or zero context drops the envelope without raising
                // anything.
                if (listener is not null && raw.Length > 0)
                {
                    try
                    {
                        var env = Envelope.Parser.ParseFrom(raw);
                        // Raw is kept beside the parsed view so consumers still have the exact
                        // bytes.
                        listener._envelopes.Writer.TryWrite(new FfiIncomingEnvelope(env, timestamp, raw));
                    }
                    catch { /* malformed envelope — never crash the native trampoline */ }
                }
            }
            finally { ChatConnectionNative.SendAck(ack); }
            return LibSignalInterop.NoError;
        };

    private static readonly FfiChatConnectionNative.QueueEmptyFn QueueEmptyFn =
        (ctx) => { From(ctx)?.QueueEmpty?.Invoke(); return LibSignalInterop.NoError; };

    private static readonly FfiChatConnectionNative.AlertsFn AlertsFn =
        (ctx, alerts) =>
        {
            // Taken before looking up the listener, so the alerts are consumed even when no
            // listener remains. An empty array raises no event.
            var arr = ChatConnectionNative.TakeAlerts(alerts);
            if (arr.Length > 0) From(ctx)?.Alerts?.Invoke(arr);
            return LibSignalInterop.NoError;
        };

    private static readonly FfiChatConnectionNative.ServerTimestampFn ServerTimestampFn =
        (ctx, ts) => { From(ctx)?.ServerTimestampSeen?.Invoke(ts); return LibSignalInterop.NoError; };

    private static readonly FfiChatConnectionNative.ConnectionInterruptedFn InterruptedFn =
        (ctx, err) =>
        {
            Exception? ex = null;
            if (err != IntPtr.Zero)
            {
                // Check is used only to turn the error pointer into an exception. A null exception
                // means the connection was interrupted without an error.
                try { LibSignalInterop.Check(err); } catch (Exception e) { ex = e; }
            }
            From(ctx)?.Interrupted?.Invoke(ex);
            return LibSignalInterop.NoError;
        };

    private static readonly FfiChatConnectionNative.ListenerDestroyFn DestroyFn =
        (ctx) =>
        {
            // Free our GCHandle so the managed wrapper can be GC'd.
            var handle = GCHandle.FromIntPtr(ctx);
            // Guarded so that a context whose handle is no longer allocated is not freed twice.
            if (handle.IsAllocated) handle.Free();
        };

    private static FfiChatListener? From(IntPtr ctx)
    {
        // A zero context or a freed handle yields null, so callbacks arriving after Destroy do
        // nothing.
        if (ctx == IntPtr.Zero) return null;
        var handle = GCHandle.FromIntPtr(ctx);
        if (!handle.IsAllocated) return null;
        // The cast gives null if the handle targets some other object.
        return handle.Target as FfiChatListener;
    }
}
