using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;

namespace TransApp.Tests.Signal;

// 测试用：在进程内的服务器替身上注册几个账号（各自 instances/<名字>），等事件或状态
internal sealed class SignalTestAccounts : IDisposable
{
    public readonly SignalServerOptions Root;
    private readonly List<SignalCpfApp> _apps = new();

    public SignalTestAccounts(SignalServerProfile profile = SignalServerProfile.SelfHosted)
    {
        _ = SignalStandIn.Url;
        Root = new SignalServerOptions
        {
            DataDirectory = Path.Combine(Path.GetTempPath(), "signal-client-" + Guid.NewGuid().ToString("N")),
            Profile = profile,
        };
    }

    public void Dispose()
    {
        foreach (var app in _apps)
            app.DisposeAsync().AsTask().Wait();
        try { Directory.Delete(Root.DataDirectory, true); } catch (IOException) { }
    }

    public static string NewNumber() => "+1555" + Random.Shared.Next(1000000, 9999999);

    public SignalCpfApp Open(string name)
    {
        var app = SignalCpfApp.CreateIsolated(name, Root);
        _apps.Add(app);
        return app;
    }

    public async Task<(SignalCpfApp App, string Aci, string Number)> RegisterAsync(string name)
    {
        var number = NewNumber();
        var app = Open(name);
        await app.Client.StartPhoneRegistrationAsync(number);
        var status = await app.Client.CompletePhoneRegistrationAsync(SignalStandIn.Code(number), name);
        return (app, status.ServiceId, number);
    }

    public static async Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var value = await probe();
            if (done(value)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }
}
