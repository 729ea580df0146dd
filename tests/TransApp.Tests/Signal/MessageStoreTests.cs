/*
 * Exercises SqliteMessageStore directly in a fresh temporary directory: text search across
 * conversations, status upgrades from receipts, identity-key trust, and export of an edited
 * message to a backup. Each test opens its own store in _dir, and Dispose removes that directory.
 */
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 存储里别的测试走不到的规则：短搜索词、编辑后的索引、状态只往前、换了身份密钥；改过的消息怎样导出到备份
public class MessageStoreTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps the database files of different tests apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "signalcpf-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException while deleting, such as a file still held open, is ignored, so cleanup
        // does not fail a passed test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every message built here has the same sender, and its second timestamp is sentAt plus 5.
    /// </summary>
    private static ChatMessage Incoming(string id, string conv, string body, long sentAt) =>
        new(id, conv, "b0b0b0b0-0000-4000-8000-000000000001", body, sentAt, sentAt + 5, false, MessageStatus.Delivered);

    [Fact]
    public async Task Search_ShorterPiecesGoThroughLike_AndAnEditRebuildsTheIndex()
    {
        using var store = new SqliteMessageStore(_dir);
        Assert.True(store.FullTextSearchAvailable);
        await store.AddMessageAsync(Incoming("m1", "alice", "Wonderful weather today", 1000));
        await store.AddMessageAsync(Incoming("m2", "alice", "see you at 5%", 2000));
        await store.AddMessageAsync(Incoming("m3", "bob", "no wonder", 3000));

        // 少于三个字符走 LIKE；% 按字面
        Assert.Equal(["m1"], (await store.SearchAllMessagesAsync("we")).Select(m => m.Id));
        Assert.Equal(["m2"], (await store.SearchAllMessagesAsync("5%")).Select(m => m.Id));

        // 编辑后旧词找不到、新词找得到
        var m1 = await store.GetMessageAsync("m1");
        await store.UpdateMessageAsync(m1 with { Body = "Rainy afternoon" });
        // Before the edit "onde" was in both "Wonderful" and "no wonder"; after m1 becomes "Rainy
        // afternoon" only m3 is left, and "ftern" finds m1 by its new body.
        Assert.Equal(["m3"], (await store.SearchAllMessagesAsync("onde")).Select(m => m.Id));
        Assert.Equal(["m1"], (await store.SearchAllMessagesAsync("ftern")).Select(m => m.Id));
    }

    [Fact]
    public async Task Receipts_OnlyMoveTheStatusForward_AndAChangedIdentityKeyIsNoLongerVerified()
    {
        using var store = new SqliteMessageStore(_dir);
        await store.AddMessageAsync(Incoming("m1", "alice", "hi", 1000));
        // The upgrade returns a non-null result when it changes the status and null when it
        // refuses one, here a step back from Read to Delivered.
        Assert.NotNull(await store.TryUpgradeMessageStatusAsync("m1", MessageStatus.Read));
        Assert.Null(await store.TryUpgradeMessageStatusAsync("m1", MessageStatus.Delivered));
        Assert.Equal(MessageStatus.Read, (await store.GetMessageAsync("m1")).Status);

        await store.SaveIdentityAsync("aci-1", [7, 7]);
        await store.MarkIdentityVerifiedAsync("aci-1", true);
        // Saving the same key again keeps the verified mark; saving a different key clears it and
        // sets the other flag instead.
        await store.SaveIdentityAsync("aci-1", [7, 7]);
        Assert.Equal(new IdentityTrust(true, false), await store.GetIdentityTrustAsync("aci-1"));
        await store.SaveIdentityAsync("aci-1", [8, 8]);
        Assert.Equal(new IdentityTrust(false, true), await store.GetIdentityTrustAsync("aci-1"));
    }

    // 改过的消息导出时带一个修订项；修订项要有内容（存储只留当前正文）
    [Fact]
    public async Task BackupExport_AnEditedMessage_HasARevisionWithContent()
    {
        using var store = new SqliteMessageStore(_dir);
        const string self = "b0b0b0b0-0000-4000-8000-000000000009";
        await store.UpsertConversationAsync(new Conversation(self, self, "Note to Self", "", 1000, 0, false));
        await store.AddMessageAsync(new ChatMessage("m1", self, self, "meet at 6", 1000, 1000, true, MessageStatus.Sent, EditedAtMs: 2000));
        // The export yields three values; only the frames are checked, and exactly one of them may
        // carry a chat item.
        var (_, frames, _) = await MessageBackupExporter.ExportAsync(store, self, new byte[32]);
        var revision = Assert.Single(frames.Single(f => f.ChatItem is not null).ChatItem.Revisions);
        Assert.Equal("meet at 6", revision.StandardMessage.Text.Body);
    }
}
