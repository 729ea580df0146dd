using SignalCpf.Core.Options;
using SignalCpf.Net.WebSocket;

namespace SignalCpf;

public sealed class SignalCpfApp
{
    // 宿主程序（如 macOS 的 TransOSXApp）启动时换上自己的 WebSocket 和 HTTP 实现，Signal 客户端连接时用它们
    public static Func<IClientWebSocketTransport>? WebSocketFactory { get; private set; }
    public static Func<SignalServerOptions, HttpMessageHandler>? HttpHandlerFactory { get; private set; }

    public static void UseWebSocketFactory(Func<IClientWebSocketTransport> factory)
        => WebSocketFactory = factory ?? throw new ArgumentNullException(nameof(factory));

    public static void UseHttpHandlerFactory(Func<SignalServerOptions, HttpMessageHandler> factory)
        => HttpHandlerFactory = factory ?? throw new ArgumentNullException(nameof(factory));
}
