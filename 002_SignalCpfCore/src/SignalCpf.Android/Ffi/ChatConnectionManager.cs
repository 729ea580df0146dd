/*
 * Holds the server options and, each time Handle is read, gets the native connection manager for
 * them through ChatConnectionNative.EnsureConnectionManager.
 */
using SignalCpf.Core.Options;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Net.Ffi;

/// <summary>
/// 注册服务的连接桥所指的连接管理器：按服务器设置取得（共享的）signal_connection_manager。
/// </summary>
internal sealed class ChatConnectionManager
{
    public ChatConnectionManager(SignalServerOptions options)
    {
        Options = options;
    }

    public SignalServerOptions Options { get; }

    public SignalConstPointer Handle => ChatConnectionNative.EnsureConnectionManager(Options);
}
