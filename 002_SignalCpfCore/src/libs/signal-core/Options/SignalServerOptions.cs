namespace SignalCpf.Core.Options;

// Signal 服务器的连接设置；成员随 Signal 的议题加入
public sealed class SignalServerOptions
{
}
