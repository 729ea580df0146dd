using System.Net.Http.Json;
using SignalCpf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 两个账号各由 SignalCpfApp.CreateIsolated 建（各自的 instances/<名字>），经进程内的服务器替身注册、关联、互发消息
public class ClientTests : SignalAccountsTest
{
    [Fact]
    public async Task PhoneRegistration_WrongCodeIsRefused_TheRightOneRegistersInTheInstanceFolder()
    {
        // CreateIsolated must refuse an instance name that climbs out of the instances folder.
        Assert.Throws<ArgumentException>(() => SignalCpfApp.CreateIsolated("../other", Root));
        var number = NewNumber();
        var app = Open("alice");
        var session = await app.Client.StartPhoneRegistrationAsync(number);
        Assert.Equal(RegistrationProgressKind.CodeRequested, session.Kind);

        var code = SignalStandIn.Code(number);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Client.CompletePhoneRegistrationAsync(code == "000000" ? "111111" : "000000", "desk"));
        // A refused code must leave the account unregistered.
        Assert.False((await app.Client.GetAccountStatusAsync()).IsRegistered);

        var status = await app.Client.CompletePhoneRegistrationAsync(code, "desk");
        Assert.True(status.IsRegistered);
        Assert.Equal(number, status.Number);
        // A phone registration is device 1. The linked laptop in another test becomes device 2.
        Assert.Equal(1, status.DeviceId);
        var folder = Path.Combine(Root.DataDirectory, "instances", "alice");
        Assert.True(File.Exists(Path.Combine(folder, "credentials.bin")));
        Assert.True(File.Exists(Path.Combine(folder, "signalcpf.db")));

        // 同一实例再打开：账号从凭据读回
        await app.DisposeAsync();
        var again = Open("alice");
        Assert.Equal(status.ServiceId, (await again.Client.GetAccountStatusAsync()).ServiceId);
    }

    [Fact]
    public async Task PhoneRegistration_AsksForACaptchaFirstWhenTheServerWantsOne()
    {
        var app = Open("captcha");
        var session = await app.Client.StartPhoneRegistrationAsync(SignalStandIn.CaptchaNumber);
        Assert.Equal(RegistrationProgressKind.CaptchaRequired, session.Kind);

        session = await app.Client.SubmitRegistrationCaptchaAsync(SignalStandIn.Captcha(SignalStandIn.CaptchaNumber));
        Assert.Equal(RegistrationProgressKind.CodeRequested, session.Kind);
        var status = await app.Client.CompletePhoneRegistrationAsync(SignalStandIn.Code(SignalStandIn.CaptchaNumber), "desk");
        Assert.True(status.IsRegistered);
    }

    [Fact]
    public async Task PhoneRegistration_OfANumberUnderRegistrationLock_StopsAtTheLock_AndThePinFromSvr2UnlocksIt()
    {
        // SVR2 只在官方 profile 下有（地址仍是 SIGNAL_SERVER_URL 指向的替身）
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (_, aliceAci, number) = await accounts.RegisterAsync("alice");
        using (var http = new HttpClient())
            // 主手机设 PIN、备份到 SVR2、开注册锁
            (await http.PostAsJsonAsync(SignalStandIn.Url + "/stand-in/pin", new { number, pin = "2468" })).EnsureSuccessStatusCode();

        var other = accounts.Open("alice-again");
        await other.Client.StartPhoneRegistrationAsync(number);
        var error = await Assert.ThrowsAsync<SignalCpf.Net.Http.SignalApiException>(
            () => other.Client.CompletePhoneRegistrationAsync(SignalStandIn.Code(number), "desk"));
        // 423 is the HTTP Locked status.
        Assert.Equal(423, error.StatusCode);
        // 界面的说明：认得出包在里面的 423，附上服务器给的锁定剩余时间；别的错误不算
        Assert.True(RegistrationLock.LooksLike(new InvalidOperationException("register failed", error)));
        Assert.EndsWith("锁定期大约还剩 7 天。", RegistrationLock.UserMessage(error));
        Assert.False(RegistrationLock.LooksLike(new SignalCpf.Net.Http.SignalApiException(403, "{}")));
        // Besides the exception, the client must raise a RegistrationUpdated event with status
        // RegistrationLocked.
        await WaitForEventAsync(other, ev => ev is SidecarEvent.RegistrationUpdated { Status.Kind: RegistrationProgressKind.RegistrationLocked }, "lock status");
        Assert.False((await other.Client.GetAccountStatusAsync()).IsRegistered);

        // A wrong PIN is refused with a message giving the attempts left, and the account stays
        // unregistered.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => other.Client.UnlockRegistrationLockAsync("1357", "desk"));
        Assert.Contains("还剩 9 次", wrong.Message);
        Assert.False((await other.Client.GetAccountStatusAsync()).IsRegistered);

        var status = await other.Client.UnlockRegistrationLockAsync("2468", "desk");
        Assert.True(status.IsRegistered);
        // Unlocking registers as the original account's ACI, not as a new one.
        Assert.Equal(aliceAci, status.ServiceId);
    }

    [Fact]
    public async Task TwoAccounts_ExchangeTexts_WithDeliveryAndReadReceiptsAndUnreadCounts()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");

        // For a one-to-one chat the conversation id is the peer's ACI, which is how both sides
        // look up the chat below.
        var sent = await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hello bob");
        Assert.Equal(MessageStatus.Sent, sent.Status);

        // Sent only covers the sending side. Arrival at the recipient and the Delivered status
        // come later, so both are waited for.
        await WaitForAsync(() => bob.Client.ListConversationsAsync(), list => list.Any(c => c.Id == aliceAci && c.UnreadCount == 1), "bob's conversation with one unread");
        var inbound = Assert.Single(await bob.Client.GetMessagesAsync(aliceAci));
        Assert.Equal("hello bob", inbound.Body);
        Assert.False(inbound.IsOutgoing);
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.Single().Status == MessageStatus.Delivered, "delivery receipt");

        await alice.Client.SendTypingAsync(bobAci, true);
        await WaitForEventAsync(bob, ev => ev is SidecarEvent.TypingChanged { IsTyping: true } t && t.ConversationId == aliceAci, "typing");

        await bob.Client.SendReadReceiptAsync(aliceAci, inbound.Id);
        // Clearing the unread count takes effect locally and is checked at once. The Read status
        // on the sender's copy arrives later and is waited for.
        await bob.Client.SetConversationUnreadAsync(aliceAci, 0);
        Assert.Equal(0, (await bob.Client.ListConversationsAsync()).Single(c => c.Id == aliceAci).UnreadCount);
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.Single().Status == MessageStatus.Read, "read receipt");

        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hi alice");
        var conversation = (await WaitForAsync(() => alice.Client.ListConversationsAsync(),
            list => list.Any(c => c.Id == bobAci && c.UnreadCount == 1), "alice's unread reply")).Single(c => c.Id == bobAci);
        Assert.Equal("hi alice", conversation.LastMessagePreview);
        // bob 已从 alice 的消息里拿到她的资料密钥，又有发送者证书：回复是密封发送的
        Assert.Contains(await alice.Client.GetMessagesAsync(bobAci), m => m.Body == "hi alice" && !m.IsOutgoing && m.SealedSenderIndicator);
    }

    [Fact]
    public async Task ReopenedAccount_ConnectsAndGetsWhatArrivedWhileClosed_AndKeepsGettingAfterAReconnect()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");
        // The recipient is closed before the send, so the message must wait on the server until
        // the reopened instance connects.
        await bob.DisposeAsync();
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "while you were away");

        var again = Open("bob");
        await again.Client.ConnectAsync();
        await WaitForAsync(() => again.Client.GetMessagesAsync(aliceAci), list => list.Any(m => m.Body == "while you were away"), "queued message");

        // After ReconnectMessagingAsync a new message must still arrive, which shows the rebuilt
        // connection receives.
        await again.Client.ReconnectMessagingAsync();
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "after the reconnect");
        await WaitForAsync(() => again.Client.GetMessagesAsync(aliceAci), list => list.Any(m => m.Body == "after the reconnect"), "message after reconnect");
    }

    [Fact]
    public async Task Conversations_PinDraftMuteArchiveAndExpireTimer_FollowInTheListAndReachThePeer()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hi");
        await WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), list => list.Count == 1, "first message");

        // The mute time is an absolute Unix timestamp in ms, one hour ahead. The list must return
        // it unchanged.
        var mutedUntil = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        await alice.Client.SetConversationPinnedAsync(bobAci, true);
        await alice.Client.SaveDraftAsync(bobAci, "half a thought");
        await alice.Client.SetConversationMutedUntilAsync(bobAci, mutedUntil);
        await alice.Client.SetConversationArchivedAsync(bobAci, true);
        // All five settings are read back from a single ListConversationsAsync call.
        await alice.Client.SetExpireTimerAsync(bobAci, 10);
        var conversation = (await alice.Client.ListConversationsAsync()).Single(c => c.Id == bobAci);
        Assert.True(conversation.IsPinned);
        Assert.Equal("half a thought", conversation.Draft);
        Assert.Equal(mutedUntil, conversation.MutedUntilMs);
        Assert.True(conversation.IsArchived);
        Assert.Equal(10, conversation.ExpireTimerSeconds);

        // 消失时间告诉了对方，之后两边的消息都带着它
        await WaitForAsync(() => bob.Client.ListConversationsAsync(), list => list.Any(c => c.Id == aliceAci && c.ExpireTimerSeconds == 10), "peer's timer");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "gone soon");
        var message = (await WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), list => list.Any(m => m.Body == "gone soon"), "timed message"))
            .Single(m => m.Body == "gone soon");
        Assert.Equal(10, message.ExpireTimerSeconds);
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "gone too");
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.Any(m => m.Body == "gone too"), "timed reply");

        // 这个会话里的一通未接来电：新行记为未看，到期时间按会话的 10 秒算；一条一秒后到期的动态
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Opens the first account's SQLite store straight from its instance folder to add a call
        // and a story.
        using var store = new SqliteMessageStore(Path.Combine(Root.DataDirectory, "instances", "alice"));
        // A missed audio call in the chat with bob. The store must mark it unseen and set its
        // expiry to now + 10 000 ms from the chat's 10-second timer.
        await store.UpsertCallHistoryAsync(new CallHistoryItem(7, bobAci, bobAci, false, DirectCallMediaKind.Audio, false, DirectCallEndReason.Missed, now));
        var call = await store.GetCallHistoryAsync(7, bobAci);
        Assert.True(call.Unseen);
        Assert.Equal(now + 10_000, call.ExpiresAtMs);
        await store.UpsertStoryAsync(new StoryItem(aliceAci, now, now + 1000, true, false, null, "story", false));

        // 到时两边的消息都删掉，会话预览不再是删掉的消息；动态与通话记录也删掉
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.All(m => !m.Body.StartsWith("gone")), "alice's timed messages gone");
        await WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), list => list.All(m => !m.Body.StartsWith("gone")), "bob's timed messages gone");
        // The preview falls back to "hi", which was sent before the timer was set and so never
        // expires.
        Assert.Equal("hi", (await alice.Client.ListConversationsAsync()).Single(c => c.Id == bobAci).LastMessagePreview);
        Assert.Null(await store.GetStoryAsync(aliceAci, now));
        // The call row expires at now + 10 s, later than the story, so its removal is waited for
        // rather than asserted.
        await WaitForAsync(() => store.GetCallHistoryAsync(7, bobAci), row => row is null, "expired call row");
    }

    [Fact]
    public async Task LinkedSecondDevice_GetsTheSyncCopy_AfterTheStaleDeviceListIsAnsweredWith409()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");
        // 关联前各自认得对方的设备 1
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "before the link");
        await WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), list => list.Count == 1, "first message");

        var laptop = Open("alice-laptop");
        // The link URL goes to ProvisionAsync together with the name of the account the laptop
        // joins.
        var qr = await laptop.Client.StartProvisioningAsync("laptop");
        Assert.StartsWith("sgnl://linkdevice?uuid=", qr.Url);
        await ProvisionAsync(qr.Url, "alice");
        // Linking finishes asynchronously. The laptop must report the same ACI as device 2.
        var linked = await WaitForAsync(() => laptop.Client.GetAccountStatusAsync(), s => s.IsRegistered, "linked device");
        Assert.Equal(aliceAci, linked.ServiceId);
        Assert.Equal(2, linked.DeviceId);

        // alice 的设备表只有自己：服务器回 409 缺设备 2，补上会话后同步副本送到笔记本
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "after the link");
        var copy = await WaitForAsync(() => laptop.Client.GetMessagesAsync(bobAci), list => list.Count == 1, "sync copy");
        Assert.Equal("after the link", copy[0].Body);
        // The sync copy appears on the laptop as an outgoing message in the chat with bob.
        Assert.True(copy[0].IsOutgoing);

        // bob 只认得 alice 的设备 1：同样 409 后回复也到笔记本
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "to both devices");
        // Both of the first account's devices must receive the reply.
        await WaitForAsync(() => laptop.Client.GetMessagesAsync(bobAci), list => list.Any(m => m.Body == "to both devices" && !m.IsOutgoing), "reply on the laptop");
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.Any(m => m.Body == "to both devices"), "reply on the phone");
    }
}
