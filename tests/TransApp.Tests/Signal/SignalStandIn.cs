namespace TransApp.Tests.Signal;

// Signal 服务器替身（stubs/SignalServer）在进程里，本机随机端口，存储在临时目录；SIGNAL_SERVER_URL 与 profile 指向它
internal static class SignalStandIn
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "signal-server-" + Guid.NewGuid().ToString("N"));
    public static readonly string Url;

    // 这个号码的验证会话先要人机验证
    public const string CaptchaNumber = "+15550009999";

    static SignalStandIn()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so that the
        // server can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // These are set before the server thread starts, so the server sees them when it starts
        // up.
        Environment.SetEnvironmentVariable("SIGNAL_SERVER_STORE_DIR", Dir);
        Environment.SetEnvironmentVariable("SIGNAL_SERVER_CAPTCHA", CaptchaNumber);
        Environment.SetEnvironmentVariable("SIGNAL_SERVER_URL", Url);
        if (!OperatingSystem.IsWindows()) setenv("SIGNAL_SERVER_URL", Url, 1); // signal_ffi 替身（CDSI）在原生环境里读它
        Environment.SetEnvironmentVariable("SIGNAL_SFU_URL", Url);
        Environment.SetEnvironmentVariable("SIGNAL_SERVER_PROFILE", "selfhosted");
        var entry = System.Reflection.Assembly.Load("SignalServer").EntryPoint;
        new Thread(() => entry.Invoke(null, new object[] { new[] { port } })) { IsBackground = true }.Start();
        using var http = new HttpClient();
        // Up to 100 tries 100 ms apart, about 10 seconds. Any HTTP response, whatever its status,
        // ends the wait; if none comes, the constructor returns anyway.
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url).Wait(); return; } catch { Thread.Sleep(100); }
        }
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Reads codes/&lt;number&gt;.txt from the store directory and trims the trailing whitespace;
    /// this throws if the server has not written the file.
    /// </summary>
    public static string Code(string number) => File.ReadAllText(Path.Combine(Dir, "codes", number + ".txt")).Trim();

    public static string Captcha(string number) => File.ReadAllText(Path.Combine(Dir, "captchas", number + ".txt")).Trim();
}
