/*
 * Drives groups-v2 flows end to end between test accounts that register or link clients through a
 * shared SignalTestAccounts fixture on the Official server profile. In each test one client
 * changes the group or sends to it, and the others are polled until the change shows up. Polling
 * goes through SignalTestAccounts.WaitForAsync, which takes a fetch delegate, a predicate and a
 * label and returns the fetched value that passed. Some tests also check local-only effects, such
 * as a delete that stays on one device or a member list edited straight in the store. The fixture
 * is disposed after each test.
 */
using System.Security.Cryptography;
using SignalCpf;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 群（groups v2）在服务器替身上：建群、邀请链接加入、改群名与描述、成员与管理员、访问控制、发送者密钥的群消息、退群。
// 群功能只在 official/staging profile 下开（地址仍是 SIGNAL_SERVER_URL 指向的替身）。
public class GroupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets its own
    /// fixture and accounts.
    /// </summary>
    private readonly SignalTestAccounts _accounts = new(SignalServerProfile.Official);

    public void Dispose() => _accounts.Dispose();

    /// <summary>
    /// Reading t.Result inside the continuation rethrows a failed details call as an
    /// AggregateException, which faults the returned task.
    /// </summary>
    private static Task<IReadOnlyList<SignalCpf.Core.Models.GroupMemberInfo>> MembersAsync(SignalCpfApp app, string groupId) =>
        app.Client.GetGroupDetailsAsync(groupId).ContinueWith(t => t.Result.Members);

    // alice 建群拉进 bob，等 bob 也有了这个群
    private async Task<(SignalCpfApp Alice, SignalCpfApp Bob, SignalCpf.Core.Models.Conversation Group)> AliceAndBobGroupAsync()
    {
        // The first name is the group's creator; only bob's ACI is kept, because group creation
        // takes member service IDs.
        var members = await _accounts.KnownToFirstAsync("alice", "bob");
        var ((alice, _), (bob, bobAci)) = (members[0], members[1]);
        var group = await alice.Client.CreateGroupConversationAsync("Club", [bobAci]);
        // Matching on the title as well as the id confirms bob holds the group's name, not only
        // its id.
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Club"), "bob has the group");
        return (alice, bob, group);
    }

    /// <summary>
    /// The poll ends as soon as any message matches; Single then also fails the test if more than
    /// one message matches.
    /// </summary>
    private static async Task<SignalCpf.Core.Models.ChatMessage> WaitForMessageAsync(SignalCpfApp app, string groupId, Func<SignalCpf.Core.Models.ChatMessage, bool> match, string what) =>
        (await SignalTestAccounts.WaitForAsync(() => app.Client.GetMessagesAsync(groupId), l => l.Any(match), what)).Single(match);

    [Fact]
    public async Task AdminDelete_RemovesAMembersMessageForEveryone_ANonAdminsDeleteStaysLocal()
    {
        var (alice, bob, group) = await AliceAndBobGroupAsync();
        var oops = await bob.Client.SendTextMessageAsync(group.Id, group.ServiceId, "oops");
        var atAlice = await WaitForMessageAsync(alice, group.Id, m => m.Body == "oops", "bob's text at alice");
        // alice, the creator, deletes bob's message; the wait below shows the delete reached bob's
        // own copy and was not only local.
        await alice.Client.DeleteMessageAsync(group.Id, atAlice.Id);
        var deleted = await WaitForMessageAsync(bob, group.Id, m => m.Id == oops.Id && m.IsDeleted, "the admin delete at bob");
        // The admin's name on the deleted message marks it as an admin delete rather than the
        // sender's own.
        Assert.False(string.IsNullOrEmpty(deleted.DeletedByAdminName));

        // bob 不是管理员：他删 alice 的消息只删在自己这里；他之后的消息到了 alice，她的那条还在
        await alice.Client.SendTextMessageAsync(group.Id, group.ServiceId, "keep");
        await bob.Client.DeleteMessageAsync(group.Id, (await WaitForMessageAsync(bob, group.Id, m => m.Body == "keep", "alice's text at bob")).Id);
        // bob's next text works as a marker: once it is at alice, the check below does not run
        // before bob's earlier delete could have arrived.
        await bob.Client.SendTextMessageAsync(group.Id, group.ServiceId, "after");
        await WaitForMessageAsync(alice, group.Id, m => m.Body == "after", "bob's next text");
        Assert.False((await alice.Client.GetMessagesAsync(group.Id)).Single(m => m.Body == "keep").IsDeleted);

        // bob 自己的名单把他记成管理员：他的删除作为管理员删除发出，alice 那边他不是管理员，消息还在
        using (var bobStore = new SqliteMessageStore(Path.Combine(_accounts.Root.DataDirectory, "instances", "bob")))
            await bobStore.ReplaceGroupMembersAsync(group.Id, [.. (await bobStore.ListGroupMembersDetailedAsync(group.Id)).Select(m => m with { IsAdministrator = true })],
                await bobStore.GetGroupRevisionAsync(group.Id));
        // The store rewrite above keeps the stored revision and sends nothing, so only bob's local
        // list marks every member an admin; alice's side is left as it was.
        await alice.Client.SendTextMessageAsync(group.Id, group.ServiceId, "mine");
        await bob.Client.DeleteMessageAsync(group.Id, (await WaitForMessageAsync(bob, group.Id, m => m.Body == "mine", "alice's second text at bob")).Id);
        await bob.Client.SendTextMessageAsync(group.Id, group.ServiceId, "after admin delete");
        await WaitForMessageAsync(alice, group.Id, m => m.Body == "after admin delete", "bob's text after his admin delete");
        Assert.False((await alice.Client.GetMessagesAsync(group.Id)).Single(m => m.Body == "mine").IsDeleted);
    }

    // bob 在一台设备上读了群消息：已读同步让他关联的另一台设备上的这条也成为已读
    [Fact]
    public async Task GroupMessageRead_OnOneDevice_IsReadOnTheLinkedDevice()
    {
        var (alice, aliceAci, _) = await _accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await _accounts.RegisterAsync("bob");
        // The laptop is linked to bob's account, so it receives the group and bob's read state as
        // bob's second device.
        var laptop = await _accounts.LinkAsync("bob-laptop", link => _accounts.ProvisionAsync(link, "bob"));
        // bob messages alice first, and the wait below holds group creation until alice has bob's
        // chat.
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hi");
        await SignalTestAccounts.WaitForAsync(() => alice.Client.ListConversationsAsync(), l => l.Any(c => c.Id == bobAci), "alice has bob's chat");
        var group = await alice.Client.CreateGroupConversationAsync("Club", [bobAci]);
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id), "bob's laptop has the group");
        await alice.Client.SendTextMessageAsync(group.Id, group.ServiceId, "seen?");
        var atBob = await WaitForMessageAsync(bob, group.Id, m => m.Body == "seen?", "the group text at bob");
        // Both devices hold the message before the receipt goes out, so the read state has a
        // message on the laptop to land on.
        await WaitForMessageAsync(laptop, group.Id, m => m.Body == "seen?", "the group text at bob's laptop");
        // Only bob's phone sends the receipt; the laptop's status can change only through a sync
        // from that device.
        await bob.Client.SendReadReceiptAsync(group.Id, atBob.Id);
        await WaitForMessageAsync(laptop, group.Id, m => m.Body == "seen?" && m.Status == SignalCpf.Core.Models.MessageStatus.Read, "read on bob's laptop");
    }

    [Fact]
    public async Task GroupAvatar_SetByAlice_IsFetchedAndDecryptedByBob()
    {
        var (alice, bob, group) = await AliceAndBobGroupAsync();
        var image = Path.Combine(_accounts.Root.DataDirectory, "club.jpg");
        // The file holds random bytes rather than an image, and bob's decrypted copy is compared
        // with them byte for byte.
        var bytes = RandomNumberGenerator.GetBytes(700);
        await File.WriteAllBytesAsync(image, bytes);
        await alice.Client.UpdateGroupAvatarAsync(group.Id, image);
        // A non-null AvatarPath at bob means he fetched and stored the avatar; that path is the
        // file read below.
        var atBob = await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(),
            l => l.Any(c => c.Id == group.Id && c.AvatarPath is not null), "the avatar at bob");
        Assert.Equal(bytes, await File.ReadAllBytesAsync(atBob.Single(c => c.Id == group.Id).AvatarPath!));
    }

    [Fact]
    public async Task EditOfAGroupMessage_ReachesTheMember()
    {
        var (alice, bob, group) = await AliceAndBobGroupAsync();
        var sent = await alice.Client.SendTextMessageAsync(group.Id, group.ServiceId, "meet at 5");
        await WaitForMessageAsync(bob, group.Id, m => m.Body == "meet at 5", "the group text at bob");
        // The edit names the message by the id alice's send returned; bob's copy is then found by
        // its new body.
        await alice.Client.EditMessageAsync(group.Id, sent.Id, "meet at 6");
        var edited = await WaitForMessageAsync(bob, group.Id, m => m.Body == "meet at 6", "the edit at bob");
        Assert.NotNull(edited.EditedAtMs);
    }

    // 群里打的 "@名字"：候选是群成员，bob 提及 alice（他取回了 alice 的资料名）
    [Fact]
    public async Task MentionTypedInAGroup_NamesTheMember()
    {
        var (alice, bob, group) = await AliceAndBobGroupAsync();
        var aliceAci = (await alice.Client.GetAccountStatusAsync()).ServiceId;
        await alice.Client.UpdateOwnProfileAsync("Anna Berg", "");
        // bob pulls contacts from storage on each poll attempt until alice's new profile name
        // shows up in his list.
        await SignalTestAccounts.WaitForAsync(async () =>
        {
            await bob.Client.SyncContactsFromStorageAsync();
            return await bob.Client.ListContactsAsync();
        }, l => l.Any(c => c.ServiceId == aliceAci && c.ProfileName == "Anna Berg"), "bob knows alice's name");

        var sent = await bob.Client.SendTextMessageAsync(group.Id, group.ServiceId, "@Anna Berg kommst du morgen?");
        // The mention starts at offset 0, where "@Anna Berg" opens the text, and carries alice's
        // ACI.
        Assert.Equal((0, aliceAci), (Assert.Single(sent.Mentions!).Start, sent.Mentions![0].Aci));
        // Only the suffix is matched, so the wait does not depend on how the mention text appears
        // in alice's copy of the body.
        var got = await WaitForMessageAsync(alice, group.Id, m => m.Body.EndsWith(" kommst du morgen?"), "bob's mention at alice");
        Assert.Equal(aliceAci, Assert.Single(got.Mentions!).Aci);
    }

    [Fact]
    public async Task LinkedDevice_GetsItsAccountsGroupUpdates()
    {
        var (alice, _, _) = await _accounts.RegisterAsync("alice");
        var laptop = _accounts.Open("alice-laptop");
        var qr = await laptop.Client.StartProvisioningAsync("laptop");
        // alice's primary approves the laptop through the URL from StartProvisioningAsync; the
        // laptop connects only after it reports being registered.
        await _accounts.ProvisionAsync(qr.Url, "alice");
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.GetAccountStatusAsync(), s => s.IsRegistered, "linked laptop");
        await laptop.Client.ConnectAsync();

        // A group with no other members is enough here: the laptop, as alice's own device, gets
        // the creation and the later title change.
        var group = await alice.Client.CreateGroupConversationAsync("Plans", []);
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Plans"), "the new group on the laptop");
        await alice.Client.UpdateGroupTitleAsync(group.Id, "Plans 2");
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Plans 2"), "the new title on the laptop");
        // 只有群变更：不存成消息
        Assert.Empty(await laptop.Client.GetMessagesAsync(group.Id));
    }

    [Fact]
    public async Task InviteLink_PreviewJoinTitleDescription_EmptyTitleFallsBack_Leave_AndApprovalRequest()
    {
        var (alice, aliceAci, _) = await _accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await _accounts.RegisterAsync("bob");

        var group = await alice.Client.CreateGroupConversationAsync("Trip", []);
        Assert.True(group.IsGroup);
        // The link is turned on without admin approval, which the preview below reports as false.
        await alice.Client.SetGroupInviteLinkAsync(group.Id, true, false);
        var url = (await alice.Client.GetGroupDetailsAsync(group.Id)).InviteLinkUrl!;

        var preview = await bob.Client.PreviewGroupInviteLinkAsync(url);
        // Before bob joins, the preview counts only alice.
        Assert.Equal(("Trip", 1, false), (preview.Title, preview.MemberCount, preview.RequiresAdminApproval));
        // Joining returns the same conversation id that alice holds.
        var joined = await bob.Client.JoinGroupInviteLinkAsync(url);
        Assert.Equal(group.Id, joined.Id);
        await SignalTestAccounts.WaitForAsync(() => MembersAsync(alice, group.Id), m => m.Any(x => x.ServiceId == bobAci), "bob in alice's group");

        await alice.Client.UpdateGroupTitleAsync(group.Id, "Trip 2");
        await alice.Client.UpdateGroupDescriptionAsync(group.Id, "bring snacks");
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Trip 2"), "new title at bob");
        Assert.Equal("bring snacks", (await bob.Client.GetGroupDetailsAsync(group.Id)).Description);

        // 空群名不会存成空：代码把它换成 "Group"
        await alice.Client.UpdateGroupTitleAsync(group.Id, "   ");
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Group"), "fallback title at bob");

        // 重置后旧链接不能再用
        await alice.Client.ResetGroupInviteLinkAsync(group.Id);
        Assert.NotEqual(url, (await alice.Client.GetGroupDetailsAsync(group.Id)).InviteLinkUrl);
        await Assert.ThrowsAsync<SignalApiException>(() => bob.Client.PreviewGroupInviteLinkAsync(url));

        // bob removing his own ACI is how he leaves the group.
        await bob.Client.RemoveGroupMemberAsync(group.Id, bobAci);
        var left = await SignalTestAccounts.WaitForAsync(() => MembersAsync(alice, group.Id), m => m.All(x => x.ServiceId != bobAci), "bob left");
        Assert.Equal(aliceAci, Assert.Single(left).ServiceId);
        // bob's own copy of the details also drops him from the member list.
        Assert.DoesNotContain((await bob.Client.GetGroupDetailsAsync(group.Id)).Members, m => m.ServiceId == bobAci);

        // 要审批的链接：carol 加入只是申请，预览看得出她在等
        var (carol, _, _) = await _accounts.RegisterAsync("carol");
        // With the second flag now true, joins through the new link need admin approval.
        await alice.Client.SetGroupInviteLinkAsync(group.Id, true, true);
        url = (await alice.Client.GetGroupDetailsAsync(group.Id)).InviteLinkUrl!;
        Assert.True((await carol.Client.PreviewGroupInviteLinkAsync(url)).RequiresAdminApproval);
        // Carol's join only files a request: her preview then reports it pending, and alice's
        // member list still holds only alice.
        await carol.Client.JoinGroupInviteLinkAsync(url);
        Assert.True((await carol.Client.PreviewGroupInviteLinkAsync(url)).AlreadyPendingApproval);
        Assert.Single((await alice.Client.GetGroupDetailsAsync(group.Id)).Members);
    }

    [Fact]
    public async Task Members_AddAdminAccessRemove_GroupTextReachesEveryMember_LabelAndTerminate()
    {
        // KnownToFirstAsync returns (app, ACI) pairs in the order the names are given.
        var three = await _accounts.KnownToFirstAsync("alice", "bob", "carol");
        var ((alice, aliceAci), (bob, bobAci), (carol, carolAci)) = (three[0], three[1], three[2]);

        var group = await alice.Client.CreateGroupConversationAsync("Team", [bobAci]);
        await SignalTestAccounts.WaitForAsync(() => bob.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Team"), "bob has the group");
        // carol joins through a separate change after creation, not through the creation call.
        await alice.Client.AddGroupMembersAsync(group.Id, [carolAci]);
        await SignalTestAccounts.WaitForAsync(() => carol.Client.ListConversationsAsync(), l => l.Any(c => c.Id == group.Id && c.Title == "Team"), "carol was added");

        await alice.Client.SetGroupMemberAdminAsync(group.Id, bobAci, true);
        // With both flags true, changes to attributes and adding members are limited to admins,
        // which bob, now an admin, sees in his own details.
        await alice.Client.SetGroupAccessAsync(group.Id, true, true);
        var atBob = await bob.Client.GetGroupDetailsAsync(group.Id);
        Assert.True(atBob.SelfIsAdministrator && atBob.AttributesRestrictedToAdmins && atBob.AddMembersRestrictedToAdmins);
        // carol 不是管理员：改群名被服务器拒绝
        await Assert.ThrowsAsync<SignalApiException>(() => carol.Client.UpdateGroupTitleAsync(group.Id, "mine"));

        await alice.Client.SendTextMessageAsync(group.Id, group.ServiceId, "hello team");
        // Each recipient must record alice's ACI as the sender of the group text.
        foreach (var member in new[] { bob, carol })
        {
            var got = await SignalTestAccounts.WaitForAsync(() => member.Client.GetMessagesAsync(group.Id), l => l.Any(m => m.Body == "hello team"), "group text");
            Assert.Equal(aliceAci, got.Single(m => m.Body == "hello team").SenderServiceId);
        }

        // bob is an admin now, so he may remove carol; alice's list then holds alice and bob,
        // hence the count of 2.
        await bob.Client.RemoveGroupMemberAsync(group.Id, carolAci);
        var members = await SignalTestAccounts.WaitForAsync(() => MembersAsync(alice, group.Id), m => m.All(x => x.ServiceId != carolAci), "carol removed");
        Assert.Equal(2, members.Count);

        // bob sets his own label, and alice reads it at once, without a poll.
        await bob.Client.SetGroupMemberLabelAsync(group.Id, "🚀 pilot");
        Assert.Equal("🚀 pilot", (await alice.Client.GetGroupDetailsAsync(group.Id)).Members.Single(m => m.ServiceId == bobAci).Label);

        // 结束的群：成员看到它结束了，之后的改动被拒绝
        await alice.Client.TerminateGroupAsync(group.Id);
        Assert.True((await bob.Client.GetGroupDetailsAsync(group.Id)).IsTerminated);
        // After termination even an admin's title change is rejected by the server.
        await Assert.ThrowsAsync<SignalApiException>(() => bob.Client.UpdateGroupTitleAsync(group.Id, "again"));
    }
}
