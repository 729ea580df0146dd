using System.Net.Http.Json;
using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Storage;

namespace TransApp.Tests.Signal;

// 测试用：在进程内的服务器替身上注册几个账号（各自 instances/<名字>），等事件或状态
internal sealed class SignalTestAccounts : IDisposable
{
    /// <summary>
    /// Shared options for every app: a fresh temp data directory per helper, plus the profile
    /// passed to the constructor.
    /// </summary>
    public readonly SignalServerOptions Root;
    private readonly List<SignalCpfApp> _apps = new();

    public SignalTestAccounts(SignalServerProfile profile = SignalServerProfile.SelfHosted)
    {
        // Reading Url forces SignalStandIn's static constructor, so the server is running before
        // any client exists.
        _ = SignalStandIn.Url;
        Root = new SignalServerOptions
        {
            DataDirectory = Path.Combine(Path.GetTempPath(), "signal-client-" + Guid.NewGuid().ToString("N")),
            Profile = profile,
        };
    }

    public void Dispose()
    {
        // Every app is disposed before the directory is deleted; an IOException from the delete is
        // ignored.
        foreach (var app in _apps)
            app.DisposeAsync().AsTask().Wait();
        try { Directory.Delete(Root.DataDirectory, true); } catch (IOException) { }
    }

    /// <summary>
    /// Seven random digits follow the prefix, from 1000000 to 9999998, because Next's upper bound
    /// is exclusive.
    /// </summary>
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

    // 建群要成员的 ProfileKey：第一人之外的每人先发他一条 1:1 消息，等他有了这些会话
    public async Task<(SignalCpfApp App, string Aci)[]> KnownToFirstAsync(params string[] names)
    {
        // Accounts are registered one after another in the given order, and members[0] is the one
        // the others contact.
        var members = new (SignalCpfApp App, string Aci)[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var (app, aci, _) = await RegisterAsync(names[i]);
            members[i] = (app, aci);
        }
        var (first, firstAci) = members[0];
        foreach (var (app, _) in members.Skip(1))
            await app.Client.SendTextMessageAsync(firstAci, firstAci, "hi");
        // Done only when the first account's list has a conversation whose Id matches every other
        // member's ACI.
        await WaitForAsync(() => first.Client.ListConversationsAsync(), l => members.Skip(1).All(m => l.Any(c => c.Id == m.Aci)), names[0] + " has the 1:1 chats");
        return members;
    }

    public static async Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, string what)
    {
        // Polls every 100 ms for up to 30 seconds. The probe always runs at least once, and done
        // is checked before the deadline, so a late value that passes still returns. The what text
        // becomes the TimeoutException message.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var value = await probe();
            if (done(value)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    public static async Task WaitForEventAsync(SignalCpfApp app, Func<SidecarEvent, bool> match, string what)
    {
        // After 30 seconds the token ends the subscription. Both that cancellation and a stream
        // that ends without a match are reported as a TimeoutException.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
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

    // 新设备扫码关联并连上：scan 扮演主手机（替身手机，或带上本机注册的主设备的凭据与 AEP）
    public async Task<SignalCpfApp> LinkAsync(string name, Func<string, Task> scan)
    {
        var app = Open(name);
        // The URL returned by StartProvisioningAsync is what scan has to deliver to the primary.
        await scan((await app.Client.StartProvisioningAsync(name)).Url);
        await WaitForAsync(() => app.Client.GetAccountStatusAsync(), s => s.IsRegistered, name + " linked");
        // Connects only once the status reports registered, which means the link has completed.
        await app.Client.ConnectAsync();
        return app;
    }

    // 新号码的主手机由服务器替身扮演（它注册号码、写下第一版存储清单）
    public Task<SignalCpfApp> LinkToStandInPhoneAsync(string name, string number) => LinkAsync(name, async link =>
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(SignalStandIn.Url + "/stand-in/provision", new { link, number })).EnsureSuccessStatusCode();
    });

    // 服务器替身扮演扫码的主设备：带上主设备（instances/<名字>）存下的凭据
    public async Task ProvisionAsync(string qrUrl, string primaryName)
    {
        // Loads the credentials stored under instances/<primaryName> in this helper's root, so
        // that primary must have been registered through this same helper.
        var primary = await new EncryptedCredentialStore(Path.Combine(Root.DataDirectory, "instances", primaryName)).LoadAsync();
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(SignalStandIn.Url + "/stand-in/provision", new
        {
            link = qrUrl,
            number = primary!.Number,
            password = primary.Password,
            aciIdentityKeyPrivate = Convert.ToBase64String(primary.AciIdentityPrivateKey!),
            pniIdentityKeyPrivate = Convert.ToBase64String(primary.AciIdentityPrivateKey!),
            profileKey = Convert.ToBase64String(primary.ProfileKey!),
            accountEntropyPool = primary.AccountEntropyPool,
        })).EnsureSuccessStatusCode();
    }
}
