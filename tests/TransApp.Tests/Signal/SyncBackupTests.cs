using System.Net.Http.Json;
using SignalCpf;
using SignalCpf.Core.Options;
using Xunit;

namespace TransApp.Tests.Signal;

// 存储服务：同一账号关联的两台设备（主手机由替身扮演，它建了第一版存储），一台改了推上去，另一台收到 FetchLatest 后同步到
public class SyncBackupTests : IDisposable
{
    private readonly SignalTestAccounts _accounts = new(SignalServerProfile.Staging);

    public void Dispose() => _accounts.Dispose();

    private async Task<SignalCpfApp> LinkAsync(string name, string number)
    {
        var app = _accounts.Open(name);
        var qr = await app.Client.StartProvisioningAsync(name);
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(SignalStandIn.Url + "/stand-in/provision", new { link = qr.Url, number })).EnsureSuccessStatusCode();
        await SignalTestAccounts.WaitForAsync(() => app.Client.GetAccountStatusAsync(), s => s.IsRegistered, name + " linked");
        await app.Client.ConnectAsync();
        return app;
    }

    [Fact]
    public async Task StorageServiceChange_OnOneDevice_ReachesTheOther()
    {
        var number = SignalTestAccounts.NewNumber();
        var laptop = await LinkAsync("laptop", number);
        var desktop = await LinkAsync("desktop", number);
        Assert.True((await desktop.Client.GetSettingsAsync()).ReadReceipts);

        var username = await laptop.Client.SetOwnUsernameAsync("carol_s");
        await laptop.Client.UpdateSettingsAsync(await laptop.Client.GetSettingsAsync() with { ReadReceipts = false });

        await SignalTestAccounts.WaitForAsync(() => desktop.Client.GetOwnProfileAsync(), p => p.Username == username, "the username reaches the other device");
        Assert.False((await desktop.Client.GetSettingsAsync()).ReadReceipts);
    }
}
