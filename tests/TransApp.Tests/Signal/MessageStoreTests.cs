using Microsoft.Data.Sqlite;
using SignalCpf.Core.Models;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

public class MessageStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "signalcpf-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static ChatMessage Incoming(string id, string conv, string body, long sentAt) =>
        new(id, conv, "b0b0b0b0-0000-4000-8000-000000000001", body, sentAt, sentAt + 5, false, MessageStatus.Delivered);

    [Fact]
    public async Task Conversations_AreKeptWithTheirStateAndUnreadCounts()
    {
        using (var store = new SqliteMessageStore(_dir))
        {
            await store.UpsertConversationAsync(new Conversation("alice", "alice", "Alice", "hi", 1000, 1, false));
            await store.UpsertConversationAsync(new Conversation("bob", "bob", "Bob", "yo", 2000, 0, false));
            await store.SetConversationArchivedAsync("alice", true);
            await store.SetConversationMutedUntilAsync("alice", 99_000);
            await store.SetConversationPinnedAsync("alice", true);

            // 又收到一条：未读累加，归档/静音/置顶不被整行写回冲掉
            await store.AddMessageAsync(Incoming("m2", "alice", "second", 3000));
            await store.UpsertConversationAsync(new Conversation("alice", "alice", "Alice", "second", 3000, 1, false));
            var alice = await store.GetConversationAsync("alice");
            Assert.Equal((2, "second", true, 99_000L, true), (alice.UnreadCount, alice.LastMessagePreview, alice.IsArchived, alice.MutedUntilMs, alice.IsPinned));

            // 以 existing with {...} 写回不改未读
            await store.UpsertConversationAsync(alice with { Title = "Alice L." });
            Assert.Equal(2, (await store.GetConversationAsync("alice")).UnreadCount);

            // 置顶的在前，其余新的在前
            await store.SetConversationPinnedAsync("alice", false);
            await store.SetConversationPinnedAsync("bob", true);
            Assert.Equal(["bob", "alice"], (await store.ListConversationsAsync()).Select(c => c.Id));
            await store.SetConversationPinnedAsync("bob", false);
            Assert.Equal(["alice", "bob"], (await store.ListConversationsAsync()).Select(c => c.Id));

            await store.SetConversationUnreadAsync("alice", 0);
            await store.SetConversationDraftAsync("bob", "draft **x**", textStyles: [new MessageTextStyle(6, 5, MessageTextStyleKind.Bold)]);
            Assert.Null(await store.GetConversationAsync("nobody"));
        }

        // 重新打开：都在，WAL 模式
        using var reopened = new SqliteMessageStore(_dir);
        var a = await reopened.GetConversationAsync("alice");
        var b = await reopened.GetConversationAsync("bob");
        Assert.Equal(("Alice L.", 0, false), (a.Title, a.UnreadCount, a.IsPinned));
        Assert.Equal("draft **x**", b.Draft);
        Assert.Equal(MessageTextStyleKind.Bold, Assert.Single(b.DraftStyles!).Kind);
        using var db = new SqliteConnection("Data Source=" + Path.Combine(_dir, "signalcpf.db"));
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode";
        Assert.Equal("wal", cmd.ExecuteScalar());
    }

    [Fact]
    public async Task Messages_KeepTheirAttachmentsReactionsAndEdits()
    {
        using var store = new SqliteMessageStore(_dir);
        var photo = new AttachmentInfo("att1", "m1", "p.jpg", "image/jpeg", 42, "/tmp/p.jpg");
        await store.SaveAttachmentMetaAsync(new AttachmentRecord
        {
            Id = "att1", MessageId = "m1", FileName = "p.jpg", ContentType = "image/jpeg", Size = 42, LocalPath = "/tmp/p.jpg", CdnKey = "cdn-1",
        });
        await store.AddMessageAsync(Incoming("m1", "alice", "look at this", 1000) with
        {
            Attachments = [photo],
            Quote = new MessageQuote("me", 900, "before"),
            Mentions = [new MessageMention(0, 1, "aci-1")],
        });
        await store.AddMessageAsync(Incoming("m0", "alice", "earlier", 500));
        await store.AddMessageAsync(Incoming("x1", "bob", "elsewhere", 2000));

        var messages = await store.GetMessagesAsync("alice");
        Assert.Equal(["m0", "m1"], messages.Select(m => m.Id));
        var m1 = messages[1];
        Assert.Equal(("p.jpg", 1000L, "before", "aci-1"),
            (Assert.Single(m1.Attachments!).FileName, m1.Attachments![0].SentAtMs, m1.Quote!.Text, Assert.Single(m1.Mentions!).Aci));
        Assert.Equal(["m1"], (await store.GetMessagesAsync("alice", 1)).Select(m => m.Id));

        // 每人一条反应：再点一次换掉，移除后只剩别人的
        await store.UpsertReactionAsync("m1", "aci-1", "👍");
        await store.UpsertReactionAsync("m1", "aci-2", "❤️");
        await store.UpsertReactionAsync("m1", "aci-1", "😂");
        Assert.Equal(["aci-1:😂", "aci-2:❤️"],
            (await store.GetMessageAsync("m1")).Reactions!.Select(r => r.AuthorServiceId + ":" + r.Emoji).OrderBy(x => x));
        await store.RemoveReactionAsync("m1", "aci-1");
        Assert.Equal("aci-2", Assert.Single((await store.GetMessageAsync("m1")).Reactions!).AuthorServiceId);

        // 编辑：正文与编辑时间换掉，附件（及下载时记下的 CDN 键）还在
        var stored = await store.GetMessageAsync("m1");
        await store.UpdateMessageAsync(stored with { Body = "look at that", EditedAtMs = 1500 });
        var edited = await store.GetMessageAsync("m1");
        Assert.Equal(("look at that", 1500L), (edited.Body, edited.EditedAtMs));
        Assert.Equal("cdn-1", Assert.Single(await store.ListAttachmentsAsync("m1")).CdnKey);

        // 回执只让状态往前走
        Assert.NotNull(await store.TryUpgradeMessageStatusAsync("m1", MessageStatus.Read));
        Assert.Null(await store.TryUpgradeMessageStatusAsync("m1", MessageStatus.Delivered));
        Assert.Equal(MessageStatus.Read, (await store.GetMessageAsync("m1")).Status);
        Assert.Equal(["m1"], (await store.FindMessagesByTimestampAsync("alice", 1000)).Select(m => m.Id));

        // 阅后即焚看过：媒体不再保留
        await store.AddMessageAsync(Incoming("v1", "alice", "", 3000) with { IsViewOnce = true, Attachments = [photo with { Id = "att2", MessageId = "v1" }] });
        var opened = await store.MarkViewOnceOpenedAsync("v1");
        Assert.True(opened.IsViewOnceOpened);
        Assert.Null(opened.Attachments);
    }

    [Fact]
    public async Task Search_FindsAThreeLetterPieceThroughTrigramsAndShorterOnesThroughLike()
    {
        using var store = new SqliteMessageStore(_dir);
        using (var db = new SqliteConnection("Data Source=:memory:"))
        {
            db.Open();
            Assert.True(new Version(db.ServerVersion) >= new Version(3, 34), db.ServerVersion);
        }
        Assert.True(store.FullTextSearchAvailable);

        await store.AddMessageAsync(Incoming("m1", "alice", "Wonderful weather today", 1000));
        await store.AddMessageAsync(Incoming("m2", "alice", "see you at 5%", 2000));
        await store.AddMessageAsync(Incoming("m3", "bob", "no wonder", 3000));

        // 词中间的三个字母（不分大小写），新的在前
        Assert.Equal(["m3", "m1"], (await store.SearchAllMessagesAsync("ONDE")).Select(m => m.Id));
        Assert.Equal(["m1"], (await store.SearchMessagesAsync("alice", "nde")).Select(m => m.Id));
        Assert.Empty(await store.SearchAllMessagesAsync("wxyz"));

        // 少于三个字符走 LIKE；% 按字面
        Assert.Equal(["m1"], (await store.SearchAllMessagesAsync("we")).Select(m => m.Id));
        Assert.Equal(["m2"], (await store.SearchAllMessagesAsync("5%")).Select(m => m.Id));
        Assert.Empty(await store.SearchAllMessagesAsync(" "));

        // 编辑后旧词找不到、新词找得到；删掉的不出现
        var m1 = await store.GetMessageAsync("m1");
        await store.UpdateMessageAsync(m1 with { Body = "Rainy afternoon" });
        Assert.Equal(["m3"], (await store.SearchAllMessagesAsync("onde")).Select(m => m.Id));
        Assert.Equal(["m1"], (await store.SearchAllMessagesAsync("ftern")).Select(m => m.Id));
        await store.ClearConversationMessagesAsync("bob");
        Assert.Empty(await store.SearchAllMessagesAsync("onde"));
    }

    [Fact]
    public async Task ProtocolStores_KeepSessionsAndIdentityTrust()
    {
        using var store = new SqliteMessageStore(_dir);
        await store.SaveSessionAsync("aci-1.1", [1, 2, 3]);
        await store.SaveSessionAsync("aci-1.3", [4]);
        await store.SaveSessionAsync("aci-10.2", "{\"managed\":1}"u8.ToArray());
        Assert.Equal([1, 3], await store.ListSessionDeviceIdsAsync("aci-1"));
        await store.PurgeManagedJsonSessionsAsync();
        Assert.Null(await store.LoadSessionAsync("aci-10.2"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await store.LoadSessionAsync("aci-1.1"));

        await store.SaveIdentityAsync("aci-1", [7, 7]);
        await store.MarkIdentityVerifiedAsync("aci-1", true);
        await store.SaveIdentityAsync("aci-1", [7, 7]);
        Assert.Equal(new IdentityTrust(true, false), await store.GetIdentityTrustAsync("aci-1"));
        // 换了身份密钥：不再算已验证，记为已变更
        await store.SaveIdentityAsync("aci-1", [8, 8]);
        Assert.Equal(new IdentityTrust(false, true), await store.GetIdentityTrustAsync("aci-1"));
        Assert.Equal(IdentityTrust.None, await store.GetIdentityTrustAsync("aci-2"));

        await store.SavePreKeyAsync(5, [5]);
        await store.SavePreKeyAsync(6, [6]);
        await store.RemovePreKeyAsync(5);
        Assert.Equal(1, await store.CountPreKeysAsync());
    }
}
