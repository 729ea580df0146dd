using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;

namespace TransApp.Tests.Signal;

// 两个账号的测试共用：各由 SignalCpfApp.CreateIsolated 建（各自的 instances/<名字>），经进程内的服务器替身注册（SignalTestAccounts）
public abstract class SignalAccountsTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so each test gets its own helper and
    /// data directory.
    /// </summary>
    private readonly SignalTestAccounts _accounts = new();

    protected SignalServerOptions Root => _accounts.Root;

    public void Dispose() => _accounts.Dispose();

    protected static string NewNumber() => SignalTestAccounts.NewNumber();

    protected SignalCpfApp Open(string name) => _accounts.Open(name);

    protected async Task<(SignalCpfApp App, string Aci)> RegisterAsync(string name)
    {
        // The phone number that the helper also returns is dropped here.
        var (app, aci, _) = await _accounts.RegisterAsync(name);
        return (app, aci);
    }

    protected Task ProvisionAsync(string qrUrl, string primaryName) => _accounts.ProvisionAsync(qrUrl, primaryName);

    protected static Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, string what) => SignalTestAccounts.WaitForAsync(probe, done, what);

    protected static Task WaitForEventAsync(SignalCpfApp app, Func<SidecarEvent, bool> match, string what) => SignalTestAccounts.WaitForEventAsync(app, match, what);
}
