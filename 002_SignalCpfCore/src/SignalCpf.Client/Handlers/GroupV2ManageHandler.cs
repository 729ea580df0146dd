/*
 * Manages an existing Group v2 group from the local client: it builds a details view, edits the
 * title, description, avatar, access rules, members, roles and labels, controls the invite link,
 * ends the group, and previews or joins groups by invite link. Each edit method passes a callback
 * to CommitAsync. CommitAsync derives the group's secret and public params from the master key
 * stored on the conversation, builds an auth presentation, has the callback fill a
 * GroupChange.Actions at the next local revision, and PATCHes it, retrying once after a forced
 * refresh on HTTP 409. The returned GroupChangeResult carries the server's change bytes, the
 * revision that was sent and fan-out hints for the caller. Invite-link joins use a separate path
 * through FetchJoinInfoAsync and write the new conversation to the store themselves.
 */
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Wire;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

using static Belvevio.GroupChange.Types.Actions.Types;

namespace SignalCpf.Client.Handlers;

/// <summary>Voluntary group management: edit metadata, members, invite links. All mutations use GV2 PATCH, not UpdateMessage.</summary>
internal sealed class GroupV2ManageHandler
{
    /// <summary>
    /// REST client. It supplies the server profile and storage URL that are checked before any
    /// change, plus the PATCH, join-info and avatar-upload calls.
    /// </summary>
    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly ClientState _state;
    /// <summary>
    /// Sync handler used for forced refreshes, group auth credentials and member presentations.
    /// CommitAsync also calls it to refresh after a version conflict.
    /// </summary>
    private readonly GroupV2SyncHandler _groups;

    public GroupV2ManageHandler(SignalRestClient rest, IMessageStore messages, ClientState state, GroupV2SyncHandler groups)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
        _groups = groups;
    }

    /// <summary>
    /// Tries a forced refresh first and swallows any failure, so when the refresh cannot run the
    /// view is built from whatever the store already holds. A missing conversation or a non-group
    /// conversation still throws.
    /// </summary>
    public async Task<GroupDetails> GetDetailsAsync(string conversationId, CancellationToken ct = default)
    {
        try { await _groups.RefreshAsync(conversationId, force: true, ct); }
        catch { /* offline — return cached */ }

        var conv = await _messages.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException("找不到会话");
        // Either the stored group flag or a group-shaped conversation id is enough to treat the
        // conversation as a group.
        if (!conv.IsGroup && !GroupV2Native.IsGroupConversationId(conversationId))
            throw new InvalidOperationException("当前不是群聊");

        // With no account, selfAci is empty. No row then matches, so no member is marked as self
        // and selfIsAdmin stays false.
        var (account, _) = _state.Snapshot();
        var selfAci = account?.Aci ?? "";
        var rows = await _messages.ListGroupMembersDetailedAsync(conversationId, ct);
        var contacts = await _messages.ListContactsAsync(ct);

        var members = new List<GroupMemberInfo>(rows.Count);
        var selfIsAdmin = false;
        foreach (var row in rows)
        {
            // Service ids are compared case-insensitively here and in every lookup in this method.
            var isSelf = string.Equals(row.ServiceId, selfAci, StringComparison.OrdinalIgnoreCase);
            if (isSelf)
                selfIsAdmin = row.IsAdministrator;
            // Does a linear search of all contacts for each member row, so the cost grows with
            // members times contacts.
            var contact = contacts.FirstOrDefault(c =>
                string.Equals(c.ServiceId, row.ServiceId, StringComparison.OrdinalIgnoreCase));
            // The name falls back from display name to phone number, and then to the raw service
            // id when the member is added. For self, a marker is appended to a known name, or a
            // fixed marker replaces an unknown one.
            var name = contact?.DisplayName;
            if (string.IsNullOrWhiteSpace(name))
                name = contact?.Number;
            if (isSelf)
                name = string.IsNullOrWhiteSpace(name) ? "你" : name + "（你）";
            var label = CombineLabel(row.LabelEmoji, row.LabelString);
            members.Add(new GroupMemberInfo(
                row.ServiceId,
                string.IsNullOrWhiteSpace(name) ? row.ServiceId : name,
                row.IsAdministrator,
                isSelf,
                label,
                contact?.Username));
        }

        // Looks for the self row again when the loop left selfIsAdmin false. This is skipped when
        // there is no account ACI.
        if (!selfIsAdmin && !string.IsNullOrWhiteSpace(selfAci))
        {
            var selfRow = rows.FirstOrDefault(r => string.Equals(r.ServiceId, selfAci, StringComparison.OrdinalIgnoreCase));
            selfIsAdmin = selfRow?.IsAdministrator ?? false;
        }

        var access = await _messages.GetGroupAccessControlAsync(conversationId, ct);
        var description = await _messages.GetGroupDescriptionAsync(conversationId, ct);
        var link = await _messages.GetGroupInviteLinkStateAsync(conversationId, ct);
        // The link counts as enabled only when add-from-invite-link is stored as Any or
        // Administrator. Any other value, or no stored state at all, means disabled.
        var inviteEnabled = link is { AddFromInviteLink: (int)AccessControl.Types.AccessRequired.Any } or { AddFromInviteLink: (int)AccessControl.Types.AccessRequired.Administrator };
        string? inviteUrl = null;
        if (inviteEnabled && link is { } stored)
        {
            // Reads the master key from the service id first and falls back to the conversation
            // id, the same order CommitAsync uses. A formatting failure leaves inviteUrl null and
            // does not fail the view.
            if (GroupV2Native.TryParseMasterKey(conv.ServiceId, out var mk)
                || GroupV2Native.TryParseMasterKey(conv.Id, out mk))
            {
                try { inviteUrl = GroupInviteLinkCodec.Format(mk, stored.Password); }
                catch { /* best effort */ }
            }
        }

        var terminated = await _messages.GetGroupTerminatedAsync(conversationId, ct);
        var changeLog = await _messages.ListGroupChangeLogAsync(conversationId, ct);

        // Each access flag is true only when the stored value equals Administrator, so a missing
        // access row gives false for both. The self label comes from the member list built above.
        return new GroupDetails(
            conversationId,
            conv.Title,
            description,
            selfIsAdmin,
            AttributesRestrictedToAdmins: access?.AttributesAccess == (int)AccessControl.Types.AccessRequired.Administrator,
            AddMembersRestrictedToAdmins: access?.MembersAccess == (int)AccessControl.Types.AccessRequired.Administrator,
            members,
            inviteEnabled,
            InviteLinkRequiresAdminApproval: link is { AddFromInviteLink: (int)AccessControl.Types.AccessRequired.Administrator },
            inviteUrl,
            terminated,
            changeLog,
            members.FirstOrDefault(m => m.IsSelf)?.Label);
    }

    /// <summary>
    /// A blank title becomes the literal "Group"; any other title is trimmed. Encryption runs
    /// inside the callback, so a retry after a 409 encrypts the blob again with the same secret.
    /// </summary>
    public Task<GroupChangeResult> UpdateTitleAsync(string conversationId, string title, CancellationToken ct = default)
    {
        var name = string.IsNullOrWhiteSpace(title) ? "Group" : title.Trim();
        return CommitAsync(conversationId, (actions, secret) =>
        {
            var blob = new GroupAttributeBlob { Title = name }.ToByteArray();
            var enc = GroupV2Native.TryEncryptBlob(secret, blob)
                ?? throw new InvalidOperationException("无法加密群名。");
            actions.ModifyTitle = new GroupChange.Types.Actions.Types.ModifyTitleAction
            {
                Title = ByteString.CopyFrom(enc),
            };
            return Task.CompletedTask;
        }, ct: ct);
    }

    /// <summary>
    /// A null or whitespace description becomes the empty string. That empty string is still
    /// wrapped, encrypted and sent, so it clears the description instead of skipping the change.
    /// </summary>
    public Task<GroupChangeResult> UpdateDescriptionAsync(string conversationId, string description, CancellationToken ct = default)
    {
        var desc = description?.Trim() ?? "";
        return CommitAsync(conversationId, (actions, secret) =>
        {
            var blob = new GroupAttributeBlob { DescriptionText = desc }.ToByteArray();
            var enc = GroupV2Native.TryEncryptBlob(secret, blob)
                ?? throw new InvalidOperationException("无法加密群描述。");
            actions.ModifyDescription = new GroupChange.Types.Actions.Types.ModifyDescriptionAction
            {
                Description = ByteString.CopyFrom(enc),
            };
            return Task.CompletedTask;
        }, ct: ct);
    }

    /// <summary>
    /// 群头像：图片装进 GroupAttributeBlob 用群密钥加密，按群组服务给的上传表单投到 CDN 0，再以 ModifyAvatar 提交它的路径
    /// （成员拉群状态时从 CDN 0 取回解密，见 GroupV2SyncHandler.TryPersistAvatarAsync）。
    /// </summary>
    public async Task<GroupChangeResult> UpdateAvatarAsync(string conversationId, byte[] image, CancellationToken ct = default)
    {
        // Here the master key is read only from the conversation's service id. All of account,
        // master key, secret params and public params must be present, or a single error is
        // thrown.
        var conv = await _messages.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException("找不到会话");
        var (account, _) = _state.Snapshot();
        if (account is null || !GroupV2Native.TryParseMasterKey(conv.ServiceId, out var masterKey)
            || GroupV2Native.TryGetSecretParams(masterKey) is not { } secret || GroupV2Native.TryGetPublicParams(masterKey) is not { } publicParams)
            throw new InvalidOperationException("本地群尚未接入官方 Group v2，不能改群头像。");
        // A missing credential becomes an empty array, so the failure shows up as the presentation
        // error below rather than as a null here.
        var authCredential = await _groups.GetAuthCredentialAsync(account.Aci, account.Pni ?? "", ct) ?? [];
        var presentation = LibSignal.Native.GroupV2AuthNative.TryCreatePresentation(
            _rest.Options.Profile == SignalCpf.Core.Options.SignalServerProfile.Staging, secret, authCredential)
            ?? throw new InvalidOperationException("无法创建群认证 presentation。");
        // The image is wrapped in a GroupAttributeBlob and encrypted with the group secret before
        // upload. The upload form is requested with the same storage basic auth format that
        // CommitAsync builds.
        var blob = GroupV2Native.TryEncryptBlob(secret, new GroupAttributeBlob { Avatar = ByteString.CopyFrom(image) }.ToByteArray())
            ?? throw new InvalidOperationException("无法加密群头像。");
        var form = await _rest.GetGroupAvatarUploadFormAsync(
            LibSignal.Native.GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation), ct);
        // The key returned by the upload is the avatar path that ModifyAvatar commits. The upload
        // happens once, before CommitAsync, so a commit retry reuses the same key.
        var key = await _rest.UploadProfileAvatarAsync(form, blob, ct);
        return await CommitAsync(conversationId, (actions, _) =>
        {
            actions.ModifyAvatar = new ModifyAvatarAction { Avatar = key };
            return Task.CompletedTask;
        }, ct: ct);
    }

    /// <summary>
    /// Writes both access controls in one change. False maps to Member and never to Any. For
    /// example, (true, false) sets attributes to Administrator and member adding to Member.
    /// </summary>
    public Task<GroupChangeResult> SetAccessAsync(
        string conversationId,
        bool attributesAdminsOnly,
        bool addMembersAdminsOnly,
        CancellationToken ct = default)
    {
        return CommitAsync(conversationId, (actions, _) =>
        {
            actions.ModifyAttributesAccess = new GroupChange.Types.Actions.Types.ModifyAttributesAccessControlAction
            {
                AttributesAccess = attributesAdminsOnly
                    ? AccessControl.Types.AccessRequired.Administrator
                    : AccessControl.Types.AccessRequired.Member,
            };
            actions.ModifyMemberAccess = new GroupChange.Types.Actions.Types.ModifyMembersAccessControlAction
            {
                MembersAccess = addMembersAdminsOnly
                    ? AccessControl.Types.AccessRequired.Administrator
                    : AccessControl.Types.AccessRequired.Member,
            };
            return Task.CompletedTask;
        }, ct: ct);
    }

    public async Task<GroupChangeResult> AddMembersAsync(
        string conversationId,
        IReadOnlyList<string> memberServiceIds,
        CancellationToken ct = default)
    {
        // These lists are declared outside the callback so that the result can report them after
        // CommitAsync returns.
        var added = new List<string>();
        var skipped = new List<string>();

        // Passes refreshBeforeFanOut as true, and the added ACIs are copied onto the returned
        // result as ExtraDestinations through the with expression.
        return await CommitAsync(conversationId, async (actions, secret) =>
        {
            // Both lists are cleared first because CommitAsync can run this callback twice.
            // Without this, a retry after a 409 would list members twice; actions is a new object
            // on each attempt, so AddMembers starts empty either way.
            added.Clear();
            skipped.Clear();

            var (account, _) = _state.Snapshot();
            if (account is null)
                throw new InvalidOperationException("Not registered");

            var contacts = await _messages.ListContactsAsync(ct);
            var staging = _rest.Options.Profile == SignalCpf.Core.Options.SignalServerProfile.Staging;

            foreach (var raw in memberServiceIds)
            {
                // Entries that cannot be resolved to an ACI and profile key are recorded as the
                // trimmed raw input. Entries whose presentation fails are recorded by their
                // resolved ACI.
                if (!GroupV2CreateHandler.TryResolveMember(raw, contacts, account.Aci, out var aci, out var profileKey))
                {
                    skipped.Add(raw.Trim());
                    continue;
                }

                try
                {
                    var presentation = await _groups.CreateMemberPresentationAsync(aci, profileKey, secret, staging, ct);
                    actions.AddMembers.Add(new GroupChange.Types.Actions.Types.AddMemberAction
                    {
                        Added = new Member
                        {
                            Role = Member.Types.Role.Default,
                            Presentation = ByteString.CopyFrom(presentation),
                        },
                    });
                    added.Add(aci);
                }
                catch
                {
                    skipped.Add(aci);
                }
            }

            // Throws inside the callback, before any PATCH, when nobody could be added. The
            // message lists the skipped entries when there are any.
            if (added.Count == 0)
            {
                throw new InvalidOperationException(
                    "无法添加成员：需要对方的 ProfileKey。请先同步通讯录，或先和对方 1:1 聊过。"
                    + (skipped.Count == 0 ? "" : " 未加入：" + string.Join("、", skipped)));
            }
        }, refreshBeforeFanOut: true, extraDestinations: added, ct: ct) with { ExtraDestinations = added };
    }

    public async Task<GroupChangeResult> RemoveMemberAsync(string conversationId, string memberServiceId, CancellationToken ct = default)
    {
        // The trimmed id is checked before CommitAsync, so a blank selection never reaches the
        // server checks.
        var aci = memberServiceId.Trim();
        if (string.IsNullOrWhiteSpace(aci))
            throw new InvalidOperationException("请选择要移除的成员。");

        return await CommitAsync(conversationId, (actions, secret) =>
        {
            // The member id is encrypted with the group secret and sent as DeletedUserId; an
            // encryption failure aborts the commit.
            var enc = GroupV2Native.TryEncryptServiceId(secret, aci)
                ?? throw new InvalidOperationException("无法加密成员 ID。");
            actions.DeleteMembers.Add(new GroupChange.Types.Actions.Types.DeleteMemberAction
            {
                DeletedUserId = ByteString.CopyFrom(enc),
            });
            return Task.CompletedTask;
        }, ct: ct);
    }

    public async Task<GroupChangeResult> SetMemberAdminAsync(
        string conversationId,
        string memberServiceId,
        bool isAdmin,
        CancellationToken ct = default)
    {
        // The trimmed member id is encrypted the same way as for removal. isAdmin true sets
        // Administrator and false sets Default.
        var aci = memberServiceId.Trim();
        if (string.IsNullOrWhiteSpace(aci))
            throw new InvalidOperationException("请选择成员。");

        return await CommitAsync(conversationId, (actions, secret) =>
        {
            var enc = GroupV2Native.TryEncryptServiceId(secret, aci)
                ?? throw new InvalidOperationException("无法加密成员 ID。");
            actions.ModifyMemberRoles.Add(new GroupChange.Types.Actions.Types.ModifyMemberRoleAction
            {
                UserId = ByteString.CopyFrom(enc),
                Role = isAdmin ? Member.Types.Role.Administrator : Member.Types.Role.Default,
            });
            return Task.CompletedTask;
        }, ct: ct);
    }

    public async Task<GroupChangeResult> SetInviteLinkAsync(
        string conversationId,
        bool enabled,
        bool requireAdminApproval,
        bool rotatePassword,
        CancellationToken ct = default)
    {
        // When the link is being disabled, password stays null and no password action is sent, so
        // the server keeps its current password.
        byte[]? password = null;
        if (enabled)
        {
            var existing = await _messages.GetGroupInviteLinkStateAsync(conversationId, ct);
            // A stored non-empty password is reused unless rotatePassword is set. Otherwise 16
            // fresh bytes come from the cryptographic RNG.
            if (!rotatePassword && existing is { } link
                && link.Password is { Length: > 0 })
            {
                password = link.Password;
            }
            else
                password = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        }

        // Disabled maps to Unsatisfiable, enabled with approval maps to Administrator, and enabled
        // without approval maps to Any. These are the same values GetDetailsAsync reads back.
        var access = !enabled
            ? AccessControl.Types.AccessRequired.Unsatisfiable
            : requireAdminApproval
                ? AccessControl.Types.AccessRequired.Administrator
                : AccessControl.Types.AccessRequired.Any;

        return await CommitAsync(conversationId, (actions, _) =>
        {
            // The password action is added only when a password was chosen above, which happens
            // only when the link is enabled.
            if (password is { Length: > 0 })
            {
                actions.ModifyInviteLinkPassword = new GroupChange.Types.Actions.Types.ModifyInviteLinkPasswordAction
                {
                    InviteLinkPassword = ByteString.CopyFrom(password),
                };
            }

            actions.ModifyAddFromInviteLinkAccess = new GroupChange.Types.Actions.Types.ModifyAddFromInviteLinkAccessControlAction
            {
                AddFromInviteLinkAccess = access,
            };
            return Task.CompletedTask;
        }, ct: ct);
    }

    public async Task<GroupChangeResult> ResetInviteLinkAsync(string conversationId, CancellationToken ct = default)
    {
        // Keeps the current approval setting, counting missing state as no approval. It then
        // forces the link on with a freshly generated password.
        var existing = await _messages.GetGroupInviteLinkStateAsync(conversationId, ct);
        var requireApproval = existing is { AddFromInviteLink: (int)AccessControl.Types.AccessRequired.Administrator };
        return await SetInviteLinkAsync(conversationId, enabled: true, requireApproval, rotatePassword: true, ct: ct);
    }

    public async Task<GroupChangeResult> TerminateGroupAsync(string conversationId, CancellationToken ct = default)
    {
        // Any commit failure propagates before the local writes below, so the terminated flag and
        // the log entry are written only after the server has accepted the change.
        var result = await CommitAsync(conversationId, (actions, _) =>
        {
            actions.TerminateGroup = new GroupChange.Types.Actions.Types.TerminateGroupAction();
            return Task.CompletedTask;
        }, ct: ct);
        await _messages.SetGroupTerminatedAsync(conversationId, true, ct);
        // The log entry is stamped with the revision that CommitAsync sent.
        await _messages.AppendGroupChangeLogAsync(
            conversationId,
            [
                new GroupChangeLogEntry(
                    result.Revision,
                    "你结束了群组"),
            ],
            ct);
        return result;
    }

    public async Task<GroupChangeResult> SetMemberLabelAsync(
        string conversationId,
        string? label,
        CancellationToken ct = default)
    {
        // A label can be set only on the caller's own ACI, so a registered account with an ACI is
        // required.
        var (account, _) = _state.Snapshot();
        if (account is null || string.IsNullOrWhiteSpace(account.Aci))
            throw new InvalidOperationException("Not registered");

        // The label is split before the callback runs. EncryptUtf8 turns a null or empty part into
        // an empty ByteString, so a blank label sends empty emoji and text fields.
        var (emoji, text) = SplitLabel(label);
        return await CommitAsync(conversationId, (actions, secret) =>
        {
            var enc = GroupV2Native.TryEncryptServiceId(secret, account.Aci)
                ?? throw new InvalidOperationException("无法加密成员 ID。");
            actions.ModifyMemberLabels.Add(new GroupChange.Types.Actions.Types.ModifyMemberLabelAction
            {
                UserId = ByteString.CopyFrom(enc),
                LabelEmoji = EncryptUtf8(secret, emoji),
                LabelString = EncryptUtf8(secret, text),
            });
            return Task.CompletedTask;
        }, ct: ct);
    }

    /// <summary>
    /// Joins the trimmed parts with one space. For example, ("⭐", " Lead ") gives "⭐ Lead", (null,
    /// "Lead") gives "Lead", and (" ", "") gives null.
    /// </summary>
    private static string? CombineLabel(string? emoji, string? text)
    {
        var e = emoji?.Trim();
        var t = text?.Trim();
        if (string.IsNullOrEmpty(e))
            return string.IsNullOrEmpty(t) ? null : t;
        return string.IsNullOrEmpty(t) ? e : $"{e} {t}";
    }

    /// <summary>Split label into optional leading emoji + remainder (Signal supports both).</summary>
    private static (string? emoji, string? text) SplitLabel(string? raw)
    {
        // A null or whitespace label gives (null, null). A label whose first text element does not
        // look like an emoji is returned whole as text.
        var value = raw?.Trim() ?? "";
        if (value.Length == 0)
            return (null, null);

        // Uses text elements, so a multi-code-point emoji sequence counts as one leading element.
        // For example, "⭐ Lead" splits into ("⭐", "Lead").
        var te = System.Globalization.StringInfo.GetTextElementEnumerator(value);
        if (!te.MoveNext())
            return (null, value);

        var first = te.GetTextElement();
        if (!LooksLikeEmoji(first))
            return (null, value);

        // first.Length is the UTF-16 length of the whole element, so the slice removes the full
        // cluster. An emoji with nothing after it gives a null text part.
        var rest = value[first.Length..].Trim();
        return (first, string.IsNullOrEmpty(rest) ? null : rest);
    }

    private static bool LooksLikeEmoji(string element)
    {
        // Returns true as soon as any rune in the element falls in one of the listed code point
        // ranges. A single matching rune is enough, even if the other runes do not match.
        foreach (var rune in element.EnumerateRunes())
        {
            var v = rune.Value;
            if (v is >= 0x1F000 and <= 0x1FAFF
                or >= 0x2600 and <= 0x26FF
                or >= 0x2700 and <= 0x27BF
                or >= 0xFE00 and <= 0xFE0F
                or >= 0x1F1E6 and <= 0x1F1FF)
                return true;
        }

        return false;
    }

    private static ByteString EncryptUtf8(byte[] secret, string? text)
    {
        // Null or empty text is sent as an empty ByteString without encryption. Other text is
        // UTF-8 encoded and encrypted with the group secret.
        if (string.IsNullOrEmpty(text))
            return ByteString.Empty;
        var enc = GroupV2Native.TryEncryptBlob(secret, System.Text.Encoding.UTF8.GetBytes(text))
            ?? throw new InvalidOperationException("无法加密成员标签。");
        return ByteString.CopyFrom(enc);
    }

    /// <summary>Preview invite link metadata without joining.</summary>
    public async Task<GroupJoinPreview> PreviewInviteLinkAsync(string url, CancellationToken ct = default)
    {
        // Fetches join info without sending any PATCH. A missing or undecryptable title falls back
        // to a fixed default title, and the description may be null.
        var (join, secret, _) = await FetchJoinInfoAsync(url, ct);
        var title = DecryptJoinTitle(secret, join) ?? "群组";
        var description = DecryptJoinDescription(secret, join);
        var requestApproval = join.AddFromInviteLink == AccessControl.Types.AccessRequired.Administrator;
        return new GroupJoinPreview(
            title,
            description,
            (int)join.MemberCount,
            RequiresAdminApproval: requestApproval,
            AlreadyPendingApproval: join.PendingAdminApproval);
    }

    /// <summary>Join a group via invite URL (Group v2 invite link password + GroupSecretParams).</summary>
    public async Task<GroupJoinOutcome> JoinInviteLinkAsync(string url, CancellationToken ct = default)
    {
        // The URL is parsed before any account check, so a malformed link fails first.
        if (!GroupInviteLinkCodec.TryParse(url, out var masterKey, out var password))
            throw new InvalidOperationException("无法识别群邀请链接。请粘贴 https://signal.group/#… 链接。");

        var (account, _) = _state.Snapshot();
        if (account is null)
            throw new InvalidOperationException("Not registered");
        // The profile key must be exactly 32 bytes, and a PNI is required as well.
        var profileKey = account.ProfileKey;
        if (profileKey is null || profileKey.Length != 32)
            throw new InvalidOperationException("缺少本机 ProfileKey，无法加入群。请重新扫码关联。");
        if (string.IsNullOrWhiteSpace(account.Pni))
            throw new InvalidOperationException("缺少 PNI，无法加入群。");

        // The conversation id is derived from the master key. If that conversation already exists,
        // no join is sent: the method does a best-effort refresh and returns the stored
        // conversation with no change.
        var convId = GroupV2Native.FromMasterKey(masterKey);
        var existing = await _messages.GetConversationAsync(convId, ct);
        if (existing is not null)
        {
            try { await _groups.RefreshAsync(convId, force: true, ct); }
            catch { /* offline — keep local */ }
            var updated = await _messages.GetConversationAsync(convId, ct) ?? existing;
            return new GroupJoinOutcome(updated, null, PendingAdminApproval: false);
        }

        // The member presentation and the encrypted source id are built once here and reused on
        // the retry. Only the join info, secret and auth are fetched again.
        var (join, secret, basicAuth) = await FetchJoinInfoAsync(url, ct);
        var title = DecryptJoinTitle(secret, join) ?? "群组";
        var staging = _rest.Options.Profile == SignalCpf.Core.Options.SignalServerProfile.Staging;
        var presentation = await _groups.CreateMemberPresentationAsync(account.Aci, account.ProfileKey, secret, staging, ct);
        var sourceUserId = GroupV2Native.TryEncryptServiceId(secret, account.Aci)
            ?? throw new InvalidOperationException("无法加密操作者 ID。");

        byte[]? raw = null;
        // Targets the revision after the server's current version. For example, join.Version 12
        // sends Version 13.
        var revision = join.Version + 1;
        var pending = join.AddFromInviteLink == AccessControl.Types.AccessRequired.Administrator
                      || join.PendingAdminApproval;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The second attempt fetches the join info again, so that after a 409 the revision
            // follows the server's newer version.
            if (attempt == 1)
            {
                (join, secret, basicAuth) = await FetchJoinInfoAsync(url, ct);
                revision = join.Version + 1;
                pending = join.AddFromInviteLink == AccessControl.Types.AccessRequired.Administrator
                          || join.PendingAdminApproval;
            }

            // If the server already reports a pending request, no PATCH is sent. raw is set to
            // empty, which later suppresses the change result.
            if (join.PendingAdminApproval)
            {
                pending = true;
                raw = Array.Empty<byte>();
                break;
            }

            var actions = new GroupChange.Types.Actions
            {
                SourceUserId = ByteString.CopyFrom(sourceUserId),
                Version = revision,
            };

            // Administrator access files a pending-approval request. Any other access adds the
            // caller as a default member marked JoinFromInviteLink.
            if (join.AddFromInviteLink == AccessControl.Types.AccessRequired.Administrator)
            {
                actions.AddMembersPendingAdminApproval.Add(new GroupChange.Types.Actions.Types.AddMemberPendingAdminApprovalAction
                {
                    Added = new MemberPendingAdminApproval
                    {
                        Presentation = ByteString.CopyFrom(presentation),
                    },
                });
                pending = true;
            }
            else
            {
                actions.AddMembers.Add(new GroupChange.Types.Actions.Types.AddMemberAction
                {
                    Added = new Member
                    {
                        Role = Member.Types.Role.Default,
                        Presentation = ByteString.CopyFrom(presentation),
                    },
                    JoinFromInviteLink = true,
                });
                pending = false;
            }

            try
            {
                // The PATCH carries the invite-link password so the server can authorise a join by
                // someone who is not yet a member.
                raw = await _rest.PatchGroupV2Async(basicAuth, actions.ToByteArray(), ct, inviteWithPassword: password);
                break;
            }
            catch (SignalApiException ex) when (ex.StatusCode == 409 && attempt == 0)
            {
                // A 409 on the first attempt moves to the refetching second attempt. A 409 on the
                // second attempt propagates because the filter requires attempt 0.
                continue;
            }
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The conversation is stored for both direct and pending joins. Its preview text depends
        // on pending, and its title comes from the decrypted join info.
        var conv = new Conversation(
            convId,
            GroupV2Native.MasterKeyServiceId(masterKey),
            title,
            pending ? "已申请加入，等待管理员同意" : "已通过邀请链接加入",
            now,
            0,
            true);
        await _messages.UpsertConversationAsync(conv, ct);
        // The update event is emitted only after the upsert has finished.
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conv), ct);

        GroupChangeResult? change = null;
        // A change result is built only for a direct join with a non-empty response. It asks for a
        // refresh before fan-out and names no extra destinations.
        if (!pending && raw is { Length: > 0 })
        {
            change = new GroupChangeResult(
                ExtractGroupChangeBytes(raw),
                revision,
                RefreshBeforeFanOut: true,
                Array.Empty<string>());
        }

        return new GroupJoinOutcome(conv, change, PendingAdminApproval: pending);
    }

    private async Task<(GroupJoinInfo Join, byte[] Secret, string BasicAuth)> FetchJoinInfoAsync(
        string url,
        CancellationToken ct)
    {
        // The same profile, native library and storage URL checks as CommitAsync, repeated so that
        // preview also fails early.
        if (!_rest.Options.IsOfficialLike || !LibSignalNative.IsAvailable)
            throw new InvalidOperationException("官方群链接需要 SIGNAL_SERVER_PROFILE=official（或 staging）和 signal_ffi。");
        if (string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
            throw new InvalidOperationException("StorageUrl 未配置，无法加入群。");

        // Parses the URL again here, because preview calls this method without going through
        // JoinInviteLinkAsync.
        if (!GroupInviteLinkCodec.TryParse(url, out var masterKey, out var password))
            throw new InvalidOperationException("无法识别群邀请链接。请粘贴 https://signal.group/#… 链接。");

        var (account, _) = _state.Snapshot();
        if (account is null)
            throw new InvalidOperationException("Not registered");
        if (string.IsNullOrWhiteSpace(account.Pni))
            throw new InvalidOperationException("缺少 PNI，无法加入群。");

        var secret = GroupV2Native.TryGetSecretParams(masterKey)
                     ?? throw new InvalidOperationException("无法派生 GroupSecretParams");
        var publicParams = GroupV2Native.TryGetPublicParams(masterKey)
                           ?? throw new InvalidOperationException("无法派生 GroupPublicParams");

        // An empty or missing credential is rejected here, unlike UpdateAvatarAsync, which lets it
        // reach presentation creation.
        var authCredential = await _groups.GetAuthCredentialAsync(account.Aci, account.Pni, ct);
        if (authCredential is null || authCredential.Length == 0)
            throw new InvalidOperationException("拿不到群认证凭证。");

        var presentation = LibSignal.Native.GroupV2AuthNative.TryCreatePresentation(
            _rest.Options.Profile == SignalCpf.Core.Options.SignalServerProfile.Staging,
            secret,
            authCredential);
        if (presentation is null || presentation.Length == 0)
            throw new InvalidOperationException("无法创建群认证 presentation。");

        // The basic auth header is built from the public params and the presentation. It is
        // returned so that the join PATCH reuses the same auth.
        var basicAuth = LibSignal.Native.GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation);
        // The invite password is sent with the request, and the reply is parsed as a GroupJoinInfo
        // protobuf.
        var raw = await _rest.GetGroupV2JoinInfoAsync(basicAuth, password, ct);
        var join = GroupJoinInfo.Parser.ParseFrom(raw);
        return (join, secret, basicAuth);
    }

    /// <summary>
    /// Reads the join title through DecryptAttribute, which accepts only a blob whose content case
    /// is Title.
    /// </summary>
    private static string? DecryptJoinTitle(byte[] secret, GroupJoinInfo join) =>
        DecryptAttribute(
            secret,
            join.Title,
            GroupAttributeBlob.ContentOneofCase.Title,
            blob => blob.Title);

    /// <summary>
    /// Reads the join description the same way, accepting only a blob whose content case is
    /// DescriptionText.
    /// </summary>
    private static string? DecryptJoinDescription(byte[] secret, GroupJoinInfo join) =>
        DecryptAttribute(
            secret,
            join.Description,
            GroupAttributeBlob.ContentOneofCase.DescriptionText,
            blob => blob.DescriptionText);

    /// <summary>
    /// Returns null for empty ciphertext, a decryption failure, empty plaintext, a parse error, a
    /// blob of another content case, or a whitespace value. Any other value is returned trimmed.
    /// </summary>
    private static string? DecryptAttribute(
        byte[] secret,
        ByteString ciphertext,
        GroupAttributeBlob.ContentOneofCase expected,
        Func<GroupAttributeBlob, string?> read)
    {
        if (ciphertext.IsEmpty)
            return null;
        var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext.Span);
        if (plain is null || plain.Length == 0)
            return null;
        try
        {
            var blob = GroupAttributeBlob.Parser.ParseFrom(plain);
            // The content-case check rejects a blob that decrypts correctly but carries a
            // different attribute, such as an avatar in place of a title.
            if (blob.ContentCase != expected)
                return null;
            var value = read(blob);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared commit path for every edit. The fill callback must be repeatable, because it runs
    /// again on fresh actions if the first PATCH returns 409.
    /// </summary>
    private async Task<GroupChangeResult> CommitAsync(
        string conversationId,
        Func<GroupChange.Types.Actions, byte[], Task> fill,
        bool refreshBeforeFanOut = false,
        IReadOnlyList<string>? extraDestinations = null,
        CancellationToken ct = default)
    {
        // Group changes need an official-like server profile, the native library and a storage
        // URL. Any missing piece fails before the store is read.
        if (!_rest.Options.IsOfficialLike || !LibSignalNative.IsAvailable)
            throw new InvalidOperationException("官方群管理需要 SIGNAL_SERVER_PROFILE=official（或 staging）和 signal_ffi。");
        if (string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
            throw new InvalidOperationException("StorageUrl 未配置，无法改群。");

        var conv = await _messages.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException("找不到会话");
        // The master key comes from the service id, falling back to the conversation id. A
        // local-only group with neither key cannot be changed.
        if (!GroupV2Native.TryParseMasterKey(conv.ServiceId, out var masterKey)
            && !GroupV2Native.TryParseMasterKey(conv.Id, out masterKey))
            throw new InvalidOperationException("本地群尚未接入官方 Group v2，不能改群。");

        var (account, _) = _state.Snapshot();
        if (account is null)
            throw new InvalidOperationException("Not registered");
        if (string.IsNullOrWhiteSpace(account.Pni))
            throw new InvalidOperationException("缺少 PNI，无法改群。");

        var secret = GroupV2Native.TryGetSecretParams(masterKey)
                     ?? throw new InvalidOperationException("无法派生 GroupSecretParams");
        var publicParams = GroupV2Native.TryGetPublicParams(masterKey)
                           ?? throw new InvalidOperationException("无法派生 GroupPublicParams");
        // The caller's ACI is encrypted with the group secret to fill SourceUserId on every
        // attempt.
        var sourceUserId = GroupV2Native.TryEncryptServiceId(secret, account.Aci)
                           ?? throw new InvalidOperationException("无法加密操作者 ID。");

        // The credential and presentation are created once and reused on the retry. Only the
        // revision and the actions are rebuilt.
        var authCredential = await _groups.GetAuthCredentialAsync(account.Aci, account.Pni, ct);
        if (authCredential is null || authCredential.Length == 0)
            throw new InvalidOperationException("拿不到群认证凭证。");

        var presentation = LibSignal.Native.GroupV2AuthNative.TryCreatePresentation(
            _rest.Options.Profile == SignalCpf.Core.Options.SignalServerProfile.Staging,
            secret,
            authCredential);
        if (presentation is null || presentation.Length == 0)
            throw new InvalidOperationException("无法创建群认证 presentation。");

        var basicAuth = LibSignal.Native.GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation);

        byte[]? raw = null;
        var revision = 0u;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Reads the stored revision on each attempt. For example, a stored 7 sends Version 8;
            // after a 409 and a refresh that stores 9, the retry sends 10.
            revision = await _messages.GetGroupRevisionAsync(conversationId, ct) + 1;

            var actions = new GroupChange.Types.Actions
            {
                SourceUserId = ByteString.CopyFrom(sourceUserId),
                Version = revision,
            };
            // fill sees a new, empty Actions on each attempt, so anything it added before is not
            // carried into the retry.
            await fill(actions, secret);

            try
            {
                raw = await _rest.PatchGroupV2Async(basicAuth, actions.ToByteArray(), ct);
                break;
            }
            catch (SignalApiException ex) when (ex.StatusCode == 409 && attempt == 0)
            {
                // Refreshes before looping so that the next attempt reads a newer stored revision.
                // A 409 on the second attempt, or an exception from this refresh, propagates.
                await _groups.RefreshAsync(conversationId, force: true, ct);
            }
        }

        // An empty or missing response is treated as a rejection even when no HTTP error was
        // raised.
        if (raw is null || raw.Length == 0)
            throw new InvalidOperationException("群变更未被服务器接受。");

        // extraDestinations defaults to an empty array, so the result list is never null.
        return new GroupChangeResult(
            ExtractGroupChangeBytes(raw),
            revision,
            refreshBeforeFanOut,
            extraDestinations ?? Array.Empty<string>());
    }

    /// <summary>
    /// Tries three interpretations in order. It first unwraps a GroupChangeResponse that has a
    /// GroupChange, then accepts a bare GroupChange, and otherwise returns the raw bytes unchanged.
    /// </summary>
    private static byte[] ExtractGroupChangeBytes(byte[] raw)
    {
        try
        {
            var wrapper = GroupChangeResponse.Parser.ParseFrom(raw);
            if (wrapper.GroupChange is not null)
                return wrapper.GroupChange.ToByteArray();
        }
        catch
        {
        }

        try
        {
            var change = GroupChange.Parser.ParseFrom(raw);
            // A bare parse is accepted only if it has actions or a server signature. Protobuf can
            // parse unrelated bytes into an empty message, and that empty result is not taken as a
            // change.
            if (change.Actions.Length > 0 || change.ServerSignature.Length > 0)
                return change.ToByteArray();
        }
        catch
        {
        }

        return raw;
    }
}
