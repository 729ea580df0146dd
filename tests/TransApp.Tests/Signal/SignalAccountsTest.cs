using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;

namespace TransApp.Tests.Signal;

// 两个账号的测试共用：各由 SignalCpfApp.CreateIsolated 建（各自的 instances/<名字>），经进程内的服务器替身注册
public abstract class SignalAccountsTest : IDisposable
{
    protected readonly SignalServerOptions _root = new()
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "signal-client-" + Guid.NewGuid().ToString("N")),
    };

    private readonly List<SignalCpfApp> _apps = new();

    protected SignalAccountsTest() => _ = SignalStandIn.Url;

    public void Dispose()
    {
        foreach (var app in _apps)
            app.DisposeAsync().AsTask().Wait();
        try { Directory.Delete(_root.DataDirectory, true); } catch (IOException) { }
    }

    protected static string NewNumber() => "+1555" + Random.Shared.Next(1000000, 9999999);

    protected SignalCpfApp Open(string name)
    {
        var app = SignalCpfApp.CreateIsolated(name, _root);
        _apps.Add(app);
        return app;
    }

    protected async Task<(SignalCpfApp App, string Aci)> RegisterAsync(string name)
    {
        var number = NewNumber();
        var app = Open(name);
        await app.Client.StartPhoneRegistrationAsync(number);
        var status = await app.Client.CompletePhoneRegistrationAsync(SignalStandIn.Code(number), name);
        return (app, status.ServiceId);
    }

    protected static async Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var value = await probe();
            if (done(value)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    protected static async Task WaitForEventAsync(SignalCpfApp app, Func<SidecarEvent, bool> match, string what)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            await foreach (var ev in app.Client.SubscribeEventsAsync(cts.Token))
                if (match(ev)) return;
        }
        catch (OperationCanceledException)
        {
        }
        throw new TimeoutException(what);
    }
}
