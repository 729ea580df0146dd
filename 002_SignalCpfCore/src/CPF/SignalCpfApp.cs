using SignalCpf.Client;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Net.WebSocket;
using SignalCpf.Storage;

namespace SignalCpf;

public sealed class SignalCpfApp : IAsyncDisposable
{
    // 宿主程序（如 macOS 的 TransOSXApp）启动时换上自己的 WebSocket 和 HTTP 实现，Signal 客户端连接时用它们
    public static Func<IClientWebSocketTransport>? WebSocketFactory { get; private set; }
    public static Func<SignalServerOptions, HttpMessageHandler>? HttpHandlerFactory { get; private set; }

    public static void UseWebSocketFactory(Func<IClientWebSocketTransport> factory)
        => WebSocketFactory = factory ?? throw new ArgumentNullException(nameof(factory));

    public static void UseHttpHandlerFactory(Func<SignalServerOptions, HttpMessageHandler> factory)
        => HttpHandlerFactory = factory ?? throw new ArgumentNullException(nameof(factory));

    private const int MaxInstanceNameLength = 64;

    private readonly SqliteMessageStore _store;
    private readonly SignalRestClient _rest;
    private readonly MessageSocketHandler _socket;
    private readonly RingRtcCsharpEngine _calls = new();
    private int _disposed;

    // 一个账号一套：存储（signalcpf.db）、凭据（credentials.bin/.key）、REST 客户端、共享状态、预密钥、消息 socket 与 Client
    private SignalCpfApp(SignalServerOptions options)
    {
        Options = options;
        Directory.CreateDirectory(options.DataDirectory);
        _store = new SqliteMessageStore(options.DataDirectory);
        var credentials = new EncryptedCredentialStore(options.DataDirectory);
        var state = new ClientState();
        _rest = new SignalRestClient(options, () => state.Account);
        var preKeys = new PreKeyManager(_rest, _store, state);
        _socket = new MessageSocketHandler(options, _store, credentials, state, preKeys, _rest);
        var client = new SignalClient(options, _store, credentials, state, _rest, _socket);
        _socket.SendEncryptedContent = client.SendEncryptedContentAsync;
        // 通话：托管的 RingRTC 引擎，ICE 服务器取自服务器的 calling relays；信令经客户端的发送管线
        var calling = new CallingHandler(_store, state, _calls,
            fetchIce: async ct => CallingIceServers.Parse(await _rest.GetCallingRelaysJsonAsync(ct)));
        _socket.HandleCallMessage = calling.HandleInboundAsync;
        _socket.HandleGroupCallUpdate = calling.HandleGroupCallUpdateAsync;
        _socket.HandleSyncCallEvent = calling.HandleSyncCallEventAsync;
        _socket.HandleSyncCallLogEvent = calling.HandleSyncCallLogEventAsync;
        _socket.HandleSyncCallLinkUpdate = calling.HandleSyncCallLinkUpdateAsync;
        calling.SendCallContent = client.SendCallContentAsync;
        calling.SendCallEventSync = client.SendCallEventSyncAsync;
        client.Calling = calling;
        Client = client;
    }

    public SignalServerOptions Options { get; }

    public SignalClient Client { get; }

    /// <summary>账号数据直接放在 <paramref name="options"/> 的数据目录（旧的单账号布局）。</summary>
    public static SignalCpfApp Create(SignalServerOptions options)
        => new(options ?? throw new ArgumentNullException(nameof(options)));

    /// <summary>多账号：账号数据放在根数据目录下的 <c>instances/&lt;name&gt;</c>。</summary>
    public static SignalCpfApp CreateIsolated(string instanceName, SignalServerOptions? rootOptions)
    {
        var name = NormalizeInstanceName(instanceName);
        var root = rootOptions ?? new SignalServerOptions();
        return new SignalCpfApp(new SignalServerOptions
        {
            DataDirectory = Path.Combine(root.DataDirectory, "instances", name),
            Profile = root.Profile,
            ApiBaseUrl = root.ApiBaseUrl,
            StorageUrl = root.StorageUrl,
            Proxy = root.Proxy,
            UserAgent = root.UserAgent,
        });
    }

    /// <summary>实例名即文件夹名：去掉首尾空白后 1–64 个字母、数字、'-'、'_'、'.'，不以 '.' 开头。</summary>
    public static string NormalizeInstanceName(string? instanceName)
        => TryNormalizeInstanceName(instanceName, out var name)
            ? name
            : throw new ArgumentException($"无效的账号实例名：'{instanceName}'", nameof(instanceName));

    public static bool TryNormalizeInstanceName(string? instanceName, out string name)
    {
        name = (instanceName ?? "").Trim();
        var valid = name.Length is > 0 and <= MaxInstanceNameLength
                    && name[0] != '.'
                    && name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.');
        if (!valid)
            name = "";
        return valid;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await Client.DisposeAsync().ConfigureAwait(false);
        await _socket.DisposeAsync().ConfigureAwait(false);
        _calls.Dispose();
        _rest.Dispose();
        (_store as IDisposable)?.Dispose();
    }
}
