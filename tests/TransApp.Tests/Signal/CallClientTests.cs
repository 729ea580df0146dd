using System.Net.Http.Json;
using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 两个（三个）账号经进程内的服务器替身通话：信令走客户端的发送管线，媒体走本机 127.0.0.1 上的 ICE/SRTP
public class CallClientTests : IDisposable
{
    private readonly SignalServerOptions _root = new()
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "signal-calls-" + Guid.NewGuid().ToString("N")),
    };

    private readonly List<SignalCpfApp> _apps = new();

    public CallClientTests() => _ = SignalStandIn.Url;

    public void Dispose()
    {
        foreach (var app in _apps)
            app.DisposeAsync().AsTask().Wait();
        try { Directory.Delete(_root.DataDirectory, true); } catch (IOException) { }
    }

    private async Task<(SignalCpfApp App, string Aci)> RegisterAsync(string name)
    {
        var number = "+1555" + Random.Shared.Next(1000000, 9999999);
        var app = SignalCpfApp.CreateIsolated(name, _root);
        _apps.Add(app);
        await app.Client.StartPhoneRegistrationAsync(number);
        var status = await app.Client.CompletePhoneRegistrationAsync(SignalStandIn.Code(number), name);
        return (app, status.ServiceId);
    }

    /// <summary>关联 alice 的第二台设备：服务器替身扮演扫码的主设备。</summary>
    private async Task<SignalCpfApp> LinkLaptopAsync(string primaryName)
    {
        var laptop = SignalCpfApp.CreateIsolated(primaryName + "-laptop", _root);
        _apps.Add(laptop);
        var qr = await laptop.Client.StartProvisioningAsync("laptop");
        var primary = await new EncryptedCredentialStore(Path.Combine(_root.DataDirectory, "instances", primaryName)).LoadAsync();
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(SignalStandIn.Url + "/stand-in/provision", new
        {
            link = qr.Url,
            number = primary.Number,
            password = primary.Password,
            aciIdentityKeyPrivate = Convert.ToBase64String(primary.AciIdentityPrivateKey),
            pniIdentityKeyPrivate = Convert.ToBase64String(primary.AciIdentityPrivateKey),
            profileKey = Convert.ToBase64String(primary.ProfileKey),
        });
        response.EnsureSuccessStatusCode();
        await WaitForAsync(() => laptop.Client.GetAccountStatusAsync(), s => s.IsRegistered, "linked laptop");
        return laptop;
    }

    private static async Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, string what)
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

    private static async Task WaitForEventAsync(SignalCpfApp app, Func<SidecarEvent, bool> match, string what)
    {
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

    private static Func<SidecarEvent, bool> Phase(DirectCallPhase phase) => ev => ev is SidecarEvent.CallSessionChanged { Session: { } s } && s.Phase == phase;

    [Fact]
    public async Task VideoCall_Rings_IsAccepted_CarriesPicturesBothWays_BothRecordIt_AndItSyncsToTheCallersLaptop_ABusyCalleeAnswersBusy()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");
        var (carol, carolAci) = await RegisterAsync("carol");
        // 先互发一条消息：两边都存下对方的身份公钥，SRTP 密钥的协商要用
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "call me");
        await carol.Client.SendTextMessageAsync(bobAci, bobAci, "me too");
        await WaitForAsync(() => bob.Client.ListConversationsAsync(), list => list.Any(c => c.Id == aliceAci) && list.Any(c => c.Id == carolAci), "bob's two conversations");
        Assert.True(alice.Client.CanEstablishCalls);
        var laptop = await LinkLaptopAsync("alice");

        await alice.Client.StartDirectCallAsync(bobAci, true);
        await WaitForEventAsync(bob, Phase(DirectCallPhase.IncomingRinging), "bob's phone rings");
        // 响铃先报给界面，引擎随后才收下 offer：人接听总要一会儿
        await Task.Delay(500);
        await bob.Client.AcceptIncomingCallAsync();
        await WaitForEventAsync(alice, Phase(DirectCallPhase.Connected), "alice connected");
        // 对方画面只在收到的 SRTP 视频解出一帧时才有
        await WaitForEventAsync(alice, ev => ev is SidecarEvent.CallVideoFrame { Local: false }, "bob's picture at alice");
        await WaitForEventAsync(bob, ev => ev is SidecarEvent.CallVideoFrame { Local: false }, "alice's picture at bob");

        // 通话中的 bob 对 carol 回忙
        await carol.Client.StartDirectCallAsync(bobAci, false);
        var carolsCall = await WaitForAsync(() => carol.Client.ListCallHistoryAsync(), list => list.Count == 1, "carol's busy call");
        Assert.Equal(DirectCallEndReason.Busy, carolsCall[0].EndReason);
        Assert.True(carolsCall[0].IsOutgoing);

        await alice.Client.HangupCallAsync();
        var atBob = await WaitForAsync(() => bob.Client.ListCallHistoryAsync(), list => list.Any(c => c.PeerServiceId == aliceAci), "bob's record");
        var atAlice = await alice.Client.ListCallHistoryAsync();
        var bobsRecord = atBob.Single(c => c.PeerServiceId == aliceAci);
        Assert.Equal(atAlice.Single().CallId, bobsRecord.CallId);
        Assert.True(atAlice.Single().IsOutgoing && atAlice.Single().Accepted && atAlice.Single().Media == DirectCallMediaKind.Video);
        Assert.True(!bobsRecord.IsOutgoing && bobsRecord.Accepted && bobsRecord.EndReason == DirectCallEndReason.RemoteHangup);
        // 结果经同步消息到了 alice 的笔记本
        var synced = await WaitForAsync(() => laptop.Client.ListCallHistoryAsync(), list => list.Count == 1, "the call on alice's laptop");
        Assert.Equal(atAlice.Single().CallId, synced[0].CallId);
        Assert.True(synced[0].IsOutgoing && synced[0].Accepted);
    }
}
