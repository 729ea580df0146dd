using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using Xunit;

namespace TransApp.Tests.Signal;

// 动态：alice 回复 bob 之后发给「我的动态」（她的 1:1 会话）与分发列表，bob 看、回复、回应；alice 看到 bob 看过，删掉后 bob 那边也没了
public class StoryTests : IDisposable
{
    /// <summary>
    /// Used only by the first test; the group test builds its own helper with the Official profile.
    /// </summary>
    private readonly SignalTestAccounts _accounts = new();

    public void Dispose() => _accounts.Dispose();

    [Fact]
    public async Task TextAndImageStories_AreViewedRepliedReactedAndDeleted()
    {
        var (alice, aliceAci, _) = await _accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await _accounts.RegisterAsync("bob");
        // bob 先写来，在 alice 那边是消息请求；alice 回复即接受，她的「我的动态」才发给 bob
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hi");
        // Waits until bob's chat shows at alice as a message request before she replies.
        await SignalTestAccounts.WaitForAsync(() => alice.Client.ListConversationsAsync(), l => l.Any(c => c.Id == bobAci && c.IsMessageRequest), "bob's request at alice");
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hi bob");
        // Two messages: bob's own "hi" plus alice's reply.
        await SignalTestAccounts.WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), l => l.Count == 2, "bob gets alice's reply");

        Assert.Equal(1, await alice.Client.PublishTextStoryAsync("a sunny day", textStyle: StoryTextStyle.Bold, background: 2));
        // The text story is bob's only story at this point, so Count == 1 identifies it.
        var story = (await SignalTestAccounts.WaitForAsync(() => bob.Client.ListStoriesAsync(), l => l.Count == 1, "bob gets the story")).Single();
        Assert.Equal(aliceAci, story.AuthorServiceId);
        // A story is addressed by its author's ACI plus its timestamp in milliseconds.
        var view = await bob.Client.OpenStoryAsync(aliceAci, story.TimestampMs);
        Assert.Equal(StoryViewKind.Text, view.Kind);
        Assert.Equal("a sunny day", view.Text);
        Assert.Equal(StoryTextStyle.Bold, view.TextStyle);

        // Relies on OpenStoryAsync above having sent a view, which makes bob appear as a viewer
        // and turns his send status to Viewed.
        var viewers = await SignalTestAccounts.WaitForAsync(() => alice.Client.ListStoryViewersAsync(aliceAci, story.TimestampMs), l => l.Count == 1, "alice sees bob as viewer");
        Assert.Equal(bobAci, viewers.Single().ViewerServiceId);
        Assert.Equal(StorySendStatus.Viewed, (await alice.Client.ListStorySendStatesAsync(aliceAci, story.TimestampMs)).Single(s => s.RecipientServiceId == bobAci).Status);

        await bob.Client.ReplyToStoryAsync(aliceAci, story.TimestampMs, "so lovely");
        await bob.Client.ReactToStoryAsync(aliceAci, story.TimestampMs, "❤️");
        // A reaction must be an emoji; plain text is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => bob.Client.ReactToStoryAsync(aliceAci, story.TimestampMs, "not an emoji"));
        // The reply and the reaction both end up in the replies list, told apart by body.
        var replies = await SignalTestAccounts.WaitForAsync(() => alice.Client.ListStoryRepliesAsync(aliceAci, story.TimestampMs),
            l => l.Any(r => r.Body == "so lovely") && l.Any(r => r.Body == "❤️"), "alice gets the reply and the reaction");
        Assert.All(replies, r => Assert.Equal(bobAci, r.SenderServiceId));

        // 分发列表：要名字；只有 bob 的列表收到图片动态，bob 下载解密出同样的字节
        await Assert.ThrowsAsync<ArgumentException>(() => alice.Client.SaveStoryDistributionListAsync("", " ", bobAci, true, false));
        // The same call with a real name succeeds, and the list holds only bob.
        var list = await alice.Client.SaveStoryDistributionListAsync("", "close friends", bobAci, true, false);
        Assert.Equal([bobAci], (await alice.Client.GetStoryDistributionListAsync(list.Id)).RecipientServiceIds);
        var image = Path.Combine(_accounts.Root.DataDirectory, "photo.png");
        // The data directory may not exist before any file is written into it, so it is created
        // first.
        Directory.CreateDirectory(_accounts.Root.DataDirectory);
        // 3000 random bytes, compared byte for byte with what bob downloads and decrypts.
        var bytes = new byte[3000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(image, bytes);
        Assert.Equal(1, await alice.Client.PublishFileStoryAsync(image, distributionListId: list.Id, caption: "look"));
        // Count 2 is the text story plus the image story; the image story is picked out by its
        // different timestamp.
        var imageStory = (await SignalTestAccounts.WaitForAsync(() => bob.Client.ListStoriesAsync(), l => l.Count == 2, "bob gets the image story"))
            .Single(s => s.TimestampMs != story.TimestampMs);
        var imageView = await bob.Client.OpenStoryAsync(aliceAci, imageStory.TimestampMs);
        Assert.Equal(StoryViewKind.Image, imageView.Kind);
        Assert.Equal("look", imageView.Caption);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(imageView.LocalPath));
        // The list is deleted only after the image story has reached bob.
        await alice.Client.DeleteStoryDistributionListAsync(list.Id);
        Assert.DoesNotContain(await alice.Client.ListStoryDistributionListsAsync(), l => l.Id == list.Id);

        // 删除：bob 那边也没了
        await alice.Client.DeleteStoryAsync(aliceAci, story.TimestampMs);
        // Waits for the text story's timestamp to vanish, not for an empty list, because the image
        // story is still there.
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListStoriesAsync(), l => l.All(s => s.TimestampMs != story.TimestampMs), "the story is deleted at bob's");
    }

    // 群动态：发给群（带 GroupContextV2，发送者密钥），成员在群下看到；回复是群消息，回到作者的回复列表
    [Fact]
    public async Task GroupStory_ReachesTheMembers_AndTheReplyComesBack()
    {
        // Its own helper with the Official profile, disposed when the test ends.
        using var accounts = new SignalTestAccounts(SignalServerProfile.Official);
        var (alice, aliceAci, _) = await accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await accounts.RegisterAsync("bob");
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hi");
        // alice must have bob's chat before she creates a group with him in it.
        await SignalTestAccounts.WaitForAsync(() => alice.Client.ListConversationsAsync(), l => l.Any(c => c.Id == bobAci), "alice has bob's chat");
        var group = await alice.Client.CreateGroupConversationAsync("Team", [bobAci]);
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id), "bob has the group");

        Assert.Equal(1, await alice.Client.PublishTextStoryAsync("team news", groupConversationId: group.Id));
        // This helper is fresh, so bob's only story is the group story.
        var story = (await SignalTestAccounts.WaitForAsync(() => bob.Client.ListStoriesAsync(), l => l.Count == 1, "bob gets the group story")).Single();
        Assert.True(story.IsGroup);
        Assert.Equal(group.Id, story.ConversationId);
        await bob.Client.ReplyToStoryAsync(aliceAci, story.TimestampMs, "good news indeed");
        var reply = await SignalTestAccounts.WaitForAsync(() => alice.Client.ListStoryRepliesAsync(aliceAci, story.TimestampMs), l => l.Count == 1, "the reply reaches alice");
        Assert.Equal(bobAci, reply.Single().SenderServiceId);
        // The reply carries the group's conversation id, not the 1:1 chat's id.
        Assert.Equal(group.Id, reply.Single().ConversationId);
    }
}
