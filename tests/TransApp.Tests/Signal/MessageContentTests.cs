using System.Net;
using System.Security.Cryptography;
using System.Text;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.Net.Crypto;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace TransApp.Tests.Signal;

// 消息内容在两个账号间：附件与一次性查看、引用提及反应编辑删除、投票、分享联系人与贴纸、搜索与 GIF
public class MessageContentTests : SignalAccountsTest
{
    /// <summary>
    /// Registers both accounts, has alice send "hello bob", and waits until bob holds exactly that
    /// one message and the conversation exists. Later tests rely on this, for example by calling
    /// Single() on bob's history.
    /// </summary>
    private async Task<(SignalCpf.SignalCpfApp Alice, string AliceAci, SignalCpf.SignalCpfApp Bob, string BobAci)> PairAsync()
    {
        var (alice, aliceAci) = await RegisterAsync("alice");
        var (bob, bobAci) = await RegisterAsync("bob");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hello bob");
        await WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), list => list.Count == 1, "first message");
        // 接收端先存消息后建会话：等会话出现（提及要按会话里的人解析）
        await WaitForAsync(() => bob.Client.ListConversationsAsync(), list => list.Any(c => c.Id == aliceAci), "alice's conversation at bob");
        return (alice, aliceAci, bob, bobAci);
    }

    /// <summary>
    /// Polls the conversation until any message matches, then returns the first matching message
    /// from the list that satisfied the wait.
    /// </summary>
    private static Task<ChatMessage> InboundAsync(SignalCpf.SignalCpfApp app, string conversationId, Func<ChatMessage, bool> match, string what) =>
        WaitForAsync(() => app.Client.GetMessagesAsync(conversationId), list => list.Any(match), what)
            .ContinueWith(t => t.Result.First(match));

    [Fact]
    public async Task Attachments_FileVoiceAndViewOnce_ArriveDecrypted_ViewOnceOpensOnce()
    {
        var (alice, _, bob, bobAci) = await PairAsync();
        // The sender's ACI is read here from alice's account status, not taken from the pair
        // tuple.
        var aliceAci = (await alice.Client.GetAccountStatusAsync()).ServiceId!;
        var dir = Path.Combine(Root.DataDirectory, "files");
        Directory.CreateDirectory(dir);
        // Random payloads make the byte-for-byte comparison prove that the received file was
        // decrypted intact.
        var report = RandomNumberGenerator.GetBytes(3000);
        var voice = RandomNumberGenerator.GetBytes(700);
        // 小图原样发出
        using var small = new MemoryStream();
        // A 40x30 PNG is small enough to go out unchanged, so the view-once bytes must equal this
        // array exactly.
        new Image<Rgb24>(40, 30).SaveAsPng(small);
        var photo = small.ToArray();
        File.WriteAllBytes(Path.Combine(dir, "report.pdf"), report);
        File.WriteAllBytes(Path.Combine(dir, "note.m4a"), voice);
        File.WriteAllBytes(Path.Combine(dir, "secret.png"), photo);
        using (var big = new Image<Rgb24>(3000, 2000))
        {
            // Pixel values come from the coordinates with byte wraparound: at x = 300, y = 5 the
            // pixel is (44, 5, 41).
            big.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < rows.Height; y++)
                    for (var x = 0; x < rows.Width; x++)
                        rows.GetRowSpan(y)[x] = new Rgb24((byte)x, (byte)y, (byte)(x ^ y));
            });
            big.SaveAsPng(Path.Combine(dir, "big.png"));
        }

        var sent = await alice.Client.SendFileMessageAsync(bobAci, bobAci, Path.Combine(dir, "report.pdf"), caption: "the report");
        // Either status is accepted, since delivery may or may not have been reported when the
        // send returns.
        Assert.Contains(sent.Status, new[] { MessageStatus.Sent, MessageStatus.Delivered });
        await alice.Client.SendFileMessageAsync(bobAci, bobAci, Path.Combine(dir, "note.m4a"), voiceNote: true);
        await alice.Client.SendFileMessageAsync(bobAci, bobAci, Path.Combine(dir, "secret.png"), viewOnce: true);

        // The caption arrives as the message body, which is how this file message is identified.
        var file = await InboundAsync(bob, aliceAci, m => m.Body == "the report", "file message");
        var attachment = Assert.Single(file.Attachments!);
        Assert.Equal(("report.pdf", "application/pdf"), (attachment.FileName, attachment.ContentType));
        Assert.Equal(report, File.ReadAllBytes(attachment.LocalPath));
        // The voice note carries no caption, so it is found by the IsVoiceMessage flag on its
        // first attachment.
        var note = await InboundAsync(bob, aliceAci, m => m.Attachments?.FirstOrDefault()?.IsVoiceMessage == true, "voice note");
        Assert.Equal(voice, File.ReadAllBytes(note.Attachments![0].LocalPath));

        var once = await InboundAsync(bob, aliceAci, m => m.IsViewOnce, "view-once message");
        // Opening returns a local path. Afterwards the message is marked opened and its
        // attachments are gone, and a second open throws.
        Assert.Equal(photo, File.ReadAllBytes(await bob.Client.OpenViewOnceAsync(once.Id)));
        var opened = (await bob.Client.GetMessagesAsync(aliceAci)).Single(m => m.Id == once.Id);
        Assert.True(opened.IsViewOnceOpened);
        Assert.Empty(opened.Attachments ?? []);
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.Client.OpenViewOnceAsync(once.Id));

        // 发出的大图缩到最长边 1600、存成 JPEG；开了高清照片时最长边可到 4096，3000 像素的不缩
        await alice.Client.SendFileMessageAsync(bobAci, bobAci, Path.Combine(dir, "big.png"), caption: "big");
        // The settings record is copied with only HighQualitySentMedia switched on. The same
        // 3000-pixel image is under the 4096 limit, so it keeps its full width.
        await alice.Client.UpdateSettingsAsync(await alice.Client.GetSettingsAsync() with { HighQualitySentMedia = true });
        await alice.Client.SendFileMessageAsync(bobAci, bobAci, Path.Combine(dir, "big.png"), caption: "big hq");
        var scaled = (await InboundAsync(bob, aliceAci, m => m.Body == "big", "big image")).Attachments!.Single();
        Assert.Equal(("big.jpg", "image/jpeg", 1600, 1067), (scaled.FileName, scaled.ContentType, Image.Identify(scaled.LocalPath).Width, Image.Identify(scaled.LocalPath).Height));
        var high = (await InboundAsync(bob, aliceAci, m => m.Body == "big hq", "high quality image")).Attachments!.Single();
        Assert.Equal(3000, Image.Identify(high.LocalPath).Width);
    }

    [Fact]
    public async Task QuoteMentionReactionEditDelete_ReachThePeer_ADeletedMessageCantBeEdited()
    {
        var (alice, aliceAci, bob, bobAci) = await PairAsync();
        // PairAsync left bob exactly one message from alice, the "hello bob" text.
        var original = (await bob.Client.GetMessagesAsync(aliceAci)).Single();

        // bob 引用 alice 的消息并提及她
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "@" + aliceAci + " about this", quoteMessageId: original.Id);
        var reply = await InboundAsync(alice, bobAci, m => m.Quote is not null, "quoted reply");
        Assert.Equal(("hello bob", aliceAci), (reply.Quote!.Text, reply.Quote.AuthorServiceId));
        // Alice has exactly one outgoing message here. The quote identifies it by its sent
        // timestamp, which must match.
        var mine = (await alice.Client.GetMessagesAsync(bobAci)).Single(m => m.IsOutgoing);
        Assert.Equal(mine.SentAtMs, reply.Quote.SentAtMs);
        var mention = Assert.Single(reply.Mentions!);
        Assert.Equal((0, 1, aliceAci), (mention.Start, mention.Length, mention.Aci));
        Assert.Equal(MentionCodec.Placeholder + " about this", reply.Body);

        // alice 给回复加反应，改自己的消息，再删掉
        await alice.Client.SendReactionAsync(bobAci, reply.Id, "👍");
        await InboundAsync(bob, aliceAci, m => m.Reactions?.Any(r => r.AuthorServiceId == aliceAci && r.Emoji == "👍") == true, "reaction");

        var edited = await alice.Client.EditMessageAsync(bobAci, mine.Id, "hello bob, edited");
        Assert.NotNull(edited.EditedAtMs);
        // Bob's copy keeps its original id; only the body changes and EditedAtMs is set.
        await InboundAsync(bob, aliceAci, m => m.Id == original.Id && m.Body == "hello bob, edited" && m.EditedAtMs is not null, "edit");

        await alice.Client.DeleteMessageAsync(bobAci, mine.Id);
        // Deleting for everyone empties the body and sets IsDeleted. After that, editing the same
        // message throws.
        await InboundAsync(bob, aliceAci, m => m.Id == original.Id && m.IsDeleted && m.Body == "", "delete for everyone");
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.Client.EditMessageAsync(bobAci, mine.Id, "too late"));
        // 别人的消息不能编辑
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.Client.EditMessageAsync(bobAci, reply.Id, "not mine"));

        // 链接预览：alice 的客户端取本机一个网页的标题、描述与图片
        var image = RandomNumberGenerator.GetBytes(900);
        // The page has a plain <title> and an og:title holding an HTML entity. The expected title
        // "Whales & more" shows that og:title wins and that the entity is decoded. The relative
        // og:image path has to resolve against the page URL.
        using var site = ServePage("<html><head><title>plain</title><meta content=\"Whales &amp; more\" property=\"og:title\">"
            + "<meta property=\"og:description\" content=\"All about whales\"><meta property=\"og:image\" content=\"/whale.png\"></head></html>", image, out var url);
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "look " + url + " now");
        var linked = await InboundAsync(bob, aliceAci, m => m.LinkPreview is not null, "link preview");
        Assert.Equal((url, "Whales & more", "All about whales"), (linked.LinkPreview!.Url, linked.LinkPreview.Title, linked.LinkPreview.Description));
        Assert.Equal(image, File.ReadAllBytes(linked.LinkPreview.ImagePath!));
    }

    /// <summary>本机随机端口上的一个网页（/page）和它的图片（/whale.png）。</summary>
    private static HttpListener ServePage(string html, byte[] image, out string url)
    {
        // Binding a probe listener to port 0 makes the OS choose a free port. The probe is then
        // stopped so HttpListener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        url = $"http://127.0.0.1:{port}/page";
        // The serving loop runs in the background. Only /whale.png returns the image; every other
        // path returns the HTML.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var bytes = context.Request.Url!.AbsolutePath == "/whale.png" ? image : Encoding.UTF8.GetBytes(html);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        // The caller disposes the listener through its using declaration, which stops the loop.
        return listener;
    }

    [Fact]
    public async Task Poll_PeerVoteIsCounted_EndedPollTakesNoVotes()
    {
        var (alice, aliceAci, bob, bobAci) = await PairAsync();
        // A poll with a single option is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => alice.Client.SendPollCreateAsync(bobAci, bobAci, "Lunch?", ["pizza"], false));
        // The question is trimmed, and the blank option is dropped, leaving three options. Vote
        // indexes refer to this cleaned list.
        var poll = await alice.Client.SendPollCreateAsync(bobAci, bobAci, " Lunch? ", ["pizza", " ", "sushi", "tacos"], false);
        Assert.Equal(["pizza", "sushi", "tacos"], poll.Poll!.Options);

        var inbound = await InboundAsync(bob, aliceAci, m => m.Poll is not null, "poll");
        Assert.Equal("Lunch?", inbound.Poll!.Question);
        // Bob votes for index 2 and then for index 1. The second vote replaces the first, and its
        // VoteCount of 2 is what marks it as the later vote.
        await bob.Client.SendPollVoteAsync(aliceAci, inbound.Id, [2]);
        await bob.Client.SendPollVoteAsync(aliceAci, inbound.Id, [1]);
        var counted = await InboundAsync(alice, bobAci, m => m.Id == poll.Id && m.Poll!.Votes.Any(v => v.VoteCount == 2), "bob's second vote");
        // After the replacement only "sushi" at index 1 holds a vote, so the tallies are 0, 1 and
        // 0.
        Assert.Equal((0, 1, 0), (PollMath.Tally(counted.Poll!, 0), PollMath.Tally(counted.Poll!, 1), PollMath.Tally(counted.Poll!, 2)));

        await alice.Client.SendPollTerminateAsync(bobAci, poll.Id);
        await InboundAsync(bob, aliceAci, m => m.Id == inbound.Id && m.Poll!.IsTerminated, "poll ended");
        // Once the poll has ended, a new vote throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.Client.SendPollVoteAsync(aliceAci, inbound.Id, [0]));
    }

    [Fact]
    public async Task SharedContactAndSticker_FromAnInstalledPackOnTheStickerCdn()
    {
        // 贴纸包只从 official 类的服务器下载（StickerPackHandler），替身按 official 跑
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (alice, aliceAci, _) = await accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await accounts.RegisterAsync("bob");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hello bob");
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hi");
        // Alice's history must show both the sent and the received message before the test
        // continues.
        await WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), list => list.Count == 2, "bob's reply");

        // 贴纸包由发布者放到替身的贴纸 CDN（密文按包密钥加密）
        var art = new[] { RandomNumberGenerator.GetBytes(400), RandomNumberGenerator.GetBytes(500) };
        async Task<string> InstallAsync(string title)
        {
            var packId = RandomNumberGenerator.GetBytes(16);
            var packKey = RandomNumberGenerator.GetBytes(32);
            var packHex = Convert.ToHexString(packId).ToLowerInvariant();
            var manifest = new StickerPackManifest { Title = title, Author = "alice", Cover = 1 };
            manifest.Stickers.Add(new StickerPackManifest.Types.Sticker { Id = 0, Emoji = "😺", ContentType = "image/webp" });
            manifest.Stickers.Add(new StickerPackManifest.Types.Sticker { Id = 1, Emoji = "😸", ContentType = "image/webp" });
            var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, packKey, 64, new byte[32], Encoding.ASCII.GetBytes("Sticker Pack"));
            using (var http = new HttpClient())
            {
                (await http.PutAsync($"{SignalStandIn.Url}/stickers/{packHex}/manifest.proto", new ByteArrayContent(AttachmentCipher.Seal(manifest.ToByteArray(), keys)))).EnsureSuccessStatusCode();
                for (var i = 0; i < art.Length; i++)
                    (await http.PutAsync($"{SignalStandIn.Url}/stickers/{packHex}/full/{i}", new ByteArrayContent(AttachmentCipher.Seal(art[i], keys)))).EnsureSuccessStatusCode();
            }
            // The pack id is passed as lowercase hex and the key as the uppercase hex that
            // Convert.ToHexString produces.
            var pack = await alice.Client.InstallStickerPackAsync(packHex, Convert.ToHexString(packKey));
            Assert.Equal((title, 2), (pack.Title, pack.Stickers.Count));
            return packHex;
        }
        var cats = await InstallAsync("Cats");
        var dogs = await InstallAsync("Dogs");
        // 新装的排在最前；上移 Cats 与 Dogs 换位，再上移已到顶不动
        Assert.Equal([dogs, cats], (await alice.Client.ListStickerPacksAsync()).Select(p => p.PackId));
        await alice.Client.MoveStickerPackAsync(cats, -1);
        // The first move up swaps Cats with Dogs; the second finds Cats already at the top and
        // changes nothing.
        await alice.Client.MoveStickerPackAsync(cats, -1);
        Assert.Equal([cats, dogs], (await alice.Client.ListStickerPacksAsync()).Select(p => p.PackId));
        await alice.Client.SendStickerMessageAsync(bobAci, bobAci, cats, 1);
        var sticker = await InboundAsync(bob, aliceAci, m => m.Attachments?.Any(a => a.IsSticker) == true, "sticker");
        var received = sticker.Attachments!.Single();
        Assert.Equal((cats, 1), (received.StickerPackId, received.StickerId));
        // Sticker id 1 has to resolve to the second uploaded image.
        Assert.Equal(art[1], File.ReadAllBytes(received.LocalPath));

        // 自己的名片带号码；只知道 ACI、没名字没号码的联系人分享不了
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.Client.SendContactMessageAsync(bobAci, bobAci, bobAci));
        await alice.Client.SendContactMessageAsync(bobAci, bobAci, aliceAci);
        var card = await InboundAsync(bob, aliceAci, m => m.SharedContact is not null, "shared contact");
        var number = (await alice.Client.GetAccountStatusAsync()).Number;
        // Alice's own card carries her number both as the number and as the display name.
        Assert.Equal((number, number), (card.SharedContact!.Number, card.SharedContact.DisplayName));
    }

    [Fact]
    public async Task Search_InOneConversationAndAll_AndGifSearchWithRecents()
    {
        var (alice, aliceAci, bob, bobAci) = await PairAsync();
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "the blue whale");
        await alice.Client.SendTextMessageAsync(aliceAci, aliceAci, "a blue note to self");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "red fox");
        // Search within bob's conversation skips the matching note-to-self.
        Assert.Equal(["the blue whale"], (await alice.Client.SearchMessagesAsync(bobAci, "blue")).Select(m => m.Body));
        // Searching all conversations ignores case, so "BLUE" matches both messages that contain
        // "blue".
        Assert.Equal(2, (await alice.Client.SearchAllMessagesAsync("BLUE")).Count);
        Assert.Empty(await alice.Client.SearchAllMessagesAsync("green"));

        var gif = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0 };
        using (var http = new HttpClient())
            (await http.PutAsync(SignalStandIn.Url + "/gifs/dancing-cat.gif", new ByteArrayContent(gif))).EnsureSuccessStatusCode();
        // The uploaded file name contains "cat", so searching for "cat" returns exactly that one
        // hit.
        var hit = Assert.Single(await bob.Client.SearchGifsAsync("cat"));
        Assert.Equal(gif, await bob.Client.DownloadGifAsync(hit.DownloadUrl));
        await bob.Client.RememberRecentGifAsync(hit);
        // Remembering the same GIF twice still leaves a single recent entry, and an empty query
        // returns it flagged IsRecent.
        await bob.Client.RememberRecentGifAsync(hit);
        var recent = Assert.Single(await bob.Client.SearchGifsAsync(""));
        Assert.True(recent.IsRecent);
    }
}
