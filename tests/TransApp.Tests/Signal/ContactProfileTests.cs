/*
 * Tests that profile, username, safety-number and contact data produced on one account's client
 * reach another account on the test server, and that contacts with numbers reach a linked device
 * or come from a directory lookup. Each test registers fresh accounts through the shared _accounts
 * helper. Delivery and sync happen in the background, so every check of the other account's state
 * goes through SignalTestAccounts.WaitForAsync, which polls until the predicate holds.
 */
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 联系人、资料与用户名：两个账号在服务器替身上，由客户端算出（资料加密、用户名哈希与链接、安全码）
public class ContactProfileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own accounts
    /// helper, and Dispose runs after each test.
    /// </summary>
    private readonly SignalTestAccounts _accounts = new();

    public void Dispose() => _accounts.Dispose();

    [Fact]
    public async Task ProfileUsernameAndSafetyNumber_ReachThePeer()
    {
        var (alice, aliceAci, _) = await _accounts.RegisterAsync("alice");
        var (bob, bobAci, _) = await _accounts.RegisterAsync("bob");
        // The two texts open a conversation in both directions before the profile steps. Bob's
        // wait expects 1 message, alice's "hi". Alice's wait expects 2: her own "hi" plus bob's
        // reply.
        await alice.Client.SendTextMessageAsync(bobAci, bobAci, "hi");
        await SignalTestAccounts.WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), l => l.Count == 1, "bob gets alice's text");
        await bob.Client.SendTextMessageAsync(aliceAci, aliceAci, "hello");
        await SignalTestAccounts.WaitForAsync(() => alice.Client.GetMessagesAsync(bobAci), l => l.Count == 2, "alice gets bob's reply");

        // 资料：alice 的新名字与简介经资料密钥加密存到服务器，bob 取回解开
        await alice.Client.UpdateOwnProfileAsync("Alice Liddell", "down the rabbit hole");
        Assert.Equal("Alice Liddell", (await alice.Client.GetOwnProfileAsync()).Name);
        // Each poll re-syncs bob's contacts before reading the about text, so a sync that runs
        // before alice's update is visible is simply retried.
        await SignalTestAccounts.WaitForAsync(async () =>
        {
            await bob.Client.SyncContactsFromStorageAsync();
            return await bob.Client.GetContactAboutAsync(aliceAci);
        }, about => about == "down the rabbit hole", "bob sees alice's about");
        // Before any nickname is set, the conversation title is expected to fall back to alice's
        // profile name.
        Assert.Equal("Alice Liddell", (await bob.Client.ListConversationsAsync()).Single(c => c.Id == aliceAci).Title);

        // 备注名盖过资料名；备注只在本机
        await bob.Client.SetContactNicknameAsync(aliceAci, "Ally");
        await bob.Client.SetContactNoteAsync(aliceAci, "met at the tea party");
        Assert.Equal("Ally", (await bob.Client.ListConversationsAsync()).Single(c => c.Id == aliceAci).Title);
        Assert.Equal("met at the tea party", await bob.Client.GetContactNoteAsync(aliceAci));

        // 用户名：只给昵称时配上数字；bob 按用户名与按链接都找到 alice
        await Assert.ThrowsAsync<ArgumentException>(() => alice.Client.SetOwnUsernameAsync("9lives"));
        var username = await alice.Client.SetOwnUsernameAsync("alice_l");
        Assert.Matches(@"^alice_l\.\d\d$", username);
        // Lookup accepts the username with a leading "@". The next assertion expects bob's contact
        // for alice to then carry that username.
        Assert.Equal(aliceAci, (await bob.Client.LookupUsernameAsync("@" + username)).ServiceId);
        Assert.Equal(username, await bob.Client.GetContactUsernameAsync(aliceAci));
        // A username already held by another account cannot be claimed, and the client is expected
        // to raise InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.Client.SetOwnUsernameAsync(username));
        var link = await alice.Client.GetOwnUsernameLinkAsync();
        // 粘贴时折了行的链接也认
        Assert.Equal(aliceAci, (await bob.Client.LookupUsernameAsync(link.Insert(40, "\n"))).ServiceId);
        // After a reset, the old link is expected to fail with the server's 404 surfaced as
        // SignalApiException, while the same username still resolves through the new link.
        var newLink = await alice.Client.ResetOwnUsernameLinkAsync();
        Assert.NotEqual(link, newLink);
        Assert.Equal(404, (await Assert.ThrowsAsync<SignalApiException>(() => bob.Client.LookupUsernameAsync(link))).StatusCode);
        Assert.Equal(username, (await bob.Client.LookupUsernameAsync(newLink)).Username);

        // 安全码：两边各自算，结果相同；验证后标为已验证
        var aliceSees = await alice.Client.GetSafetyNumberAsync(bobAci);
        var bobSees = await bob.Client.GetSafetyNumberAsync(aliceAci);
        Assert.Equal(60, aliceSees.DisplayString.Length);
        Assert.Equal(aliceSees.DisplayString, bobSees.DisplayString);
        // Trust starts unverified even after messages were exchanged, and becomes verified after
        // MarkIdentityVerifiedAsync.
        Assert.False((await bob.Client.GetIdentityTrustAsync(aliceAci)).Verified);
        await bob.Client.MarkIdentityVerifiedAsync(aliceAci);
        Assert.True((await bob.Client.GetIdentityTrustAsync(aliceAci)).Verified);

        // After deletion, a lookup by username is expected to throw KeyNotFoundException. This
        // differs from the stale-link lookup above, which surfaced a 404 SignalApiException.
        await alice.Client.DeleteOwnUsernameAsync();
        await Assert.ThrowsAsync<KeyNotFoundException>(() => bob.Client.LookupUsernameAsync(username));
    }

    // 通讯录同步：主设备把联系人（含号码）发给关联的笔记本，两边都能按号码找到 bob
    [Fact]
    public async Task ContactSync_BringsNumbersToTheLinkedDevice_ForPhoneLookup()
    {
        var (alice, _, _) = await _accounts.RegisterAsync("alice");
        var (_, bobAci, bobNumber) = await _accounts.RegisterAsync("bob");
        // Alice records bob's ACI, number and the name "Bob" as a contact, and a phone lookup is
        // then expected to return that ACI.
        await alice.Client.UpsertContactAsync(new ContactInfo(bobAci, bobNumber, "Bob", ""));
        Assert.Equal(bobAci, (await alice.Client.LookupPhoneAsync(bobNumber)).ServiceId);

        // The laptop is a separate app instance: it asks for a provisioning URL, alice approves it
        // with ProvisionAsync, the test waits until it reports registered, and only then does it
        // connect, so it is online before alice sends the contact sync.
        var laptop = _accounts.Open("alice-laptop");
        var qr = await laptop.Client.StartProvisioningAsync("laptop");
        await _accounts.ProvisionAsync(qr.Url, "alice");
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.GetAccountStatusAsync(), s => s.IsRegistered, "linked laptop");
        await laptop.Client.ConnectAsync();

        await alice.Client.SyncContactsFromStorageAsync();
        // Polls the laptop's contact list until an entry with bob's number appears, then checks
        // that both phone lookup and the conversation title use the synced data.
        await SignalTestAccounts.WaitForAsync(() => laptop.Client.ListContactsAsync(), l => l.Any(c => c.Number == bobNumber), "the contact sync reaches the laptop");
        Assert.Equal(bobAci, (await laptop.Client.LookupPhoneAsync(bobNumber)).ServiceId);
        Assert.Equal("Bob", (await laptop.Client.ListConversationsAsync()).Single(c => c.Id == bobAci).Title);
        // "12" is not accepted as a phone number, and lookup is expected to throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => laptop.Client.LookupPhoneAsync("12"));
    }

    // 号码查找：alice 没有 bob 的任何联系人记录，经 CDSI（服务器替身的目录）拿到 bob 的 ACI 并记进联系人，就能给他发消息；
    // 没注册的号码（第二次查找带上次的令牌）找不到
    [Fact]
    public async Task PhoneLookup_OfANumberNotInTheContacts_AsksCdsi()
    {
        var (alice, aliceAci, _) = await _accounts.RegisterAsync("alice");
        var (bob, bobAci, bobNumber) = await _accounts.RegisterAsync("bob");
        // Precondition: alice holds no contact with bob's number before the lookup.
        Assert.DoesNotContain(await alice.Client.ListContactsAsync(), c => c.Number == bobNumber);

        var found = await alice.Client.LookupPhoneAsync(bobNumber);
        Assert.Equal(bobAci, found.ServiceId);
        // The lookup result is expected to be stored as a contact that pairs bob's ACI with his
        // number, which lets the following send address him.
        Assert.Contains(await alice.Client.ListContactsAsync(), c => c.ServiceId == bobAci && c.Number == bobNumber);
        await alice.Client.SendTextMessageAsync(found.ServiceId, found.ServiceId, "found you");
        await SignalTestAccounts.WaitForAsync(() => bob.Client.GetMessagesAsync(aliceAci), l => l.Any(m => m.Body == "found you"), "bob gets the text");

        // NewNumber gives a freshly generated number with no registered account, so the lookup is
        // expected to throw KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => alice.Client.LookupPhoneAsync(SignalTestAccounts.NewNumber()));
    }
}
