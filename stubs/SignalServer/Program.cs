// 替身（stand-in）：Signal 的聊天服务器（chat.signal.org）的本机替身，只有 SignalRestClient、已认证的消息 socket
// 与关联设备的 socket 调用的路由，数据是 SIGNAL_SERVER_STORE_DIR 下的 JSON 文件（见 SignalStore）。
// 用法：dotnet run --project stubs/SignalServer -- 8080   （只监听 127.0.0.1）；测试在进程内调 Program.Main(new[] { 端口 })。
// 人机验证：SIGNAL_SERVER_CAPTCHA = "*" 或逗号分隔的号码，这些号码的验证会话先要 captcha（答案在 captchas/<号码>.txt）。
using System.Text.Json.Serialization;

namespace SignalServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        var dir = Environment.GetEnvironmentVariable("SIGNAL_SERVER_STORE_DIR");
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignalServer");
        var store = new SignalStore(dir);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Plain HTTP without TLS, unlike chat.signal.org, which serves only HTTPS.
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var app = builder.Build();
        app.UseWebSockets();

        var sockets = new ChatSockets(store, $"http://127.0.0.1:{port}");
        app.MapGet("/", () => "Signal server stand-in");
        AccountRoutes.Map(app, store);
        KeyRoutes.Map(app, store);
        MessageRoutes.Map(app, store, sockets);
        ProfileRoutes.Map(app, store);
        AttachmentRoutes.Map(app, store);
        UsernameRoutes.Map(app, store);
        StorageRoutes.Map(app, store);
        DirectoryRoutes.Map(app, store);
        ArchiveRoutes.Map(app, store);
        GroupRoutes.Map(app, store);
        StickerGifRoutes.Map(app, store);
        CallingRoutes.Map(app, store);
        ProvisioningRoutes.Map(app, store, sockets);
        Svr2Routes.Map(app, store);
        sockets.Map(app);
        app.Run();
    }
}
