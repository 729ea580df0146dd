/*
 * Defines sequential-layout structs that carry raw native addresses and byte spans across interop
 * calls into libsignal-client. The mutable and const pointer wrappers convert into each other by
 * copying the same address, and the borrowed buffer pairs a base address with a byte length.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// 与 libsignal-client 绑定层一致的可变/不可变指针包装（repr(transparent) over *mut）。
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SignalMutPointer
{
    public nint Raw;

    /// <summary>
    /// Only the address is copied; nothing here checks whether the target may be written.
    /// </summary>
    public static SignalMutPointer FromConst(SignalConstPointer c) => new() { Raw = c.Raw };

    public static SignalMutPointer From(nint p) => new() { Raw = p };
}

[StructLayout(LayoutKind.Sequential)]
public struct SignalConstPointer
{
    public nint Raw;

    public static SignalConstPointer From(SignalMutPointer m) => new() { Raw = m.Raw };

    public static SignalConstPointer From(nint p) => new() { Raw = p };
}

[StructLayout(LayoutKind.Sequential)]
public struct SignalBorrowedBuffer
{
    public nint Base;
    public nuint Length;

    /// <summary>ptr 须由调用方固定（fixed 或 GCHandle），直到原生代码用完这个缓冲。</summary>
    public static unsafe SignalBorrowedBuffer From(byte* ptr, int length)
    {
        // A zero length yields a null base and zero length whatever ptr holds, so an empty span
        // never exposes a pointer.
        if (length == 0)
        {
            return new SignalBorrowedBuffer { Base = IntPtr.Zero, Length = 0 };
        }

        return new SignalBorrowedBuffer
        {
            Base = (nint)ptr,
            Length = (nuint)length,
        };
    }
}
