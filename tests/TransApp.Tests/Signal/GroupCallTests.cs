/*
 * Tests group calls and call links through the SFU part of the test server, using accounts on the
 * Official server profile. Watch starts a background reader on one account's event stream that
 * keeps every event in a locked list. SeenAsync polls that list with WaitForAsync for the latest
 * CallSessionChanged whose session matches, and returns that session. A watcher has to exist
 * before the call action it observes, and Dispose cancels the shared token so all readers stop
 * before the accounts are disposed.
 */
using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 群通话与通话链接经服务器替身的 SFU 部分（SIGNAL_SFU_URL 指向它）：加入带 ICE 凭据与 DHE 公钥，媒体经本机 UDP 转发
public class GroupCallTests : IDisposable
{
    private readonly SignalTestAccounts _accounts = new(SignalServerProfile.Official);
    /// <summary>
    /// One token shared by every reader that Watch starts; cancelling it in Dispose ends their
    /// loops.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public void Dispose()
    {
        _cts.Cancel();
        _accounts.Dispose();
    }

    // 记下账号的事件（事件是一条队列，只能有一个读者；通话状态是各自那一刻的快照，先后可能交错：等的是“出现过”）
    private Func<Func<SidecarEvent, bool>, Task<SidecarEvent?>> Watch(SignalCpfApp app)
    {
        // The reader task fills this list while the returned lookup reads it from test code, so
        // both sides take the lock.
        var seen = new List<SidecarEvent>();
        // The reader task is deliberately not awaited; its loop ends when _cts is cancelled.
        _ = Task.Run(async () =>
        {
            await foreach (var ev in app.Client.SubscribeEventsAsync(_cts.Token))
                lock (seen) seen.Add(ev);
        });
        // LastOrDefault returns the most recent matching event, or null, so a later snapshot wins
        // when several match.
        return match => { lock (seen) return Task.FromResult(seen.LastOrDefault(match)); };
    }

    /// <summary>
    /// The cast and null-forgiving operators rely on the inner predicate passing only
    /// CallSessionChanged events with a non-null Session that satisfies match.
    /// </summary>
    private static async Task<DirectCallSession> SeenAsync(Func<Func<SidecarEvent, bool>, Task<SidecarEvent?>> watch, Func<DirectCallSession, bool> match, string what)
        => ((SidecarEvent.CallSessionChanged)(await SignalTestAccounts.WaitForAsync(
            () => watch(e => e is SidecarEvent.CallSessionChanged { Session: { } s } && match(s)), e => e is not null, what))!).Session!;

    [Fact]
    public async Task GroupCall_OfThree_RingsTheMembers_EachJoinsThroughTheSfuAndSeesTheOthers()
    {
        // KnownToFirstAsync returns (app, ACI) pairs in argument order, which the deconstruction
        // relies on.
        var members = await _accounts.KnownToFirstAsync("alice", "bob", "carol");
        var ((alice, aliceAci), (bob, bobAci), (carol, carolAci)) = (members[0], members[1], members[2]);
        var group = await alice.Client.CreateGroupConversationAsync("Call", [bobAci, carolAci]);
        foreach (var member in new[] { bob, carol })
            await SignalTestAccounts.WaitForAsync(() => member.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id), "member has the group");

        // The watchers start before the call, and the 200 ms delay gives their readers time to
        // subscribe before alice starts it.
        var watchers = new[] { Watch(alice), Watch(bob), Watch(carol) };
        await Task.Delay(200);
        await alice.Client.StartDirectCallAsync(group.Id, false);
        // 发起者入会后在群里发 GroupCallUpdate：成员响铃，接听即入会
        foreach (var (member, session) in new[] { (bob, watchers[1]), (carol, watchers[2]) })
        {
            // Each member must be seen ringing before AcceptIncomingCallAsync is called, because
            // that call is given no call id.
            await SeenAsync(session, s => s is { IsGroup: true, Phase: DirectCallPhase.IncomingRinging }, "group call rings");
            await member.Client.AcceptIncomingCallAsync();
        }

        var demuxIds = new List<uint>();
        foreach (var session in watchers)
        {
            // ActiveJoiners.Count of 3 means this member's view holds all three devices, and its
            // own LocalDemuxId must be among them.
            var joined = await SeenAsync(session, s => s is { Phase: DirectCallPhase.Connected, ActiveJoiners.Count: 3 }, "connected with the other two");
            Assert.Equal(group.Id, joined.ConversationId);
            Assert.Equal(3, joined.ParticipantCount);
            Assert.Contains(joined.LocalDemuxId, joined.ActiveJoiners!.Select(j => j.DemuxId));
            demuxIds.Add(joined.LocalDemuxId);
        }
        // All three demux ids are expected to differ.
        Assert.Equal(3, demuxIds.Distinct().Count());
        // 成员的心跳（用经 1:1 通话消息交换的媒体密钥加密）经 SFU 的 SRTP 转发到了 alice
        foreach (var demux in demuxIds.Skip(1))
            await SignalTestAccounts.WaitForAsync(() => watchers[0](e => e is SidecarEvent.CallHeartbeat beat && beat.DemuxId == demux), e => e is not null, "heartbeat");

        // 一人挂断：SFU 告知其余两人
        await carol.Client.HangupCallAsync();
        // Alice's view drops to two active joiners once carol leaves. The remaining hangups end
        // the call for both.
        await SeenAsync(watchers[0], s => s is { Phase: DirectCallPhase.Connected, ActiveJoiners.Count: 2 }, "carol left");
        await alice.Client.HangupCallAsync();
        await bob.Client.HangupCallAsync();
    }

    [Fact]
    public async Task CallLink_Created_JoinedByAnother_Renamed_Deleted()
    {
        var (alice, _, _) = await _accounts.RegisterAsync("alice");
        var (bob, _, _) = await _accounts.RegisterAsync("bob");

        var id = await alice.Client.CreateCallLinkAsync();
        var stored = await alice.Client.GetStoredCallLinkAsync(id);
        // The returned id is expected to be the conversation id derived from the link's root key,
        // and the admin passkey is expected to be 16 bytes.
        Assert.Equal(CallLinkUrl.TryConversationId(stored.RootKey), id);
        Assert.Equal(16, stored.AdminPasskey.Length);
        // Formatting the root key as a URL and parsing it back yields the key that bob uses to
        // peek and join without holding the admin passkey.
        Assert.True(CallLinkUrl.TryParse(CallLinkUrl.TryFrom(stored.RootKey), out var key));

        // The last argument sets restrictions: as the peeks show, false gives "none" and true,
        // later, gives "adminApproval".
        await alice.Client.UpdateCallLinkAsync(id, "Standup", false);
        var peek = (await bob.Client.PeekCallLinkAsync(key))!.Value;
        // Before anyone joins, the peek reports the new name, no restrictions, joinable, and zero
        // devices.
        Assert.Equal(("Standup", "none", true, 0), (peek.Name, peek.Restrictions, peek.CanJoin, peek.DeviceCount));
        // 没有管理员口令的人不能改
        await Assert.ThrowsAsync<KeyNotFoundException>(() => bob.Client.UpdateCallLinkAsync(id, "mine", false));

        // Created once and reused for the approval phase below, since a second Watch(bob) would
        // open another reader on the same queue.
        var bobWatch = Watch(bob);
        await Task.Delay(200);
        await bob.Client.JoinCallLinkAsync(key);
        await SeenAsync(bobWatch, s => s is { IsCallLink: true, Phase: DirectCallPhase.Connected }, "bob in the call");
        // With bob connected, the peek counts one device.
        Assert.Equal(1, (await bob.Client.PeekCallLinkAsync(key))!.Value.DeviceCount);

        await alice.Client.UpdateCallLinkAsync(id, "Retro", true);
        peek = (await bob.Client.PeekCallLinkAsync(key))!.Value;
        Assert.Equal(("Retro", "adminApproval"), (peek.Name, peek.Restrictions));
        // The rename is expected to appear in alice's stored row as well as in the server's peek.
        Assert.Equal("Retro", (await alice.Client.GetStoredCallLinkAsync(id)).Name);
        await bob.Client.HangupCallAsync();

        // 要审批：建链的人带管理员口令直接入会，另一人先在等待室，放行后入会
        var aliceWatch = Watch(alice);
        await Task.Delay(200);
        // Alice joins through her stored row by conversation id rather than by key.
        await alice.Client.JoinCallLinkConversationAsync(id);
        await SeenAsync(aliceWatch, s => s is { IsCallLink: true, Phase: DirectCallPhase.Connected }, "alice in the call");
        await bob.Client.JoinCallLinkAsync(key);
        // The session returned here shows exactly one pending joiner, and its DemuxId is the value
        // that ApproveCallLinkJoinerAsync admits.
        var pending = await SeenAsync(aliceWatch, s => s is { PendingJoiners.Count: 1 }, "bob waits for approval");
        await SeenAsync(bobWatch, s => s is { WaitingForApproval: true }, "bob sees he waits");
        await alice.Client.ApproveCallLinkJoinerAsync(pending.PendingJoiners![0].DemuxId);
        // After approval, alice sees two active joiners and none pending, and bob's view has
        // WaitingForApproval cleared.
        await SeenAsync(aliceWatch, s => s is { Phase: DirectCallPhase.Connected, ActiveJoiners.Count: 2, PendingCount: 0 }, "bob admitted");
        await SeenAsync(bobWatch, s => s is { Phase: DirectCallPhase.Connected, WaitingForApproval: false, ActiveJoiners.Count: 2 }, "bob in alice's call");
        await bob.Client.HangupCallAsync();
        await alice.Client.HangupCallAsync();

        await alice.Client.DeleteCallLinkAsync(id);
        // After deletion, the peek still returns a value but with Found false, and alice keeps her
        // row with a nonzero DeletedAtMs.
        Assert.False((await bob.Client.PeekCallLinkAsync(key))!.Value.Found);
        Assert.NotEqual(0, (await alice.Client.GetStoredCallLinkAsync(id)).DeletedAtMs);
    }

    // 建链与删链推到存储服务（CallLinkRecord）：同一账号的另一台设备收到 FetchLatest 后同步存储，记下链接与管理员口令，再记下删除
    [Fact]
    public async Task CallLink_CreatedAndDeletedOnOneDevice_ReachTheAccountsOtherDevice()
    {
        var number = SignalTestAccounts.NewNumber();
        // Both devices are linked with the same number and so belong to one account.
        var laptop = await _accounts.LinkToStandInPhoneAsync("laptop", number);
        var desktop = await _accounts.LinkToStandInPhoneAsync("desktop", number);

        var id = await laptop.Client.CreateCallLinkAsync();
        var created = await laptop.Client.GetStoredCallLinkAsync(id);
        // A missing row throws KeyNotFoundException. Mapping it to null lets WaitForAsync keep
        // polling until the storage sync brings the link.
        async Task<CallLinkRow?> AtDesktop()
        {
            try { return await desktop.Client.GetStoredCallLinkAsync(id); }
            catch (KeyNotFoundException) { return null; }
        }
        var synced = await SignalTestAccounts.WaitForAsync(AtDesktop, l => l is not null, "the call link on the desktop");
        Assert.Equal(created.AdminPasskey, synced!.AdminPasskey);
        // A synced live link carries the same admin passkey as the creating device and has
        // DeletedAtMs 0.
        Assert.Equal(0, synced.DeletedAtMs);

        await laptop.Client.DeleteCallLinkAsync(id);
        // The deletion shows up as a nonzero DeletedAtMs, and the synced row no longer holds the
        // admin passkey.
        synced = await SignalTestAccounts.WaitForAsync(AtDesktop, l => l!.DeletedAtMs != 0, "the deletion on the desktop");
        Assert.Null(synced!.AdminPasskey);
    }
}
