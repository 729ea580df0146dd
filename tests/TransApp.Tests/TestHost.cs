using Microsoft.Extensions.DependencyInjection;
using TransApp.Core.NoSQL;
using TransApp.Core.Utils;
using TransApp.SupabaseClient;

namespace TransApp.Tests;

// 按程序的方式注册服务：LiteDB 放在临时文件上，IocUtil 建一次容器，所有测试共用
public static class TestHost
{
    /// <summary>
    /// Its initializer runs before the static constructor body, which then creates the directory.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "transapp-tests-" + Guid.NewGuid().ToString("N"));

    static TestHost()
    {
        Directory.CreateDirectory(Dir);
        // AI 网关与线路服务器的替身，本机随机端口
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 gives a free port, and the listener is stopped before the server binds it.
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        ServerUrl = "http://127.0.0.1:" + port;
        listener.Stop();
        // Set before the server thread starts and before AddSupabase, so that both read them.
        Environment.SetEnvironmentVariable("TRANSAPP_AI_GATEWAY", ServerUrl);
        Environment.SetEnvironmentVariable("TRANSAPP_IPIFY_URL", ServerUrl + "/ip");
        Environment.SetEnvironmentVariable("SUPABASE_STORE_DIR", Path.Combine(Dir, "supabase"));
        var entry = System.Reflection.Assembly.Load("TransApp.Server").EntryPoint;
        new Thread(() => entry.Invoke(null, new object[] { new[] { port } })) { IsBackground = true }.Start();
        // The server must answer before services are registered.
        WaitForServer();
        var builder = IocUtil.Instance.Builder;
        builder.AddLiteDb(Path.Combine(Dir, "TransApp.db"));
        builder.AddSupabase();
        // Builds the container once; Resolve is used only after this.
        IocUtil.Instance.RegisterServices();
    }

    public static readonly string ServerUrl;

    /// <summary>
    /// Empty on purpose: calling it runs the static constructor, which happens only once.
    /// </summary>
    public static void Ensure() { }

    private static void WaitForServer()
    {
        using var http = new HttpClient();
        // Up to 100 tries 100 ms apart; any response ends the wait, and after the last failed try
        // it returns anyway.
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(ServerUrl).Wait(); return; } catch { Thread.Sleep(100); }
        }
    }
}
