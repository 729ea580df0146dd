/*
 * Handles contacts on the client: listing and saving contact records, syncing them from the
 * storage service, sending the address book to linked devices, looking up accounts by username or
 * phone number, nicknames and notes, safety numbers and identity verification. Public methods
 * first wait on EnsureReadyAsync or RequireAccountAsync. Per-conversation methods then turn the
 * conversation id into the other party's service id through ContactServiceIdAsync before reading
 * or writing the store. Nickname, note and verification changes end by pushing conversation
 * attributes through AfterStoragePushAsync. Both lookups write what they find into the contact
 * store, so later reads and lookups can reuse it.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client;

/// <summary>联系人：列表、备注名与备注、用户名与号码查找、安全码与验证。改动推到存储服务。</summary>
public sealed partial class SignalClient : IContactCommands
{
    public async Task<IReadOnlyList<ContactInfo>> ListContactsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return (await _store.ListContactsAsync(cancellationToken)).Select(ToContactInfo).ToList();
    }

    /// <summary>
    /// Null number, profile name and about become empty strings, so callers always get non-null
    /// text for these three. The seventh ContactInfo argument is passed as null.
    /// </summary>
    private static ContactInfo ToContactInfo(ContactRecord c) =>
        new(c.ServiceId, c.Number ?? "", c.ProfileName ?? "", c.About ?? "", c.AvatarPath, c.Nickname, null, c.Username);

    public async Task UpsertContactAsync(ContactInfo contact, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // This is the reverse of ToContactInfo: blank or whitespace-only number, profile name and
        // about are stored as null. An empty string read back from ListContactsAsync therefore
        // round-trips to null. Avatar path, nickname and username are stored exactly as given.
        await _store.UpsertContactAsync(new ContactRecord
        {
            ServiceId = contact.ServiceId,
            Number = string.IsNullOrWhiteSpace(contact.Number) ? null : contact.Number,
            ProfileName = string.IsNullOrWhiteSpace(contact.ProfileName) ? null : contact.ProfileName,
            About = string.IsNullOrWhiteSpace(contact.About) ? null : contact.About,
            AvatarPath = contact.AvatarPath,
            Nickname = contact.Nickname,
            Username = contact.Username,
        }, cancellationToken);
    }

    /// <summary>
    /// 有主密钥时从存储服务同步联系人，再按资料密钥重取每个联系人的资料。
    /// 主设备再把通讯录（ContactDetails 流，加密上传成附件）发给自己的其它设备，由它们的 ContactsSyncHandler 并入。
    /// </summary>
    public async Task SyncContactsFromStorageAsync(CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // The storage sync only runs when the master key is exactly 32 bytes. Otherwise it is
        // skipped, but profiles are still refreshed on the next line.
        if (account.MasterKey is { Length: 32 } masterKey)
            await _socket.SyncStorageAsync(masterKey, ct);
        await _socket.RefreshProfilesAsync(ct);
        // Only device 1 builds and sends the contact list. Any other device returns here after the
        // refresh.
        if (account.DeviceId != 1)
            return;

        using var stream = new MemoryStream();
        foreach (var contact in await _store.ListContactsAsync(ct))
        {
            // Skips records whose service id does not parse as a GUID, and the account's own ACI,
            // compared case-insensitively.
            if (!Guid.TryParse(contact.ServiceId, out _) || string.Equals(contact.ServiceId, account.Aci, StringComparison.OrdinalIgnoreCase))
                continue;
            var details = new ContactDetails { Aci = contact.ServiceId };
            if (!string.IsNullOrWhiteSpace(contact.Number)) details.Number = contact.Number;
            if (!string.IsNullOrWhiteSpace(contact.ProfileName)) details.Name = contact.ProfileName;
            // Each ContactDetails is written length-delimited, so the stream is a plain sequence
            // of messages. Number and name are only set when non-blank. If no record qualifies,
            // the stream is empty, and an empty blob is still encrypted, uploaded and announced.
            details.WriteDelimitedTo(stream);
        }
        // Only the ciphertext is uploaded. Key material, digest and plaintext length travel in the
        // pointer, so the receiving devices can download, check and decrypt the blob.
        var encrypted = AttachmentCipher.Encrypt(stream.ToArray());
        var uploaded = await _rest.UploadAttachmentAsync(encrypted.Ciphertext, ct);
        var blob = new AttachmentPointer
        {
            CdnKey = uploaded.CdnKey,
            CdnNumber = uploaded.CdnNumber,
            ContentType = "application/octet-stream",
            Key = ByteString.CopyFrom(encrypted.KeyMaterial),
            Size = encrypted.PlaintextLength,
            Digest = ByteString.CopyFrom(encrypted.Digest),
        };
        // The blob goes to the account's own ACI as a sync message marked Complete, stamped with
        // the current Unix time in milliseconds.
        await SendSyncAsync(account.Aci, new SyncMessage { Contacts = new SyncMessage.Types.Contacts { Blob = blob, Complete = true } },
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }

    /// <summary>按用户名（或 signal.me 的用户名链接）查：哈希问服务器，找到的 ACI 记进联系人。</summary>
    public async Task<DirectoryLookup> LookupUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        // Trims whitespace and every leading '@', so " @@name " becomes "name".
        var name = username.Trim().TrimStart('@');
        // For a username link, the encrypted value is fetched by its handle and decrypted with the
        // entropy taken from the link. A missing value is passed as an empty string, and a failed
        // decryption throws.
        if (UsernameHash.TryParseLink(name, out var entropy, out var handle))
        {
            var link = await _rest.LookupUsernameLinkAsync(handle, cancellationToken);
            name = UsernameHash.TryDecryptFromLink(entropy, UsernameLinkUrl.FromWebSafeBase64(link.UsernameLinkEncryptedValue ?? ""))
                ?? throw new InvalidOperationException("用户名链接无法解开。");
        }
        // Validation runs on both typed and link-decrypted names. The validator's message becomes
        // the ArgumentException text.
        if (UsernameHash.Validate(name) is { } error)
            throw new ArgumentException(error, nameof(username));

        AccountIdentifierResponse found;
        try
        {
            // Only the hash of the name is sent. A 404 becomes KeyNotFoundException; any other API
            // error propagates unchanged.
            found = await _rest.LookupUsernameHashAsync(UsernameHash.Hash(name), cancellationToken);
        }
        catch (SignalApiException ex) when (ex.StatusCode == 404)
        {
            throw new KeyNotFoundException("没有这个用户名：" + name);
        }
        // The returned UUID is lowercased and used as the contact key. The number in the result is
        // whatever the store already holds for that ACI, or null.
        var aci = found.Uuid!.ToLowerInvariant();
        await _store.SetContactUsernameAsync(aci, name, cancellationToken);
        return new DirectoryLookup(aci, name, (await _store.GetContactAsync(aci, cancellationToken))?.Number);
    }

    /// <summary>按号码查：先看已知的联系人（联系人同步、存储服务带来的号码）；没有时问 CDSI（凭证取自聊天服务器），
    /// 令牌与查过的号码存下供下次增量查询，找到的账号记进联系人。</summary>
    public async Task<DirectoryLookup> LookupPhoneAsync(string e164, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        await RequireAccountAsync(ct);
        // The number is parsed and re-formatted, so the store lookup and the CDSI entry match
        // below compare the same canonical E.164 text.
        if (!CdsiNative.TryParseE164(e164, out var value))
            throw new ArgumentException("号码格式不对：" + e164, nameof(e164));
        var number = CdsiNative.FormatE164(value);
        // The first stored contact with exactly this number and a GUID service id wins. A hit
        // returns without any network call.
        var contact = (await _store.ListContactsAsync(ct))
            .FirstOrDefault(c => c.Number == number && Guid.TryParse(c.ServiceId, out _));
        if (contact is not null)
            return new DirectoryLookup(contact.ServiceId, contact.Username, number);

        // CDSI credentials come from the chat server. The saved token and earlier numbers, both
        // null on a first lookup, are passed along for an incremental query.
        var auth = await _rest.GetDirectoryAuthAsync(ct);
        var state = await _store.LoadCdsiLookupStateAsync(ct);
        var environment = _options.Profile == SignalServerProfile.Staging ? CdsiNative.EnvironmentStaging : CdsiNative.EnvironmentProduction;
        var result = await CdsiNative.LookupAsync(environment, _options.UserAgent, auth.Username, auth.Password,
            [number], state?.PreviousE164s, state?.Token, ct);
        // State is saved before the result is checked, so a miss still updates it. The number list
        // is the earlier list plus this number, deduplicated: earlier [A], looking up B saves [A,
        // B]; looking up A again keeps [A, B].
        await _store.SaveCdsiLookupStateAsync(result.Token, (state?.PreviousE164s ?? []).Append(number).Distinct().ToList(), ct);
        var entry = result.Entries.FirstOrDefault(e => e.E164 == number);
        // FromCdsi picks a service id from the entry's ACI and PNI. A null result, including when
        // no entry matches the number, means no account.
        var serviceId = PhoneDirectoryId.FromCdsi(entry?.Aci, entry?.Pni)
            ?? throw new KeyNotFoundException("没有用这个号码的 Signal 账号：" + number);
        await _store.UpsertContactAsync(new ContactRecord { ServiceId = serviceId, Number = number }, ct);
        return new DirectoryLookup(serviceId, (await _store.GetContactAsync(serviceId, ct))?.Username, number);
    }

    public async Task SetContactNicknameAsync(string conversationId, string? nickname, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        await EnsureReadyAsync(ct);
        var serviceId = await ContactServiceIdAsync(conversationId, ct);
        // A blank nickname clears it (null); any other value is trimmed.
        var value = string.IsNullOrWhiteSpace(nickname) ? null : nickname.Trim();
        await _store.SetContactNicknameAsync(serviceId, value!, ct);
        if (await _store.GetConversationAsync(conversationId, ct) is { } conversation)
        {
            var contact = await _store.GetContactAsync(serviceId, ct);
            // Title fallback order is nickname, profile name, number, then the existing title. For
            // example, clearing the nickname of a contact whose profile name is "Ann" sets the
            // title to "Ann".
            var updated = conversation with { Title = value ?? contact?.ProfileName ?? contact?.Number ?? conversation.Title };
            await _store.UpsertConversationAsync(updated, ct);
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(updated), ct);
        }
        // The local change is written first; the attribute push for the conversation follows it.
        await AfterStoragePushAsync(() => _socket.PushConversationAttributesAsync(conversationId, ct), ct);
    }

    public async Task<string?> GetContactNicknameAsync(string conversationId, CancellationToken cancellationToken = default) =>
        (await ContactAsync(conversationId, cancellationToken))?.Nickname;

    public async Task SetContactNoteAsync(string conversationId, string? note, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var serviceId = await ContactServiceIdAsync(conversationId, cancellationToken);
        // As with nicknames, a blank note is stored as null and any other note is trimmed.
        await _store.SetContactNoteAsync(serviceId, string.IsNullOrWhiteSpace(note) ? null! : note.Trim(), cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushConversationAttributesAsync(conversationId, cancellationToken), cancellationToken);
    }

    public async Task<string?> GetContactNoteAsync(string conversationId, CancellationToken cancellationToken = default) =>
        (await ContactAsync(conversationId, cancellationToken))?.Note;

    public async Task<string?> GetContactAboutAsync(string conversationId, CancellationToken cancellationToken = default) =>
        (await ContactAsync(conversationId, cancellationToken))?.About;

    public async Task<string?> GetContactUsernameAsync(string conversationId, CancellationToken cancellationToken = default) =>
        (await ContactAsync(conversationId, cancellationToken))?.Username;

    /// <summary>安全码：双方 ACI 与身份公钥经 FingerprintNative 算出，两边得到同一串 60 位数字。</summary>
    public async Task<SafetyNumber> GetSafetyNumberAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var serviceId = await ContactServiceIdAsync(conversationId, cancellationToken);
        var remoteKey = await _store.LoadIdentityAsync(serviceId, cancellationToken);
        // A stored identity key for the other party is required; an empty key counts as missing.
        if (remoteKey is not { Length: > 0 })
            throw new InvalidOperationException("还没有对方的身份密钥（先互发一条消息）。");
        // Each ACI is converted to its 16 big-endian GUID bytes. The own ACI and identity key go
        // in the local slots, the contact's in the remote slots. Guid.Parse throws if the resolved
        // service id is not a GUID.
        var fingerprint = FingerprintNative.TryCreate(
            Guid.Parse(account.Aci).ToByteArray(true), account.AciIdentityPublicKey,
            Guid.Parse(serviceId).ToByteArray(true), remoteKey)
            ?? throw new InvalidOperationException("无法计算安全码。");
        return new SafetyNumber(conversationId, fingerprint.DisplayString, fingerprint.ScannableEncoding);
    }

    public async Task<IdentityTrust> GetIdentityTrustAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.GetIdentityTrustAsync(await ContactServiceIdAsync(conversationId, cancellationToken), cancellationToken);
    }

    public async Task MarkIdentityVerifiedAsync(string conversationId, bool verified = true, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var serviceId = await ContactServiceIdAsync(conversationId, cancellationToken);
        // The identity key must exist even when verified is false, that is, when the mark is being
        // cleared.
        if ((await _store.LoadIdentityAsync(serviceId, cancellationToken)) is not { Length: > 0 })
            throw new InvalidOperationException("还没有对方的身份密钥，无法验证。");
        await _store.MarkIdentityVerifiedAsync(serviceId, verified, cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushConversationAttributesAsync(conversationId, cancellationToken), cancellationToken);
    }

    /// <summary>1:1 会话的对方；没有会话时会话号就是对方的服务号。</summary>
    private async Task<string> ContactServiceIdAsync(string conversationId, CancellationToken ct)
    {
        // Group conversations are rejected. An unknown conversation id, or a conversation with no
        // ServiceId, falls back to the id itself.
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        if (conversation is { IsGroup: true })
            throw new InvalidOperationException("群组没有联系人资料。");
        return conversation?.ServiceId ?? conversationId;
    }

    private async Task<ContactRecord?> ContactAsync(string conversationId, CancellationToken ct)
    {
        // Shared by the nickname, note, about and username getters; returns null when no contact
        // is stored for the resolved id.
        await EnsureReadyAsync(ct);
        return await _store.GetContactAsync(await ContactServiceIdAsync(conversationId, ct), ct);
    }
}
