using System.Runtime.InteropServices;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Net.Ffi;

/// <summary>
/// Wraps SignalFfiProvisioningListener and raises
/// <see cref="Address"/> and <see cref="Envelope"/> events for the
/// provisioning address and the provisioning envelope.
/// </summary>
/// <remarks>
/// GCHandle on the listener keeps the C# object alive for as long as libsignal-client
/// could call back into it. The Destroy callback frees the handle.
/// </remarks>
public sealed class FfiProvisioningListener
{
    private bool _attached;

    public event Action<string>? Address;
    public event Action<byte[]>? Envelope;
    public event Action<Exception?>? Interrupted;

    /// <summary>
    /// Allocates the SignalFfiProvisioningListenerStruct and registers it
    /// with init_listener. Frees the staging copy regardless.
    /// </summary>
    public void AttachTo(SignalConstPointer chat)
    {
        // Checked before allocating the handle, so a repeat call throws without leaking it.
        if (_attached) throw new InvalidOperationException("Listener already attached");

        // Released by DestroyFn after a successful init, or below if init fails.
        var handle = GCHandle.Alloc(this);
        var sz = Marshal.SizeOf<SignalFfiProvisioningListenerStruct>();
        var ptr = Marshal.AllocHGlobal(sz);
        try
        {
            var s = new SignalFfiProvisioningListenerStruct
            {
                Ctx = GCHandle.ToIntPtr(handle),
                ReceivedAddress = Marshal.GetFunctionPointerForDelegate(AddressFn),
                ReceivedEnvelope = Marshal.GetFunctionPointerForDelegate(EnvelopeFn),
                ConnectionInterrupted = Marshal.GetFunctionPointerForDelegate(InterruptedFn),
                Destroy = Marshal.GetFunctionPointerForDelegate(DestroyFn),
            };
            // The memory is freshly allocated, so there is no old struct to delete.
            Marshal.StructureToPtr(s, ptr, false);

            var err = FfiProvisioningConnectionNative.InitListener(
                chat, SignalConstPointer.From(ptr));

            if (err != IntPtr.Zero)
            {
                // Must be freed before Check throws, or the handle is never released.
                handle.Free();
                LibSignalInterop.Check(err);
            }

            // Set only on success, so a failed attach can be retried.
            _attached = true;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static FfiProvisioningListener? From(IntPtr ctx)
    {
        // A zero context or a freed handle makes every callback a no-op.
        if (ctx == IntPtr.Zero) return null;
        var handle = GCHandle.FromIntPtr(ctx);
        if (!handle.IsAllocated) return null;
        return handle.Target as FfiProvisioningListener;
    }

    // ---- delegates we hand to libsignal-client as function pointers -------

    private static readonly FfiProvisioningConnectionNative.AddressFn AddressFn =
        (ctx, addressUtf8, ack) =>
        {
            try
            {
                // A null pointer maps to null. Null and empty addresses are both ignored.
                var address = addressUtf8 != IntPtr.Zero
                    ? Marshal.PtrToStringUTF8(addressUtf8) : null;
                if (!string.IsNullOrEmpty(address))
                    From(ctx)?.Address?.Invoke(address);
            }
            catch (Exception)
            {
                // Exceptions must not unwind into native frames.
            }
            finally
            {
                // Sent on every path, including an ignored address or a handler exception.
                ChatConnectionNative.SendAck(ack);
            }
            return LibSignalInterop.NoError;
        };

    private static readonly FfiProvisioningConnectionNative.EnvelopeFn EnvelopeFn =
        (ctx, envelope, ack) =>
        {
            try
            {
                var raw = LibSignalInterop.TakeBuffer(ref envelope);
                // Empty envelopes are not forwarded to handlers.
                if (raw.Length > 0)
                    From(ctx)?.Envelope?.Invoke(raw);
            }
            catch (Exception)
            {
                // Exceptions must not unwind into native frames.
            }
            finally
            {
                ChatConnectionNative.SendAck(ack);
            }
            return LibSignalInterop.NoError;
        };

    private static readonly FfiProvisioningConnectionNative.InterruptedFn InterruptedFn =
        (ctx, err) =>
        {
            Exception? ex = null;
            if (err != IntPtr.Zero)
                try { LibSignalInterop.Check(err); } catch (Exception e) { ex = e; }
            From(ctx)?.Interrupted?.Invoke(ex);
            return LibSignalInterop.NoError;
        };

    private static readonly FfiChatConnectionNative.ListenerDestroyFn DestroyFn =
        (ctx) =>
        {
            // Skips the free if the handle is no longer allocated.
            var handle = GCHandle.FromIntPtr(ctx);
            if (handle.IsAllocated) handle.Free();
        };
}
