using SignalCpf.Core.Options;
using Xunit;

namespace TransApp.Tests.Signal;

// 存储服务：同一账号关联的两台设备（主手机由替身扮演，它建了第一版存储），一台改了推上去，另一台收到 FetchLatest 后同步到
public class SyncBackupTests : IDisposable
{
    /// <summary>
    /// The Staging profile is used only by the test that relies on this field; the others create
    /// their own helper with Official.
    /// </summary>
    private readonly SignalTestAccounts _accounts = new(SignalServerProfile.Staging);

    public void Dispose() => _accounts.Dispose();

    [Fact]
    public async Task StorageServiceChange_OnOneDevice_ReachesTheOther()
    {
        var number = SignalTestAccounts.NewNumber();
        var laptop = await _accounts.LinkToStandInPhoneAsync("laptop", number);
        var desktop = await _accounts.LinkToStandInPhoneAsync("desktop", number);
        // ReadReceipts starts out true, so a false on the desktop later can only come from the
        // laptop's change.
        Assert.True((await desktop.Client.GetSettingsAsync()).ReadReceipts);

        // The desktop is checked against the username returned here, not against the requested
        // string.
        var username = await laptop.Client.SetOwnUsernameAsync("carol_s");
        // The with expression copies the current settings and changes only ReadReceipts.
        await laptop.Client.UpdateSettingsAsync(await laptop.Client.GetSettingsAsync() with { ReadReceipts = false });

        // Only the username is polled; the ReadReceipts check that follows expects the setting to
        // have arrived by the same point.
        await SignalTestAccounts.WaitForAsync(() => desktop.Client.GetOwnProfileAsync(), p => p.Username == username, "the username reaches the other device");
        Assert.False((await desktop.Client.GetSettingsAsync()).ReadReceipts);
    }

    // 本机注册的主设备注册时写了存储的第一版：它置顶（Note to Self）推上去，之后关联的笔记本收到 FetchLatest 后读回；
    // 笔记本的资料名是主设备设的，号码隐私也是（不让按号码找到时号码也不分享）
    [Fact]
    public async Task StoragePush_FromAPrimaryRegisteredHere_ReachesItsLinkedDevice()
    {
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (phone, phoneAci, _) = await accounts.RegisterAsync("phone");
        await phone.Client.UpdateOwnProfileAsync("Carol", "", sharePhoneNumber: true, discoverableByPhoneNumber: false);
        // ProvisionAsync sends the phone's stored credentials, so the laptop joins the phone's
        // account.
        var laptop = await accounts.LinkAsync("laptop", link => accounts.ProvisionAsync(link, "phone"));
        var own = await SignalTestAccounts.WaitForAsync(() => laptop.Client.GetOwnProfileAsync(), p => p.Name == "Carol", "the laptop shows the name set on the phone");
        Assert.Equal((false, false), (own.SharePhoneNumber, own.DiscoverableByPhoneNumber));

        await phone.Client.SetConversationPinnedAsync(phoneAci, true);
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == phoneAci && c.IsPinned), "the pin reaches the laptop");
    }

    // 置顶了 alice 的手机连着改三次（取消 alice、置顶 Note to Self、再置顶 alice）：推送一个接一个，笔记本上两个都置顶
    [Fact]
    public async Task PinsMadeQuicklyInARow_AllReachTheLinkedDevice()
    {
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (phone, phoneAci, _) = await accounts.RegisterAsync("phone");
        var (alice, aliceAci, _) = await accounts.RegisterAsync("alice");
        var laptop = await accounts.LinkAsync("laptop", link => accounts.ProvisionAsync(link, "phone"));
        // alice writes to the phone's account, and both the phone and the linked laptop need that
        // chat before any pin is set.
        await alice.Client.SendTextMessageAsync(phoneAci, phoneAci, "hi");
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == aliceAci), "the laptop has the chat with alice");
        await SignalTestAccounts.WaitForAsync(() => phone.Client.ListConversationsAsync(), l => l.Any(c => c.Id == aliceAci), "the phone has the chat with alice");
        // A first pin, confirmed on the laptop, sets the starting state before the quick series of
        // changes.
        await phone.Client.SetConversationPinnedAsync(aliceAci, true);
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == aliceAci && c.IsPinned), "alice pinned on the laptop");

        // Three changes with no waits between them; the final state is alice pinned and the
        // phone's own chat pinned.
        await phone.Client.SetConversationPinnedAsync(aliceAci, false);
        await phone.Client.SetConversationPinnedAsync(phoneAci, true);
        await phone.Client.SetConversationPinnedAsync(aliceAci, true);
        // Only these two conversations are counted, so any other pinned chats do not affect the
        // check.
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(),
            l => l.Count(c => c.IsPinned && (c.Id == phoneAci || c.Id == aliceAci)) == 2, "both pins reach the laptop");
    }

    // 备份：bob（主设备）导出上传，删掉与 alice 的会话后从远程备份恢复，会话与消息回来
    [Fact]
    public async Task Backup_UploadedByThePrimary_RestoresTheConversation()
    {
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (alice, aliceAci, _) = await accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await accounts.RegisterAsync("bob");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "remember this");
        // bob must hold alice's text before the upload so that the backup includes it.
        await SignalTestAccounts.WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), l => l.Count == 1, "bob gets alice's text");
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "I will");

        var notices = new List<string>();
        // Collects ARCHIVE_UPLOAD and ARCHIVE_RESTORE error messages from bob's events for 30
        // seconds, alongside the test. They serve only as the failure text of the restore
        // assertion, and the lock is there because the list is filled on another thread.
        var watch = Task.Run(async () =>
        {
            await foreach (var ev in bob.Client.SubscribeEventsAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token))
                if (ev is SignalCpf.Core.Models.SidecarEvent.Error { Code: "ARCHIVE_UPLOAD" or "ARCHIVE_RESTORE" } e)
                    lock (notices) notices.Add(e.Message);
        });
        // The upload comes before the delete, so the backup holds both messages.
        await bob.Client.UploadBackupAsync();
        await bob.Client.DeleteConversationAsync(aliceAci);
        // An empty chat here proves that whatever appears after the restore came from the backup.
        Assert.Empty(await bob.Client.GetMessagesAsync(aliceAci));

        await bob.Client.RestoreBackupAsync();
        var restored = await bob.Client.GetMessagesAsync(aliceAci);
        Assert.True(restored.Any(m => m.Body == "remember this" && !m.IsOutgoing), string.Join(" / ", notices));
        Assert.Contains(restored, m => m.Body == "I will" && m.IsOutgoing);
        Assert.Contains(await bob.Client.ListConversationsAsync(), c => c.Id == aliceAci);
    }

    // 媒体备份：bob 发给 alice 的图片在导出时复制进备份媒体库；关联到 bob 账号的新装置从备份恢复，图片字节回来
    [Fact]
    public async Task Backup_WithAnImage_RestoresTheImageOnANewInstall()
    {
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (_, aliceAci, _) = await accounts.RegisterAsync("alice");
        var (bob, _, _) = await accounts.RegisterAsync("bob");
        var photo = Path.Combine(accounts.Root.DataDirectory, "beach.png");
        // 3000 random bytes written into the helper's root directory and sent as an attachment.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(3000);
        File.WriteAllBytes(photo, bytes);
        await bob.Client.SendFileMessageAsync(aliceAci, aliceAci, photo, caption: "the beach");
        await bob.Client.UploadBackupAsync();

        // A new install linked to bob's account with his stored credentials, account entropy pool
        // included.
        var install = await accounts.LinkAsync("bob-new", link => accounts.ProvisionAsync(link, "bob"));
        // Nothing before the restore, so the image can only come from the backup.
        Assert.Empty(await install.Client.GetMessagesAsync(aliceAci));
        await install.Client.RestoreBackupAsync();
        var restored = (await install.Client.GetMessagesAsync(aliceAci)).Single(m => m.Body == "the beach");
        var image = Assert.Single(restored.Attachments!);
        // The restored attachment keeps its original file name and the image/png content type.
        Assert.Equal(("beach.png", "image/png"), (image.FileName, image.ContentType));
        Assert.Equal(bytes, File.ReadAllBytes(image.LocalPath));
    }
}
