/*
 * Shared plumbing for signal_ffi calls. Failures come back as error pointers that Check turns into
 * a LibSignalException. Input bytes are lent to native code by pinning them for the length of a
 * callback. Output buffers owned by the library are copied into managed arrays and freed by
 * TakeBuffer. The public-key and signing helpers combine these steps.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>signal_ffi 调用的公共部分：错误检查、借出 / 取回缓冲区、公钥与签名。</summary>
public static class LibSignalInterop
{
    public const string LibraryName = "signal_ffi";

    /// <summary>回调返回给 signal_ffi 的“无错误”。</summary>
    public const int NoError = 0;

    [DllImport(LibraryName, EntryPoint = "signal_error_get_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ErrorGetMessage(nint error, out nint message);

    [DllImport(LibraryName, EntryPoint = "signal_error_get_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint ErrorGetType(nint error);

    [DllImport(LibraryName, EntryPoint = "signal_error_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ErrorFree(nint error);

    [DllImport(LibraryName, EntryPoint = "signal_publickey_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PublicKeyDeserialize(out SignalMutPointer key, SignalBorrowedBuffer data);

    [DllImport(LibraryName, EntryPoint = "signal_publickey_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PublicKeySerialize(out SignalOwnedBuffer data, SignalConstPointer key);

    [DllImport(LibraryName, EntryPoint = "signal_privatekey_sign", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PrivateKeySign(out SignalOwnedBuffer signature, SignalConstPointer key, SignalBorrowedBuffer message);

    /// <summary>error 非空时取出消息与类型、释放它并抛 <see cref="LibSignalException"/>；为空时返回 true。</summary>
    public static bool Check(nint error)
    {
        // A zero pointer means success. Otherwise the method never returns, so the bool is only
        // ever true.
        if (error == IntPtr.Zero)
        {
            return true;
        }

        string message = "signal_ffi error";
        uint type;
        try
        {
            // If the message cannot be read or is empty, the generic text above is kept. The
            // string is freed through LibSignalNative.FreeString once it has been copied.
            if (ErrorGetMessage(error, out var text) == IntPtr.Zero && text != IntPtr.Zero)
            {
                message = Marshal.PtrToStringUTF8(text) ?? message;
                LibSignalNative.FreeString(text);
            }

            type = ErrorGetType(error);
        }
        finally
        {
            // Freed in finally so the native error object is released even when reading its
            // message or type throws.
            ErrorFree(error);
        }

        throw new LibSignalException(message, type);
    }

    public static unsafe T WithBorrowedBuffer<T>(ReadOnlySpan<byte> data, Func<SignalBorrowedBuffer, T> body)
    {
        // The span is pinned only while body runs, so the buffer must not be kept after body
        // returns. An empty span pins to a zero base with length 0.
        fixed (byte* ptr = data)
        {
            return body(new SignalBorrowedBuffer { Base = (nint)ptr, Length = (nuint)data.Length });
        }
    }

    public static unsafe void WithBorrowedBuffer(ReadOnlySpan<byte> data, Action<SignalBorrowedBuffer> body)
    {
        fixed (byte* ptr = data)
        {
            body(new SignalBorrowedBuffer { Base = (nint)ptr, Length = (nuint)data.Length });
        }
    }

    /// <summary>复制 signal_ffi 交出的缓冲区并释放它；之后 buffer 为空。</summary>
    public static byte[] TakeBuffer(ref SignalOwnedBuffer buffer)
    {
        // A zero base returns an empty array and frees nothing.
        if (buffer.Base == IntPtr.Zero)
        {
            buffer = default;
            return [];
        }

        var result = new byte[(int)buffer.Length];
        Marshal.Copy(buffer.Base, result, 0, result.Length);
        LibSignalNative.FreeBuffer(buffer.Base, buffer.Length);
        // Resetting to default makes a second TakeBuffer on the same variable return an empty
        // array instead of freeing again.
        buffer = default;
        return result;
    }

    /// <summary>33 字节（0x05 前缀）公钥 → native 公钥句柄；用完由调用方 PublicKeyDestroy。</summary>
    public static SignalMutPointer DeserializePublicKey(byte[] key)
    {
        SignalMutPointer result = default;
        // The native call inside the lambda writes result; Check throws before returning if the
        // key bytes are rejected.
        WithBorrowedBuffer(key, buf => Check(PublicKeyDeserialize(out result, buf)));
        return result;
    }

    public static byte[] SerializePublicKey(SignalConstPointer key)
    {
        Check(PublicKeySerialize(out var buffer, key));
        return TakeBuffer(ref buffer);
    }

    public static byte[] Sign(SignalConstPointer privateKey, byte[] message)
    {
        SignalOwnedBuffer signature = default;
        // The lambda captures and fills signature; it is copied and freed only after the pin is
        // released.
        WithBorrowedBuffer(message, buf => Check(PrivateKeySign(out signature, privateKey, buf)));
        return TakeBuffer(ref signature);
    }
}
