/*
 * Creates a new Group v2 group on the server and records it locally. CreateAsync checks the server
 * profile, the native library, the storage URL and the account's ProfileKey and PNI. It then
 * generates a random master key, derives secret and public params from it, obtains an auth
 * credential and presentation, and builds a Group proto with an encrypted title, the caller as
 * administrator and each member that resolves. It PUTs the group, then stores the conversation and
 * member rows and emits a ConversationUpdated event. TryResolveMember maps each roster token to an
 * ACI and a 32-byte ProfileKey from the local contact list, and the group is not created when
 * members were requested but none could be added.
 */
using System.Security.Cryptography;
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client.Handlers;

/// <summary>Create a Group v2 conversation (master key + PUT /v2/groups).</summary>
internal sealed class GroupV2CreateHandler
{
    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly ClientState _state;
    /// <summary>
    /// Supplies the auth credential and the per-member presentations, both of which are built
    /// against the group secret derived in CreateAsync.
    /// </summary>
    private readonly GroupV2SyncHandler _groups;

    public GroupV2CreateHandler(SignalRestClient rest, IMessageStore messages, ClientState state, GroupV2SyncHandler groups)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
        _groups = groups;
    }

    /// <summary>
    /// Creates a group with the initial roster. Each member's presentation is built from their
    /// locally known ProfileKey; members whose profile key is not known are skipped and reported
    /// in the conversation preview.
    /// </summary>
    public async Task<Conversation> CreateAsync(string title, IReadOnlyList<string> memberServiceIds, CancellationToken ct = default)
    {
        // Fails before any key material or network work unless the options mark the server as
        // official-like and the native library is available; every later native group call needs
        // it.
        if (!_rest.Options.IsOfficialLike || !LibSignalNative.IsAvailable)
        {
            throw new InvalidOperationException("官方 Group v2 建群需要 SIGNAL_SERVER_PROFILE=official（或 staging）和 signal_ffi。");
        }

        if (string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            throw new InvalidOperationException("StorageUrl 未配置，无法建群。");
        }

        (AccountCredentials? account, _) = _state.Snapshot();
        if (account == null)
        {
            throw new InvalidOperationException("Not registered");
        }

        // The ProfileKey must be exactly 32 bytes; it is read again below as account.ProfileKey to
        // build the creator's own presentation.
        byte[]? profileKey = account.ProfileKey;
        if (profileKey == null || profileKey.Length != 32)
        {
            throw new InvalidOperationException("缺少本机 ProfileKey，无法建群。请重新扫码关联。");
        }

        if (string.IsNullOrWhiteSpace(account.Pni))
        {
            throw new InvalidOperationException("缺少 PNI，无法建群。");
        }

        // A blank or whitespace title falls back to the literal "Group"; otherwise surrounding
        // whitespace is removed, so "  Team  " becomes "Team", and this same name becomes the
        // local conversation title.
        string name = string.IsNullOrWhiteSpace(title) ? "Group" : title.Trim();
        // Only the Staging profile sets this flag, which is passed to every presentation call
        // below.
        bool staging = _rest.Options.Profile == SignalServerProfile.Staging;
        // The fresh 32-byte master key is the root of the group: the secret and public params, the
        // group id and the service id are all derived from it.
        byte[] masterKey = RandomNumberGenerator.GetBytes(32);
        byte[] secret = GroupV2Native.TryGetSecretParams(masterKey)
            ?? throw new InvalidOperationException("无法派生 GroupSecretParams");
        byte[] publicParams = GroupV2Native.TryGetPublicParams(masterKey)
            ?? throw new InvalidOperationException("无法派生 GroupPublicParams");
        // The credential is fetched for the account's ACI and PNI; a null or empty result aborts
        // before anything is sent.
        byte[]? zkGroupCredential = await _groups.GetAuthCredentialAsync(account.Aci, account.Pni, ct);
        if (zkGroupCredential == null || zkGroupCredential.Length <= 0)
        {
            throw new InvalidOperationException("拿不到群认证凭证。");
        }

        // The presentation is built from this group's secret params and the credential; it is
        // later combined with the public params into the auth header for the PUT.
        byte[]? authPresentation = GroupV2AuthNative.TryCreatePresentation(staging, secret, zkGroupCredential);
        if (authPresentation == null || authPresentation.Length <= 0)
        {
            throw new InvalidOperationException("无法创建群认证 presentation。");
        }

        // The title is wrapped in a GroupAttributeBlob and encrypted with the secret params, so
        // the Title field carries only ciphertext; paddedLengthOverride is passed as 0.
        GroupAttributeBlob blob = new() { Title = name };
        byte[] encryptedTitle = GroupV2Native.TryEncryptBlob(secret, blob.ToByteArray(), paddedLengthOverride: 0)
            ?? throw new InvalidOperationException("无法加密群名。");
        // Version 0 is the initial revision, matching the revision stored with the member rows
        // below. Attribute and membership changes require member access, and AddFromInviteLink is
        // Unsatisfiable, so the group starts with no invite-link joins.
        Group protoGroup = new()
        {
            PublicKey = ByteString.CopyFrom(publicParams),
            Title = ByteString.CopyFrom(encryptedTitle),
            Version = 0,
            AccessControl = new AccessControl
            {
                Attributes = AccessControl.Types.AccessRequired.Member,
                Members = AccessControl.Types.AccessRequired.Member,
                AddFromInviteLink = AccessControl.Types.AccessRequired.Unsatisfiable
            }
        };
        // The creator is added first and is the only Administrator; the member rows saved later
        // also flag only the creator as true.
        byte[] selfPresentation = await _groups.CreateMemberPresentationAsync(account.Aci, account.ProfileKey, secret, staging, ct);
        protoGroup.Members.Add(new Member
        {
            Role = Member.Types.Role.Administrator,
            Presentation = ByteString.CopyFrom(selfPresentation)
        });

        // Resolve roster from the local contact list. Each extra member needs their ProfileKey;
        // members without one are skipped and reported in the result summary.
        IReadOnlyList<ContactRecord> contacts = await _messages.ListContactsAsync(ct);
        // added holds ACIs whose presentation succeeded; skippedNoProfileKey holds trimmed tokens
        // that did not resolve, plus ACIs whose presentation threw.
        List<string> added = new();
        List<string> skippedNoProfileKey = new();
        foreach (string raw in memberServiceIds)
        {
            // Tokens naming the caller also land here, because TryResolveMember rejects the
            // caller's own ACI.
            if (!TryResolveMember(raw, contacts, account.Aci, out string? memberAci, out byte[]? memberProfileKey))
            {
                skippedNoProfileKey.Add(raw.Trim());
                continue;
            }

            try
            {
                // An exception for one member is caught below, so that member is listed as skipped
                // instead of failing the whole creation.
                byte[] memberPresentation = await _groups.CreateMemberPresentationAsync(
                    memberAci!, memberProfileKey, secret, staging, ct);
                protoGroup.Members.Add(new Member
                {
                    Role = Member.Types.Role.Default,
                    Presentation = ByteString.CopyFrom(memberPresentation)
                });
                added.Add(memberAci!);
            }
            catch
            {
                skippedNoProfileKey.Add(memberAci!);
            }
        }
        // Members were requested but none could be added: do not create the group.
        if (memberServiceIds.Count > 0 && added.Count == 0)
        {
            // Example: two tokens that both fail to resolve give an exception whose text ends with
            // both trimmed tokens joined by the separator. An empty memberServiceIds list skips
            // this check and creates a group containing only the creator.
            throw new InvalidOperationException(
                "无法添加成员：需要对方的 ProfileKey。" +
                "请先同步通讯录，或先和对方 1:1 聊过。" +
                (skippedNoProfileKey.Count == 0
                    ? ""
                    : " 未加入：" + string.Join("、", skippedNoProfileKey)));
        }

        // An exception from the PUT leaves the method before any local conversation or member row
        // is written.
        string groupAuth = GroupV2AuthNative.FormatStorageBasicAuth(publicParams, authPresentation);
        await _rest.PutGroupV2Async(groupAuth, protoGroup.ToByteArray(), ct);
        // Unix milliseconds, used as the conversation's timestamp.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The group id and the service id both come from the same master key, so the stored
        // conversation maps back to this group.
        string groupId = GroupV2Native.FromMasterKey(masterKey);
        string serviceId = GroupV2Native.MasterKeyServiceId(masterKey);
        // The preview carries the number of skipped entries; for example, three tokens with one
        // skipped gives the created text with a count of 1.
        string preview = skippedNoProfileKey.Count == 0
            ? "已创建群组"
            : $"已创建群组（{skippedNoProfileKey.Count} 人未加入）";
        Conversation conv = new(
            groupId,
            serviceId,
            name,
            preview,
            now,
            UnreadCount: 0,
            IsGroup: true);
        // The conversation is upserted before its member rows are replaced, and the event is
        // emitted last, after both writes complete.
        await _messages.UpsertConversationAsync(conv, ct);
        List<GroupMemberRow> members = new() { new GroupMemberRow(account.Aci, true) };
        members.AddRange(added.Select(aci => new GroupMemberRow(aci, false)));
        // The rows are the creator flagged true, followed by each added ACI flagged false, saved
        // at revision 0.
        await _messages.ReplaceGroupMembersAsync(conv.Id, members, 0, ct);
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conv), ct);
        return conv;
    }

    /// <summary>
    /// Resolves a roster token (ACI / phone / profile-name) to a member ACI and their ProfileKey from
    /// local 1:1 state. Returns false when the contact is unknown or we never captured their key.
    /// </summary>
    internal static bool TryResolveMember(
        string raw,
        IReadOnlyList<ContactRecord> contacts,
        string selfAci,
        out string? aci,
        out byte[] profileKey)
    {
        // Outputs are reset first, so every false return leaves profileKey empty; aci can still
        // hold the parsed value when a GUID token has no usable contact.
        aci = "";
        profileKey = Array.Empty<byte>();
        string token = raw.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        ContactRecord? hit = null;
        // GUID tokens are normalized to lowercase hyphenated form and matched only against
        // ServiceId; braces or uppercase in the token are accepted.
        if (Guid.TryParse(token, out Guid parsedAci))
        {
            aci = parsedAci.ToString().ToLowerInvariant();
            // The caller's own ACI is rejected because the creator is already added as
            // administrator.
            if (string.Equals(aci, selfAci, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string aciMatch = aci;
            hit = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, aciMatch, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Non-GUID tokens take the first contact in list order whose ServiceId, Number or
            // ProfileName equals the token, ignoring case.
            hit = contacts.FirstOrDefault(c =>
                string.Equals(c.ServiceId, token, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Number, token, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.ProfileName, token, StringComparison.OrdinalIgnoreCase));
            if (hit == null || string.IsNullOrWhiteSpace(hit.ServiceId))
            {
                return false;
            }

            // A phone number / display-name token can resolve to a row whose ServiceId is not a
            // member ACI: a bare E.164 number, a "PNI:" marker, a group conversation ID or our own
            // ACI. Skip such rows.
            if (hit.ServiceId.StartsWith('+') ||
                hit.ServiceId.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase) ||
                GroupV2Native.IsGroupConversationId(hit.ServiceId) ||
                string.Equals(hit.ServiceId, selfAci, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For non-GUID tokens the ACI is the contact's ServiceId exactly as stored, with no
            // lowercase normalization.
            aci = hit.ServiceId;
        }

        // Both paths end here: a missing contact, or a ProfileKey that is not exactly 32 bytes,
        // means the member cannot be added.
        byte[]? key = hit?.ProfileKey;
        if (key == null || key.Length != 32)
        {
            return false;
        }

        profileKey = key;
        return true;
    }
}
