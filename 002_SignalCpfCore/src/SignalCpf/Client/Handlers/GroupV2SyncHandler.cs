/*
 * Pulls encrypted group state from the server, decrypts it with keys derived from each
 * conversation's master key, and writes the title, avatar, members, description, access control,
 * invite link, send endorsements and change-log entries into the message store before emitting a
 * conversation-updated event. A snapshot is either parsed from raw protobuf (a wrapped response or
 * a bare Group) or taken from the last state carried in paged change logs. Group auth credentials
 * are fetched for a seven-day window and cached under a lock for 12 hours, then used both for
 * storage basic auth and for calling authorization. Member profile-key credentials are turned into
 * presentations on request. Progress and errors go to a log file under the data directory, and
 * most failures end in null or false rather than an exception.
 */
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// Groups v2（官方 <c>GroupsV2Api</c> + <c>GroupsV2StateProcessor</c>）：
/// 优先 <c>GET /storage/groups</c> 返回的 protobuf Group，失败时再回退 /v1/groups/logs/。
/// </summary>
internal sealed partial class GroupV2SyncHandler
{
    private static readonly TimeSpan GroupThrottle = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How long a fetched batch of group auth credentials is reused before a cache hit is refused
    /// and the batch is fetched again.
    /// </summary>
    private static readonly TimeSpan CredentialTtl = TimeSpan.FromHours(12);

    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly ClientState _state;
    private readonly ProfileSyncHandler _profiles;
    private readonly Dictionary<string, DateTimeOffset> _lastFetch = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _dataDirectory;
    private readonly string _logPath;
    /// <summary>
    /// Guards _credentials and _credentialsFetchedAt together, so a reader never sees a new list
    /// paired with an old timestamp.
    /// </summary>
    private readonly object _gate = new();
    private List<ReceivedGroupCredential>? _credentials;
    private DateTimeOffset _credentialsFetchedAt;

    public GroupV2SyncHandler(SignalRestClient rest, IMessageStore messages, ClientState state, ProfileSyncHandler profiles)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
        _profiles = profiles;
        _dataDirectory = rest.Options.DataDirectory;
        // Creates the logs directory up front so every later Log call can append without checking
        // for it.
        var logs = Path.Combine(_dataDirectory!, "logs");
        Directory.CreateDirectory(logs);
        _logPath = Path.Combine(logs, "group-v2.log");
    }

    /// <summary>连接后全量刷新群组。</summary>
    public async Task RefreshAllAsync(CancellationToken ct = default)
    {
        // Skips the whole pass unless the server options, the storage URL and the native library
        // all allow group operations.
        if (!CanRefresh()) return;

        // Only the first 500 conversations the store returns are considered in one pass.
        var convs = await _messages.ListConversationsAsync(500, ct);
        foreach (var conv in convs)
        {
            // A conversation qualifies if it is flagged as a group or its id is recognised as a
            // group id, and it must also yield a master key.
            if (!conv.IsGroup && !GroupV2Native.IsGroupConversationId(conv.Id)) continue;
            if (!TryMasterKey(conv, out _)) continue;
            try
            {
                await RefreshAsync(conv.Id, ct);
            }
            catch (Exception ex)
            {
                // Errors are logged per conversation so that one failing group does not stop the
                // remaining groups from refreshing.
                Log($"refresh-all fail {conv.Id}: {ex.Message}");
            }
        }
    }

    public Task RefreshAsync(string conversationId, CancellationToken ct = default) =>
        RefreshAsync(conversationId, false, ct);

    /// <summary>
    /// All three conditions must hold: an official-like server profile, a non-blank storage URL,
    /// and an available native library.
    /// </summary>
    private bool CanRefresh() =>
        _rest.Options.IsOfficialLike
        && !string.IsNullOrWhiteSpace(_rest.Options.StorageUrl)
        && LibSignalNative.IsAvailable;

    private static bool TryMasterKey(Conversation conv, out byte[] masterKey)
    {
        // The service id is tried first and the conversation id is the fallback, so either field
        // may carry the encoded master key.
        if (GroupV2Native.TryParseMasterKey(conv.ServiceId, out masterKey)) return true;
        return GroupV2Native.TryParseMasterKey(conv.Id, out masterKey);
    }

    internal Task<byte[]> CreateMemberPresentationAsync(
        string serviceId,
        byte[] profileKey,
        byte[] secret,
        bool staging,
        CancellationToken ct) =>
        CreateMemberPresentationCoreAsync(serviceId, profileKey, secret, staging, ct);

    internal Task<byte[]?> GetAuthCredentialAsync(string aci, string pni, CancellationToken ct) =>
        GetReceivedCredentialAsync(aci, pni, ct);

    /// <summary>
    /// 群通话专用认证：用群认证回执生成 presentation，组装 storage 认证后换取
    /// 外部凭据 token，再由 token 得到 <c>Authorization</c>；
    /// RoomId 用规范 <c>GroupIdentifier</c>。失败返 null，由调用方报"群通话不可用"。
    /// </summary>
    internal async Task<GroupCallingAuth?> TryGetCallingAuthAsync(string conversationId, CancellationToken ct)
    {
        // Each precondition or failed step below returns null instead of throwing, including
        // exceptions from the credential fetch and the token exchange.
        if (!CanRefresh() || string.IsNullOrWhiteSpace(conversationId))
            return null;
        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv is null || !TryMasterKey(conv, out var masterKey)) return null;
        var groupId = GroupV2Native.TryGetGroupIdentifier(masterKey);
        // The group identifier must be exactly 32 bytes before it is used as the room id.
        if (groupId is null || groupId.Length != 32) return null;

        var (account, _) = _state.Snapshot();
        if (account is null || string.IsNullOrWhiteSpace(account.Aci) || string.IsNullOrWhiteSpace(account.Pni))
            return null;
        var secret = GroupV2Native.TryGetSecretParams(masterKey);
        var publicParams = GroupV2Native.TryGetPublicParams(masterKey);
        // Both derived parameter blobs must have exactly the lengths checked here, or no
        // presentation is attempted.
        if (secret is null || secret.Length != 289 || publicParams is null || publicParams.Length != 97)
            return null;
        byte[]? received;
        try { received = await GetReceivedCredentialAsync(account.Aci, account.Pni, ct); }
        catch { return null; }
        if (received is null || received.Length <= 0) return null;

        // The presentation combines the group secret with the received auth credential; the
        // staging flag selects the server parameters it is built against.
        var presentation = GroupV2AuthNative.TryCreatePresentation(
            _rest.Options.Profile == SignalServerProfile.Staging, secret, received);
        if (presentation is null || presentation.Length <= 0)
            return null;
        var basicAuth = GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation);
        string? token;
        try { token = await _rest.GetGroupExternalCredentialAsync(basicAuth, ct); }
        catch { return null; }
        // The external credential token is turned into an Authorization header value; a blank
        // result means calling auth is unavailable.
        var authorizationHeader = CallingSfu.AuthorizationFromMembershipToken(token);
        if (string.IsNullOrWhiteSpace(authorizationHeader))
            return null;
        return new GroupCallingAuth(CallingSfu.RoomIdHex(groupId), authorizationHeader);
    }

    /// <summary>
    /// 官方 <c>ProfileKeyCredentialUseCase.forGroupSnapshot</c>：
    /// 调用凭据接口 → <c>receiveExpiringProfileKeyCredential</c> →
    /// <c>createProfileKeyCredentialPresentation</c>（keep=G.secretParams）。
    /// </summary>
    private async Task<byte[]> CreateMemberPresentationCoreAsync(
        string serviceId,
        byte[] profileKey,
        byte[] secret,
        bool staging,
        CancellationToken ct)
    {
        // Every step in this chain throws InvalidOperationException naming the service id, so
        // callers learn which member failed.
        var keyVersion = ProfileKeyNative.TryGetProfileKeyVersion(profileKey, serviceId)
            ?? throw new InvalidOperationException("无法计算 ProfileKey version：" + serviceId);
        // The context produced with the request must be kept and passed back when the server
        // response is received; the two are paired.
        var requestOk = GroupV2AuthNative.TryCreateProfileKeyCredentialRequest(
            staging,
            serviceId,
            profileKey,
            out var context,
            out var request);
        if (!requestOk)
            throw new InvalidOperationException("无法创建 ProfileKeyCredential 请求：" + serviceId);

        var response = await _rest.GetExpiringProfileKeyCredentialAsync(serviceId, keyVersion, request, ct)
            ?? throw new InvalidOperationException("服务器未返回 ProfileKeyCredential：" + serviceId);
        var credential = GroupV2AuthNative.TryReceiveExpiringProfileKeyCredential(staging, context, response)
            ?? throw new InvalidOperationException("无法接收 ProfileKeyCredential：" + serviceId);
        return GroupV2AuthNative.TryCreateProfileKeyPresentation(staging, secret, credential)
            ?? throw new InvalidOperationException("无法创建成员 presentation：" + serviceId);
    }

    /// <summary>
    /// 拉取 [当天起点, 当天起点+7d) 的群认证回执并缓存（12 小时内复用），
    /// 优先取当天的回执，否则取不晚于当天的最后一条。
    /// </summary>
    private async Task<byte[]?> GetReceivedCredentialAsync(string aci, string pni, CancellationToken ct)
    {
        // Credentials are keyed by UTC day start in Unix seconds, which is what PickCredential
        // compares against.
        var today = GroupV2AuthNative.DayStartUnixSeconds(DateTimeOffset.UtcNow);
        lock (_gate)
        {
            var creds = _credentials;
            // A cache hit needs a non-empty list, an age under 12 hours and a credential
            // PickCredential accepts; otherwise it falls through to a fresh fetch.
            if (creds is { Count: > 0 } && DateTimeOffset.UtcNow - _credentialsFetchedAt < CredentialTtl)
            {
                var hit = PickCredential(creds, today);
                if (hit is not null) return hit.Received;
            }
        }

        // The lock is released before the network call and taken again only to swap the cache.
        var from = today;
        // The requested window is seven days of seconds past today's start, e.g. from 1700006400
        // through 1700611200.
        var through = from + 7 * 86400UL;
        var items = await _rest.GetGroupAuthCredentialsAsync(from, through, ct);
        var staging = _rest.Options.Profile == SignalServerProfile.Staging;
        var parsed = new List<ReceivedGroupCredential>();
        foreach (var item in items)
        {
            // Entries that are blank, not valid Base64 or rejected by the native receive step are
            // dropped silently; the log line reports how many survived.
            if (string.IsNullOrWhiteSpace(item.Credential)) continue;
            byte[] raw;
            try { raw = Convert.FromBase64String(item.Credential); }
            catch { continue; }
            var rt = NormalizeRedemptionTime(item.RedemptionTime);
            var rec = GroupV2AuthNative.TryReceiveAuthCredential(staging, aci, pni, rt, raw);
            if (rec is { Length: > 0 }) parsed.Add(new ReceivedGroupCredential(rt, rec));
        }

        lock (_gate)
        {
            // The cache is replaced even when nothing parsed; an empty list fails the Count check
            // on the next call and forces another fetch.
            _credentials = parsed;
            _credentialsFetchedAt = DateTimeOffset.UtcNow;
        }
        Log($"auth-creds received={parsed.Count} of {items.Count}");
        return PickCredential(parsed, today)?.Received;
    }

    /// <summary>
    /// An exact match on today wins; otherwise the last credential in list order whose time is not
    /// after today is used, and an empty list gives null.
    /// </summary>
    private static ReceivedGroupCredential? PickCredential(IReadOnlyList<ReceivedGroupCredential> creds, ulong today)
        => creds.FirstOrDefault(c => c.RedemptionTime == today)
            ?? creds.LastOrDefault(c => c.RedemptionTime <= today);

    private sealed record ReceivedGroupCredential(ulong RedemptionTime, byte[] Received);

    internal readonly record struct GroupCallingAuth(string RoomIdHex, string AuthorizationHeader);

    /// <summary>
    /// Values between 1 and 99999 are scaled by 86400 into seconds, e.g. 19700 becomes 1702080000;
    /// zero and larger values pass through unchanged.
    /// </summary>
    private static ulong NormalizeRedemptionTime(ulong raw)
    {
        if (raw is > 0 and < 100000) return raw * 86400;
        return raw;
    }

    /// <summary>
    /// Tries the wrapped response first so that send endorsements travel with the group, then falls
    /// back to a bare Group, and returns null when neither parses.
    /// </summary>
    private static Group? TryParseGroup(byte[] raw, out byte[]? endorsements)
    {
        endorsements = null;
        try
        {
            var snap = GroupResponse.Parser.ParseFrom(raw);
            if (snap.Group is not null)
            {
                // Endorsements are only set when the wrapper carries non-empty bytes; otherwise
                // the out value stays null.
                if (snap.GroupSendEndorsementsResponse.Length > 0)
                    endorsements = snap.GroupSendEndorsementsResponse.ToByteArray();
                return snap.Group;
            }
        }
        catch (InvalidProtocolBufferException)
        {
        }

        try
        {
            return Group.Parser.ParseFrom(raw);
        }
        catch (InvalidProtocolBufferException)
        {
            return null;
        }
    }

    /// <summary>
    /// Order matters: the title, avatar and timer are decrypted before the members are stored, and
    /// the conversation row is upserted last so it starts from the stored state.
    /// </summary>
    private async Task ApplySnapshotAsync(Conversation conv, string selfAci, byte[] secret, Group group, byte[]? endorsements, CancellationToken ct)
    {
        var title = DecryptTitle(secret, group.Title);
        var avatarPath = await TryPersistAvatarAsync(conv.Id, secret, group.AvatarUrl, ct);
        var expire = DecryptExpireTimer(secret, group.DisappearingMessagesTimer);
        var contacts = await _messages.ListContactsAsync(ct);
        var memberRows = new List<GroupMemberRow>();
        foreach (var member in group.Members)
        {
            try
            {
                // A member that throws is logged and skipped, so it is absent from the rows passed
                // to ReplaceGroupMembersAsync while the rest of the group still applies.
                var sid = await UpsertMemberAsync(secret, member, selfAci, contacts, ct);
                if (!string.IsNullOrWhiteSpace(sid))
                {
                    memberRows.Add(new GroupMemberRow(
                        sid,
                        member.Role == Member.Types.Role.Administrator,
                        DecryptUtf8(secret, member.LabelEmoji),
                        DecryptUtf8(secret, member.LabelString)));
                }
            }
            catch (Exception ex)
            {
                Log($"member fail {conv.Id}: {ex.Message}");
            }
        }

        // Replaces the full member set and records the snapshot's version in the same call.
        await _messages.ReplaceGroupMembersAsync(conv.Id, memberRows, group.Version, ct);
        var description = DecryptDescription(secret, group.Description);
        await _messages.SetGroupDescriptionAsync(conv.Id, description, ct);
        if (group.AccessControl is not null)
        {
            await _messages.SetGroupAccessControlAsync(
                conv.Id,
                (int)group.AccessControl.Attributes,
                (int)group.AccessControl.Members,
                ct);
        }

        await _messages.SetGroupInviteLinkStateAsync(
            conv.Id,
            group.InviteLinkPassword.Length > 0 ? group.InviteLinkPassword.ToByteArray() : null,
            (int)(group.AccessControl?.AddFromInviteLink ?? AccessControl.Types.AccessRequired.Unsatisfiable),
            ct);
        await TrySaveGroupSendEndorsementsAsync(conv.Id, selfAci, secret, group, endorsements, ct);
        await _messages.SetGroupTerminatedAsync(conv.Id, group.Terminated, ct);

        // Re-reads the stored row so that the upsert builds on what the calls above wrote rather
        // than on the caller's copy, falling back to that copy when the read returns nothing.
        var latest = await _messages.GetConversationAsync(conv.Id, ct) ?? conv;
        var updated = latest with
        {
            Title = string.IsNullOrWhiteSpace(title) ? latest.Title : title,
            AvatarPath = avatarPath ?? latest.AvatarPath,
            ServiceId = latest.ServiceId,
            IsGroup = true
        };
        await _messages.UpsertConversationAsync(updated, ct);
        // The expire timer is written only when it decrypted; otherwise the stored timer is left
        // untouched.
        if (expire is not null)
            await _messages.SetConversationExpireTimerAsync(conv.Id, expire.Value, ct);

        // Read once more so that the emitted event carries the row as finally stored, including
        // the timer.
        var fresh = await _messages.GetConversationAsync(conv.Id, ct) ?? updated;
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(fresh), ct);
        Log($"updated {conv.Id} title={title ?? latest.Title} members={group.Members.Count}");
    }

    /// <summary>
    /// 逐页拉 /v1/groups/logs/，逐条汇总 GroupChange.actions，
    /// 终态携带 Group 快照时按快照应用。
    /// </summary>
    private async Task<bool> TryApplyLogsAsync(Conversation conv, string selfAci, byte[] secret, string basicAuth, uint fromVersion, CancellationToken ct)
    {
        // Returns true when a state snapshot was applied, or when the last page had no entries at
        // all; it returns false on a parse failure or when entries arrived without any state.
        GroupChanges? lastPage = null;
        Group? lastState = null;
        byte[]? endorsements = null;
        var summaries = new List<GroupChangeLogEntry>();
        var contacts = await _messages.ListContactsAsync(ct);
        var version = fromVersion;
        // At most four pages are fetched in one call, whatever the server reports.
        for (var page = 0; page < 4; page++)
        {
            var (raw, statusCode, range) = await _rest.GetGroupV2LogsAsync(basicAuth, version, ct);
            GroupChanges groupChanges;
            try
            {
                groupChanges = GroupChanges.Parser.ParseFrom(raw);
            }
            catch
            {
                return false;
            }

            lastPage = groupChanges;
            foreach (var entry in groupChanges.GroupChanges_)
            {
                // Only changes with non-empty actions become log summaries; the latest GroupState
                // seen across all pages is kept for the snapshot.
                if (entry.GroupChange is { Actions.Length: > 0 })
                {
                    var rev = TryReadRevision(entry.GroupChange);
                    summaries.Add(new GroupChangeLogEntry(rev, GroupChangeLogFormatter.Summarize(secret, entry.GroupChange, contacts, selfAci)));
                }

                if (entry.GroupState is not null)
                    lastState = entry.GroupState;
            }

            if (groupChanges.GroupSendEndorsementsResponse.Length > 0)
                endorsements = groupChanges.GroupSendEndorsementsResponse.ToByteArray();

            // Paging continues only on HTTP 206 with a parsable Content-Range whose next version
            // moves forward, which guards against looping on the same page.
            if (statusCode != 206 || !TryNextLogVersion(range, out var next) || next <= version)
                break;
            version = next;
        }

        if (summaries.Count > 0)
            await _messages.AppendGroupChangeLogAsync(conv.Id, summaries, ct);

        if (lastState is not null)
        {
            await ApplySnapshotAsync(conv, selfAci, secret, lastState, endorsements, ct);
            Log($"logs applied {conv.Id} entries={summaries.Count} version={lastState.Version}");
            return true;
        }

        return lastPage is not null && lastPage.GroupChanges_.Count == 0;
    }

    /// <summary>
    /// Returns 0 when the actions are empty or unparsable, so such entries are logged under
    /// revision 0.
    /// </summary>
    private static uint TryReadRevision(GroupChange change)
    {
        try
        {
            return change.Actions.Length == 0
                ? 0
                : GroupChange.Types.Actions.Parser.ParseFrom(change.Actions).Version;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Takes the number between the first dash and the slash as the last inclusive version, e.g.
    /// "versions 10-19/40" gives next = 20.
    /// </summary>
    private static bool TryNextLogVersion(string? contentRange, out uint next)
    {
        next = 0;
        if (string.IsNullOrWhiteSpace(contentRange)) return false;
        var dash = contentRange.IndexOf('-');
        var slash = contentRange.IndexOf('/');
        if (dash < 0 || slash < 0 || slash <= dash) return false;
        if (!uint.TryParse(contentRange[(dash + 1)..slash], out var lastInclusive)) return false;
        next = lastInclusive + 1;
        return true;
    }

    /// <summary>
    /// Returns null for a user id that is not 65 bytes, fails to decrypt or is a PNI; for our own
    /// ACI it returns the id without touching contacts or profiles.
    /// </summary>
    private async Task<string?> UpsertMemberAsync(byte[] secret, Member member, string selfAci, IReadOnlyList<ContactRecord> contacts, CancellationToken ct)
    {
        if (member.UserId.Length != 65) return null;
        var serviceId = GroupV2Native.TryDecryptServiceId(secret, member.UserId.Span);
        if (string.IsNullOrWhiteSpace(serviceId) || serviceId.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (string.Equals(serviceId, selfAci, StringComparison.OrdinalIgnoreCase))
            return serviceId;
        byte[]? profileKey = null;
        // The profile key is decrypted only when its ciphertext is 65 bytes and the service id
        // encodes into the bytes that decryption needs.
        if (member.ProfileKey.Length == 65 && GroupV2Native.TryEncodeServiceId(serviceId, out var uuidBytes))
        {
            profileKey = GroupV2Native.TryDecryptProfileKey(secret, member.ProfileKey.Span, uuidBytes);
        }

        var existing = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, serviceId, StringComparison.OrdinalIgnoreCase));
        // Existing contact fields are carried over, the profile name falls back to the service id,
        // and a newly decrypted profile key wins over the stored one.
        await _messages.UpsertContactAsync(new ContactRecord
        {
            ServiceId = serviceId,
            Number = existing?.Number,
            ProfileName = existing?.ProfileName ?? serviceId,
            ProfileKey = profileKey ?? existing?.ProfileKey,
            About = existing?.About,
            AvatarPath = existing?.AvatarPath
        }, ct);

        var key = profileKey ?? existing?.ProfileKey;
        // A profile refresh needs a 32-byte key; its failures are swallowed so they cannot fail
        // the member upsert.
        if (key is { Length: 32 })
        {
            try
            {
                await _profiles.RefreshAsync(serviceId, key, ct, false, true);
            }
            catch
            {
            }
        }

        return serviceId;
    }

    private async Task TrySaveGroupSendEndorsementsAsync(
        string conversationId,
        string selfAci,
        byte[] secret,
        Group group,
        byte[]? endorsements,
        CancellationToken ct)
    {
        // Nothing is saved without endorsement bytes.
        if (endorsements is not { Length: > 0 }) return;

        var memberServiceIds = new List<string>(group.Members.Count);
        foreach (var member in group.Members)
        {
            // A single member that does not resolve to an ACI aborts the whole save, so
            // endorsements are stored only alongside a complete member list.
            if (member.UserId.Length != 65) return;
            var sid = GroupV2Native.TryDecryptServiceId(secret, member.UserId.Span);
            if (string.IsNullOrWhiteSpace(sid) || sid.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
                return;
            memberServiceIds.Add(sid);
        }

        // Endorsements are also skipped unless our own ACI is among the members.
        if (memberServiceIds.Count == 0 || !memberServiceIds.Exists(m =>
                string.Equals(m, selfAci, StringComparison.OrdinalIgnoreCase)))
            return;

        await _messages.SaveGroupSendEndorsementsAsync(conversationId, endorsements, memberServiceIds, ct);
    }

    /// <summary>
    /// Returns null for empty ciphertext, failed decryption, an unparsable blob, a blob of another
    /// kind or blank text; otherwise it returns the trimmed description.
    /// </summary>
    private static string? DecryptDescription(byte[] secret, ByteString ciphertext)
    {
        if (ciphertext.IsEmpty) return null;
        var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext.Span);
        if (plain is not { Length: > 0 }) return null;
        try
        {
            var blob = GroupAttributeBlob.Parser.ParseFrom(plain);
            return blob.ContentCase == GroupAttributeBlob.ContentOneofCase.DescriptionText &&
                   !string.IsNullOrWhiteSpace(blob.DescriptionText)
                ? blob.DescriptionText.Trim()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the other helpers, the plaintext here is read as raw UTF-8 rather than as an
    /// attribute blob; whitespace-only text becomes null.
    /// </summary>
    private static string? DecryptUtf8(byte[] secret, ByteString ciphertext)
    {
        if (ciphertext.IsEmpty) return null;
        var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext.Span);
        if (plain is not { Length: > 0 }) return null;
        var text = System.Text.Encoding.UTF8.GetString(plain).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static string? DecryptTitle(byte[] secret, ByteString ciphertext)
    {
        if (ciphertext.IsEmpty) return null;
        var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext.Span);
        if (plain is not { Length: > 0 }) return null;
        try
        {
            var blob = GroupAttributeBlob.Parser.ParseFrom(plain);
            return blob.ContentCase == GroupAttributeBlob.ContentOneofCase.Title && !string.IsNullOrWhiteSpace(blob.Title)
                ? blob.Title.Trim()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The duration is cast from the blob's unsigned value to int; any other blob kind or a decode
    /// error gives null.
    /// </summary>
    private static int? DecryptExpireTimer(byte[] secret, ByteString ciphertext)
    {
        if (ciphertext.IsEmpty) return null;
        var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext.Span);
        if (plain is not { Length: > 0 }) return null;
        try
        {
            var blob = GroupAttributeBlob.Parser.ParseFrom(plain);
            return blob.ContentCase == GroupAttributeBlob.ContentOneofCase.DisappearingMessagesDuration
                ? (int)blob.DisappearingMessagesDuration
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<string?> TryPersistAvatarAsync(string conversationId, byte[] secret, string avatarUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl)) return null;
        try
        {
            // An absolute URL is reduced to its path without the leading slash, and a relative
            // value is used as given; the download always uses CDN 0.
            var path = avatarUrl;
            if (Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri))
                path = uri.AbsolutePath.TrimStart('/');
            var ciphertext = await _rest.DownloadCdnPathAsync(path, cdnNumber: 0, ct);
            var plain = GroupV2Native.TryDecryptBlob(secret, ciphertext);
            if (plain is not { Length: > 0 }) return null;
            byte[] bytes;
            try
            {
                var blob = GroupAttributeBlob.Parser.ParseFrom(plain);
                // Uses the avatar bytes when the plaintext parses as an avatar blob, and the raw
                // plaintext otherwise.
                bytes = blob.ContentCase == GroupAttributeBlob.ContentOneofCase.Avatar
                    ? blob.Avatar.ToByteArray()
                    : plain;
            }
            catch
            {
                bytes = plain;
            }

            if (bytes.Length == 0) return null;
            var root = Path.Combine(_dataDirectory!, "avatars");
            Directory.CreateDirectory(root);
            var safe = SanitizeFileName(conversationId);
            // The file name depends only on the conversation, so each refresh overwrites the
            // previous avatar and always uses the .jpg extension.
            var file = Path.Combine(root, $"{safe}.jpg");
            await File.WriteAllBytesAsync(file, bytes, ct);
            return file;
        }
        catch (Exception ex)
        {
            // Any failure in downloading, decrypting or writing is logged and returns null, which
            // leaves the stored avatar path unchanged.
            Log($"avatar fail {conversationId}: {ex.Message}");
            return null;
        }
    }

    private static string SanitizeFileName(string value)
    {
        // Keeps only letters, digits, '-' and '_', e.g. "group:ab/c" becomes "groupabc"; when
        // nothing survives, a random GUID is used, so the name differs on every call.
        var chars = value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray();
        return chars.Length == 0 ? Guid.NewGuid().ToString("N") : new string(chars);
    }

    private void Log(string line)
    {
        try
        {
            // Lines are stamped with local time, and write errors are swallowed so that logging
            // can never break a sync.
            File.AppendAllText(_logPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
            // ignored
        }
    }
}
