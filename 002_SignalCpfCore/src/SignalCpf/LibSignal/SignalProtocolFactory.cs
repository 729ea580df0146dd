/*
 * Picks the protocol service when it is created: the FFI-backed service if the native library
 * reports itself available, otherwise the managed implementation, both given the same store and
 * credentials.
 */
using SignalCpf.LibSignal.Native;
using SignalCpf.Storage;

namespace SignalCpf.LibSignal;

/// <summary>
/// 选择协议服务实现：库可用时用 FfiSignalProtocolService，否则用 ManagedSignalProtocol。
/// </summary>
public static class SignalProtocolFactory
{
    public static ISignalProtocolService Create(IMessageStore store, AccountCredentials credentials)
    {
        if (LibSignalNative.IsAvailable)
            return new FfiSignalProtocolService(store, credentials);
        return new ManagedSignalProtocol(store, credentials);
    }
}
