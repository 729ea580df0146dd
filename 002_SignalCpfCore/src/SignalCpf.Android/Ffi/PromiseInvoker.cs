/*
 * Turns a native libsignal promise-style call into a Task. Invoke roots a typed result box with a
 * GCHandle, passes a stack Promise holding the completion callback and that handle to the caller's
 * start delegate, and returns the box's task; OnComplete later resolves the box and frees the
 * handle. A start error frees the handle at once and is thrown, and a cancellation id filled in by
 * native code is wired to ChatConnectionNative.Cancel.
 */
using System.Runtime.InteropServices;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Net.Ffi;

internal static class PromiseInvoker
{
    /// <summary>
    /// Static so the delegate behind the native completion pointer stays alive.
    /// </summary>
    private static readonly CompleteFn Callback = OnComplete;

    public static Task<nint> InvokePtrAsync(Func<nint, nint> start, CancellationToken ct) => Invoke(new PtrBox(), start, ct);

    public static Task<SignalFfiChatResponse> InvokeResponseAsync(Func<nint, nint> start, CancellationToken ct) => Invoke(new ResponseBox(), start, ct);

    public static Task<bool> InvokeBoolAsync(Func<nint, nint> start, CancellationToken ct) => Invoke(new BoolBox(), start, ct);

    private static unsafe Task<T> Invoke<T>(Box<T> box, Func<nint, nint> start, CancellationToken ct)
    {
        GCHandle handle = GCHandle.Alloc(box);
        Promise promise = new()
        {
            Complete = Marshal.GetFunctionPointerForDelegate(Callback),
            Context = GCHandle.ToIntPtr(handle),
            CancellationId = 0,
        };
        // The Promise lives on this stack frame, so its address is valid only while start runs;
        // any CancellationId native code sets is read right after.
        nint error = start((nint)(&promise));
        if (error != IntPtr.Zero)
        {
            handle.Free();
            LibSignalInterop.Check(error);
        }
        // Cancellation asks native code to cancel and swallows any error from that; WaitAsync
        // separately ends the caller's wait.
        if (ct.CanBeCanceled && promise.CancellationId != 0)
        {
            ulong id = promise.CancellationId;
            ct.Register(() =>
            {
                try { ChatConnectionNative.Cancel(id); } catch { }
            });
        }
        return box.Tcs.Task.WaitAsync(ct);
    }

    private static void OnComplete(nint error, nint result, nint context)
    {
        // Resolves the box and then frees its handle in finally, releasing the box even if
        // completing it throws.
        GCHandle handle = GCHandle.FromIntPtr(context);
        try
        {
            if (handle.Target is Box box)
            {
                box.Complete(error, result);
            }
        }
        finally
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    private abstract class Box
    {
        public abstract void Complete(nint error, nint result);
    }

    private abstract class Box<T> : Box
    {
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline inside the native
        /// completion callback.
        /// </summary>
        public readonly TaskCompletionSource<T> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected bool FailIfError(nint error)
        {
            if (error == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                // Check is relied on to throw for a non-zero error; the generic exception covers
                // the case where it returns normally.
                LibSignalInterop.Check(error);
                Tcs.TrySetException(new LibSignalException("libsignal promise failed"));
            }
            catch (Exception ex)
            {
                Tcs.TrySetException(ex);
            }
            return true;
        }
    }

    private sealed class PtrBox : Box<nint>
    {
        public override void Complete(nint error, nint result)
        {
            if (FailIfError(error))
            {
                return;
            }
            // result points to a pointer-sized slot holding the native object; a null result
            // yields zero.
            Tcs.TrySetResult(result == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(result));
        }
    }

    private sealed class ResponseBox : Box<SignalFfiChatResponse>
    {
        public override void Complete(nint error, nint result)
        {
            if (FailIfError(error))
            {
                return;
            }
            Tcs.TrySetResult(result == IntPtr.Zero ? new SignalFfiChatResponse() : Marshal.PtrToStructure<SignalFfiChatResponse>(result));
        }
    }

    private sealed class BoolBox : Box<bool>
    {
        public override void Complete(nint error, nint result)
        {
            if (FailIfError(error))
            {
                return;
            }
            // result points to one byte; non-zero is true, and a null result is false.
            Tcs.TrySetResult(result != IntPtr.Zero && Marshal.ReadByte(result) != 0);
        }
    }

    /// <summary>
    /// Passed to native code by address, so its field order defines the layout native code sees.
    /// </summary>
    private struct Promise
    {
        public nint Complete;
        public nint Context;
        public ulong CancellationId;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CompleteFn(nint error, nint result, nint context);
}
