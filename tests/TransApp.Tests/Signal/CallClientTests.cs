using SignalCpf;
using SignalCpf.Controls.ViewModels;
using SignalCpf.Core.Models;
using Xunit;

namespace TransApp.Tests.Signal;

// 两个（三个）账号经进程内的服务器替身通话：信令走客户端的发送管线，媒体走本机 127.0.0.1 上的 ICE/SRTP
public class CallClientTests : SignalAccountsTest
{
    /// <summary>关联 alice 的第二台设备：服务器替身扮演扫码的主设备。</summary>
    private async Task<SignalCpfApp> LinkLaptopAsync(string primaryName)
    {
        // The laptop is a new client named after the primary account.
        var laptop = Open(primaryName + "-laptop");
        var qr = await laptop.Client.StartProvisioningAsync("laptop");
        // The primary's side completes provisioning from the QR URL.
        await ProvisionAsync(qr.Url, primaryName);
        await WaitForAsync(() => laptop.Client.GetAccountStatusAsync(), s => s.IsRegistered, "linked laptop");
        return laptop;
    }

    /// <summary>
    /// Matches session-change events whose session is in the given phase.
    /// </summary>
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
        // Waits until bob holds both conversations, so both identity keys are stored before any
        // call.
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
        // Carol's only record appears without bob ringing, because he is already in a call.
        var carolsCall = await WaitForAsync(() => carol.Client.ListCallHistoryAsync(), list => list.Count == 1, "carol's busy call");
        Assert.Equal(DirectCallEndReason.Busy, carolsCall[0].EndReason);
        Assert.True(carolsCall[0].IsOutgoing);

        await alice.Client.HangupCallAsync();
        var atBob = await WaitForAsync(() => bob.Client.ListCallHistoryAsync(), list => list.Any(c => c.PeerServiceId == aliceAci), "bob's record");
        var atAlice = await alice.Client.ListCallHistoryAsync();
        var bobsRecord = atBob.Single(c => c.PeerServiceId == aliceAci);
        // Both sides record the same CallId for one call.
        Assert.Equal(atAlice.Single().CallId, bobsRecord.CallId);
        Assert.True(atAlice.Single().IsOutgoing && atAlice.Single().Accepted && atAlice.Single().Media == DirectCallMediaKind.Video);
        Assert.True(!bobsRecord.IsOutgoing && bobsRecord.Accepted && bobsRecord.EndReason == DirectCallEndReason.RemoteHangup);
        // 结果经同步消息到了 alice 的笔记本
        var synced = await WaitForAsync(() => laptop.Client.ListCallHistoryAsync(), list => list.Count == 1, "the call on alice's laptop");
        Assert.Equal(atAlice.Single().CallId, synced[0].CallId);
        Assert.True(synced[0].IsOutgoing && synced[0].Accepted);

        // carol 再打，bob 没接，carol 挂断：bob 的通话列表里这通未接来电是未读的，打开列表（标为已读）之后不再是
        await carol.Client.StartDirectCallAsync(bobAci, false);
        await WaitForEventAsync(bob, Phase(DirectCallPhase.IncomingRinging), "bob's phone rings for carol");
        await carol.Client.HangupCallAsync();
        var missed = await WaitForAsync(() => bob.Client.ListCallHistoryAsync(), list => list.Any(c => c.EndReason == DirectCallEndReason.Missed), "bob's missed call");
        // The preview puts unread first, then direction, then outcome.
        Assert.Equal("未读 · 呼入 · 未接", new CallHistoryItemViewModel(missed.First(c => c.EndReason == DirectCallEndReason.Missed), "carol").Preview);
        await bob.Client.MarkCallHistoryReadAsync();
        // After marking read, no record may remain unseen.
        Assert.DoesNotContain(await bob.Client.ListCallHistoryAsync(), c => c.Unseen);
    }
}
