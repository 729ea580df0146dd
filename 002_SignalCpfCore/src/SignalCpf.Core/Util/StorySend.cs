/*
 * Pure helpers for sending stories. They pick recipients for My Story, custom distribution lists
 * and group stories from conversation records. They convert distribution lists to and from storage
 * records and build the sync Sent message that lists each story recipient. Recipient selection
 * runs through IsMyStoryDestination and GroupRecipients, which drop self, PNI, group placeholders
 * and non-GUID values, so callers get only ACI strings. StorySendStateWire turns per-recipient
 * send states into labels, allows only forward status changes and groups states into header and
 * entry lines; StoryTextBackgroundWire maps the three text-background modes to colors and writes
 * them onto a TextAttachment.
 */
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;
using Belvevio;

namespace SignalCpf.Core.Util;

/// <summary>
/// 动态发送 / My Story / 分发列表：纯函数与组装逻辑。
/// </summary>
public static class StorySend {
    /// <summary>
    /// Distribution list id that IsMyStoryId treats as My Story; CreateSent also uses it as the
    /// default list id.
    /// </summary>
    public const string MyStoryId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Limit applied by TryNormalizeText, counted in UTF-16 chars after trimming.
    /// </summary>
    public const int MaxTextChars = 700;
    /// <summary>
    /// Limit applied by TryNormalizeListName, counted after trimming.
    /// </summary>
    public const int MaxListNameChars = 128;
    /// <summary>默认动态背景色。</summary>
    public const uint DefaultBackground = 0xFF688BD4; // ~ ARGB(255,104,139,212)
    /// <summary>
    /// Text color used when the text background mode is None.
    /// </summary>
    public const uint DefaultForeground = 0xFFFFFFFF;

    public static bool AreStoriesEnabled(bool storiesDisabled) => !storiesDisabled;

    /// <summary>
    /// Throws InvalidOperationException when stories are turned off, so a send path can stop before
    /// doing any work.
    /// </summary>
    public static void ThrowIfDisabled(bool storiesDisabled) {
        if (storiesDisabled) throw new InvalidOperationException("已关闭动态");
    }

    /// <summary>
    /// Case-insensitive, and null or blank gives false; for example image/png and video/webm pass,
    /// while image/svg+xml and video/avi fail.
    /// </summary>
    public static bool IsMediaContentType(string? contentType) {
        if (string.IsNullOrWhiteSpace(contentType)) return false;
        // SVG 不是可截帧/缩略的发送介质，仅允许 raster 与视频
        if (contentType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase)) return false;
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
        return contentType.Equals("video/mp4", StringComparison.OrdinalIgnoreCase)
            || contentType.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase)
            || contentType.Equals("video/webm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats both image/gif and image/gif+mp4 as GIF, case-insensitively; null gives false.
    /// </summary>
    public static bool IsGif(string? contentType) =>
        contentType is not null
        && (contentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase)
            || contentType.Equals("image/gif+mp4", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null for null or blank text, otherwise the trimmed text cut to MaxTextChars; for
    /// example, 800 chars after trimming become the first 700.
    /// </summary>
    public static string? TryNormalizeText(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        return t.Length <= MaxTextChars ? t : t[..MaxTextChars];
    }

    /// <summary>会话是否可作为 My Story 默认收件人（直连联系人，非群、非自己、非拉黑、非消息请求）。</summary>
    public static bool IsMyStoryDestination(Conversation conv, string localAci) =>
        IsMyStoryDestination(conv.Id, conv.ServiceId, conv.IsGroup, conv.IsBlocked, conv.IsMessageRequest, localAci);

    /// <param name="id">会话 Id（联系人多为 ACI）。</param>
    public static bool IsMyStoryDestination(string id, string? serviceId, bool isGroup, bool isBlocked, bool isMessageRequest, string localAci) {
        // Groups, blocked contacts and pending message requests never receive My Story.
        if (isGroup || isBlocked || isMessageRequest) return false;
        // Also rejects conversations whose id or service id has the group id form even when the
        // group flag is unset.
        if (GroupV2Native.IsGroupConversationId(id) || GroupV2Native.IsGroupConversationId(serviceId)) return false;
        // Prefer the service id and fall back to the conversation id when it is blank.
        var target = string.IsNullOrWhiteSpace(serviceId) ? id : serviceId!;
        // PNI-prefixed targets are excluded, so only ACI recipients get through.
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)) return false;
        // Both the chosen target and the raw id are checked against the local ACI, so a self
        // conversation is skipped whichever field holds it.
        if (string.Equals(target, localAci, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, localAci, StringComparison.OrdinalIgnoreCase)) return false;
        // Last gate: the target must parse as a GUID, so any other id shape is dropped.
        return Guid.TryParse(target, out _);
    }

    /// <summary>
    /// Returns unique trimmed targets in conversation order; duplicates match case-insensitively
    /// and the first spelling is kept.
    /// </summary>
    public static IReadOnlyList<string> Recipients(IEnumerable<Conversation> conversations, string localAci) {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in conversations) {
            if (!IsMyStoryDestination(c, localAci)) continue;
            var target = string.IsNullOrWhiteSpace(c.ServiceId) ? c.Id : c.ServiceId!;
            if (seen.Add(target.Trim())) list.Add(target.Trim());
        }
        return list;
    }

    // --- 群动态目标（用会话上的 masterKey，不做名册解析） ---

    /// <summary>会话是否为可发送动态的群（未拉黑且带可解析的群 masterKey）。</summary>
    public static bool IsGroupStoryTarget(Conversation conv) =>
        IsGroupStoryTarget(conv.Id, conv.ServiceId, conv.IsGroup, conv.IsBlocked);

    /// <summary>
    /// True only when not blocked, flagged or shaped as a group, and carrying a parseable master
    /// key in the service id or, failing that, the id.
    /// </summary>
    public static bool IsGroupStoryTarget(string id, string? serviceId, bool isGroup, bool isBlocked) {
        if (isBlocked) return false;
        if (!isGroup && !GroupV2Native.IsGroupConversationId(id) && !GroupV2Native.IsGroupConversationId(serviceId)) return false;
        return GroupV2Native.TryParseMasterKey(serviceId, out _) || GroupV2Native.TryParseMasterKey(id, out _);
    }

    /// <summary>会话名册里明确 blocked=true 的直连联系人（ServiceId 与 Id 均收入）。</summary>
    public static IReadOnlyList<string> BlockedDirectIds(IEnumerable<Conversation> conversations) {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in conversations) {
            // Only blocked direct contacts count; groups are skipped here by flag and on the next
            // line by id form.
            if (!c.IsBlocked || c.IsGroup) continue;
            if (GroupV2Native.IsGroupConversationId(c.Id) || GroupV2Native.IsGroupConversationId(c.ServiceId)) continue;
            // Both identifiers go in so GroupRecipients can match a member by either; the id is
            // added only when it differs from the service id.
            if (!string.IsNullOrWhiteSpace(c.ServiceId) && seen.Add(c.ServiceId.Trim())) list.Add(c.ServiceId.Trim());
            if (!string.IsNullOrWhiteSpace(c.Id) && !string.Equals(c.Id, c.ServiceId, StringComparison.OrdinalIgnoreCase)
                && seen.Add(c.Id.Trim())) list.Add(c.Id.Trim());
        }
        return list;
    }

    /// <summary>
    /// Null or blank counts as My Story too, so a list with no id resolves to the default list.
    /// </summary>
    public static bool IsMyStoryId(string? id) =>
        string.IsNullOrWhiteSpace(id) || string.Equals(id.Trim(), MyStoryId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A custom list is any non-My-Story list whose deletion timestamp is zero or negative.
    /// </summary>
    public static bool IsActiveCustomList(StoryDistributionList? list) =>
        list is not null && !IsMyStoryId(list.Id) && list.DeletedAtMs <= 0;

    /// <summary>仅返回未删除的 My Story 列表；已删除的 tombstone 视同没有。</summary>
    public static StoryDistributionList? ActiveMyStory(StoryDistributionList? list) =>
        list is { } && IsMyStoryId(list.Id) && list.DeletedAtMs <= 0 ? list : null;

    /// <summary>
    /// Storage list identifiers must be exactly 16 bytes, read as a big-endian GUID and formatted
    /// lowercase with dashes; any other length gives null.
    /// </summary>
    public static string? TryParseListId(ReadOnlySpan<byte> identifier) =>
        identifier.Length == 16 ? GuidCompat.FromBytes(identifier, bigEndian: true).ToString("D").ToLowerInvariant() : null;

    /// <summary>UUID 字符串或 storage 17 字节格式（0x01 前缀=PNI）。</summary>
    public static string? TryParseServiceId(string? text, ReadOnlySpan<byte> binary) {
        // Text wins over binary: when text is present, binary is not consulted even if the text
        // fails to parse.
        if (!string.IsNullOrWhiteSpace(text)) {
            var t = text.Trim();
            // A PNI: prefix in any case is kept and rewritten as upper-case PNI: before a
            // lowercase GUID, so 'pni:ABCD…' becomes 'PNI:abcd…'.
            bool pni = t.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase);
            var body = pni ? t[4..] : t;
            if (!Guid.TryParse(body, out var g)) return null;
            return (pni ? "PNI:" : "") + g.ToString("D").ToLowerInvariant();
        }
        // Sixteen bytes are a bare ACI.
        if (binary.Length == 16)
            return GuidCompat.FromBytes(binary, bigEndian: true).ToString("D").ToLowerInvariant();
        // Seventeen bytes carry a kind prefix; only a first byte of 1 marks PNI, and any other
        // value yields a plain ACI string.
        if (binary.Length == 17) {
            var g = GuidCompat.FromBytes(binary[1..], bigEndian: true).ToString("D").ToLowerInvariant();
            return binary[0] == 1 ? "PNI:" + g : g;
        }
        return null;
    }

    /// <summary>
    /// Returns null when the record is missing or its identifier is not 16 bytes.
    /// </summary>
    public static StoryDistributionList? TryFromStorage(StoryDistributionListRecord? record) {
        if (record is null) return null;
        var id = TryParseListId(record.Identifier.Span);
        if (id is null) return null;
        var members = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Text ids are read first, then binary ones; the shared set drops a member that appears in
        // both forms and keeps the text-derived position.
        foreach (var t in record.RecipientServiceIds) {
            var sid = TryParseServiceId(t, default);
            if (sid is not null && seen.Add(sid)) members.Add(sid);
        }
        foreach (var b in record.RecipientServiceIdsBinary) {
            var sid = TryParseServiceId(null, b.Span);
            if (sid is not null && seen.Add(sid)) members.Add(sid);
        }
        // DeletedAtTimestamp is cast from ulong to long; a null or blank name becomes the empty
        // string.
        return new StoryDistributionList(
            id,
            record.Name?.Trim() ?? "",
            members,
            (long)record.DeletedAtTimestamp,
            record.AllowsReplies,
            record.IsBlockList);
    }

    // --- 分发列表解析与收件人 ---

    public static IReadOnlyList<string> RecipientsForList(IEnumerable<string> members, string localAci,
        IEnumerable<string>? blockedServiceIds = null) =>
        GroupRecipients(members, localAci, blockedServiceIds);

    /// <summary>
    /// My Story：无有效列表时用全部直连会话；排除列表模式下从直连中剔除名册成员，否则只取名册成员。
    /// 名册成员中自己、PNI、群占位与已拉黑用户不作为收件人。
    /// </summary>
    public static IReadOnlyList<string> RecipientsForMyStory(IEnumerable<Conversation> conversations,
        string localAci, StoryDistributionList? myStory) {
        // Fallback set: every valid direct conversation.
        var fromConvos = Recipients(conversations, localAci);
        var my = ActiveMyStory(myStory);
        // A missing or deleted My Story list means all direct conversations receive the story.
        if (my is null) return fromConvos;
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roster members pass through GroupRecipients with blocked direct ids, so self, PNI, group
        // placeholders and blocked users never count as listed.
        foreach (var id in RecipientsForList(my.RecipientServiceIds, localAci, BlockedDirectIds(conversations)))
            listed.Add(id);
        // Block-list mode: conversations A, B and C with roster {B} send to A and C.
        if (my.IsBlockList) {
            // 排除列表：所有直连减去名册成员
            return fromConvos.Where(id => !listed.Contains(id)).ToList();
        }
        // Allow-list mode returns the filtered roster itself, so a member does not need a
        // conversation to be included.
        return RecipientsForList(my.RecipientServiceIds, localAci, BlockedDirectIds(conversations));
    }

    /// <summary>
    /// Blocked ids are compared case-insensitively against the trimmed member.
    /// </summary>
    public static IReadOnlyList<string> GroupRecipients(IEnumerable<string> members, string localAci,
        IEnumerable<string>? blockedServiceIds = null) {
        var blocked = new HashSet<string>(blockedServiceIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in members) {
            if (string.IsNullOrWhiteSpace(m)) continue;
            var t = m.Trim();
            // Self is dropped; with a null localAci no member matches, so nothing is dropped here.
            if (string.Equals(t, localAci, StringComparison.OrdinalIgnoreCase)) continue;
            if (GroupV2Native.IsGroupConversationId(t)) continue; // group_... 占位：必须先服务端解析
            if (t.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)) continue;
            if (blocked.Contains(t)) continue;
            // Only GUID-shaped values survive, and they are kept as spelled, not reformatted.
            if (!Guid.TryParse(t, out _)) continue;
            // Case-insensitive de-dup keeps the first spelling and its position.
            if (seen.Add(t)) list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// 为已发送的动态组装同步 Sent 消息：每个收件人记录是否可回复及所属分发列表。
    /// </summary>
    public static SyncMessage.Types.Sent CreateSent(StoryMessage story, long timestampMs, IReadOnlyList<string> destinations,
        string distributionListId = MyStoryId) {
        // The timestamp is cast to ulong; every recipient gets the same reply flag, taken from the
        // story.
        var sent = new SyncMessage.Types.Sent {
            Timestamp = (ulong)timestampMs,
            StoryMessage = story
        };
        foreach (var dest in destinations) {
            var recipient = new SyncMessage.Types.Sent.Types.StoryMessageRecipient {
                DestinationServiceId = dest,
                IsAllowedToReply = story.AllowsReplies
            };
            // A blank list id leaves DistributionListIds empty for every recipient.
            if (!string.IsNullOrWhiteSpace(distributionListId))
                recipient.DistributionListIds.Add(distributionListId);
            sent.StoryMessageRecipients.Add(recipient);
        }
        return sent;
    }

    // --- My Story 隐私与自定义列表 ---

    /// <summary>规范化列表名：非必填时允许空名（返回 ""）。</summary>
    public static string? TryNormalizeListName(string? name, bool required) {
        // Blank names give null when a name is required, else the empty string.
        if (string.IsNullOrWhiteSpace(name)) return required ? null : "";
        var t = name.Trim();
        // Cut to MaxListNameChars after trimming.
        if (t.Length > MaxListNameChars) t = t[..MaxListNameChars];
        return required && t.Length == 0 ? null : t;
    }

    /// <summary>逗号/分号/换行/空白分隔的 ACI 列表。</summary>
    public static IReadOnlyList<string> ParseMembers(string? text, string? localAci = null) {
        // Blank input gives an empty array.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var parts = text.Split(new[] { ',', ';', '\n', '\r', ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var raw = new List<string>();
        foreach (var p in parts) {
            // Parsed tokens become lowercase GUID form; unparsable tokens stay raw and are then
            // dropped by the GUID check in GroupRecipients, as are PNI ones, so 'x, PNI:<uuid>'
            // yields nothing.
            var sid = TryParseServiceId(p, default) ?? p.Trim();
            raw.Add(sid);
        }
        // No blocked list is passed, so blocked users are not filtered here.
        return RecipientsForList(raw, localAci);
    }

    /// <summary>编辑页「名册」文本（ACI 以逗号分隔）。</summary>
    public static string FormatMembers(IEnumerable<string>? members) =>
        members is null ? "" : string.Join(", ", members);

    /// <summary>
    /// New lists get a fresh lowercase GUID id, no deletion timestamp and allow-list mode
    /// (IsBlockList false).
    /// </summary>
    public static StoryDistributionList CreateCustom(string name, IReadOnlyList<string> members, bool allowsReplies = true) =>
        new(Guid.NewGuid().ToString("D").ToLowerInvariant(), name, members, 0, allowsReplies, false);

    /// <summary>
    /// A tombstone keeps only the id and deletion time; name, members and flags are cleared,
    /// matching what ToStorageRecord writes for deleted lists.
    /// </summary>
    public static StoryDistributionList Tombstone(string id, long deletedAtMs) =>
        new(id, "", Array.Empty<string>(), deletedAtMs, false, false);

    /// <summary>
    /// Big-endian 16-byte form of a GUID string, the same byte order TryParseListId reads back;
    /// null when the id is not a GUID.
    /// </summary>
    public static byte[]? TryIdBytes(string? id) {
        if (!Guid.TryParse(id, out var g)) return null;
        var bytes = new byte[16];
        return g.TryWriteBytes(bytes, bigEndian: true, out _) ? bytes : null;
    }

    public static StoryDistributionListRecord? ToStorageRecord(StoryDistributionList? list) {
        // A null list or a non-GUID id gives null.
        var idBytes = TryIdBytes(list?.Id);
        if (list is null || idBytes is null) return null;
        // Any positive DeletedAtMs marks a tombstone; zero or negative is written as 0, meaning
        // live.
        var deleted = list.DeletedAtMs > 0;
        var record = new StoryDistributionListRecord {
            Identifier = Google.Protobuf.ByteString.CopyFrom(idBytes),
            // 已删除的 tombstone 名称置空
            Name = deleted ? "" : (list.Name ?? ""),
            DeletedAtTimestamp = (ulong)(deleted ? list.DeletedAtMs : 0),
            AllowsReplies = !deleted && list.AllowsReplies,
            IsBlockList = !deleted && list.IsBlockList
        };
        // Tombstones are written without members.
        if (deleted) return record;
        foreach (var m in list.RecipientServiceIds) {
            // 列表只收 ACI；PNI 与无效值不写入
            var parsed = TryParseServiceId(m, default);
            // Members are normalized through TryParseServiceId; PNI entries and unparsable ones
            // are skipped.
            if (parsed is null || parsed.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)
                               || !Guid.TryParse(parsed, out _)) continue;
            // Each ACI is written twice, as text and as 16 big-endian bytes, so readers of either
            // form see the same list.
            record.RecipientServiceIds.Add(parsed);
            var bytes = new byte[16];
            if (Guid.TryParse(parsed, out var g) && g.TryWriteBytes(bytes, bigEndian: true, out _))
                record.RecipientServiceIdsBinary.Add(Google.Protobuf.ByteString.CopyFrom(bytes));
        }
        return record;
    }

    /// <summary>
    /// True when both are null, false when only one is.
    /// </summary>
    public static bool StorageRecordsEqual(StoryDistributionListRecord? left, StoryDistributionListRecord? right) {
        if (left is null || right is null) return left is null == right is null;
        // Scalar fields must match exactly; the name comparison is case-sensitive and the
        // identifier is compared byte for byte.
        if (left.DeletedAtTimestamp != right.DeletedAtTimestamp || left.AllowsReplies != right.AllowsReplies
            || left.IsBlockList != right.IsBlockList
            || !string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            || !left.Identifier.Span.SequenceEqual(right.Identifier.Span))
            return false;
        // Text members compare order-insensitively and case-insensitively: counts must match, and
        // each right entry must remove an entry from the left set.
        if (left.RecipientServiceIds.Count != right.RecipientServiceIds.Count) return false;
        var set = new HashSet<string>(left.RecipientServiceIds, StringComparer.OrdinalIgnoreCase);
        foreach (var id in right.RecipientServiceIds)
            if (!set.Remove(id)) return false;
        if (set.Count != 0) return false;
        // Binary members compare order-insensitively by exact bytes, using their base64 text as
        // set keys.
        if (left.RecipientServiceIdsBinary.Count != right.RecipientServiceIdsBinary.Count) return false;
        var binary = new HashSet<string>(left.RecipientServiceIdsBinary.Select(b => b.ToBase64()), StringComparer.Ordinal);
        foreach (var b in right.RecipientServiceIdsBinary)
            if (!binary.Remove(b.ToBase64())) return false;
        return binary.Count == 0;
    }

    /// <summary>会话设置了 hideStory 时，按会话 Id 或 ServiceId 命中即隐藏收到的动态。</summary>
    public static bool HidesInboundStory(Conversation conversation, string storyConversationId) {
        // Only conversations with HideStory set can hide anything; a null conversation gives
        // false.
        if (conversation is not { HideStory: true }) return false;
        // A blank story conversation id never matches.
        if (string.IsNullOrWhiteSpace(storyConversationId)) return false;
        // Match on the id, else on a non-blank service id, both case-insensitively.
        if (string.Equals(conversation.Id, storyConversationId, StringComparison.OrdinalIgnoreCase)) return true;
        return !string.IsNullOrWhiteSpace(conversation.ServiceId)
               && string.Equals(conversation.ServiceId, storyConversationId, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>动态各收件人发送状态 → 本地稳定字符串与显示。</summary>
public static class StorySendStateWire {
    /// <summary>
    /// Unlisted values map to the empty string.
    /// </summary>
    public static string Label(StorySendStatus status) => status switch {
        StorySendStatus.Pending => "发送中",
        StorySendStatus.Sent => "已发送",
        StorySendStatus.Delivered => "已送达",
        StorySendStatus.Read => "已读",
        StorySendStatus.Viewed => "已查看",
        StorySendStatus.Failed => "发送失败",
        _ => ""
    };

    public static bool TryParse(string? raw, out StorySendStatus status) {
        // 仅认已定义的枚举值；不可把“未知/占位”默认为 Pending（否则会覆盖真实已读态）
        if (!Enum.TryParse<StorySendStatus>(raw, ignoreCase: true, out status)) return false;
        // Enum.TryParse also accepts numeric strings and names in any case; this check rejects any
        // parsed value outside the six named states.
        return status is StorySendStatus.Pending or StorySendStatus.Sent or StorySendStatus.Delivered
            or StorySendStatus.Read or StorySendStatus.Viewed or StorySendStatus.Failed;
    }

    /// <summary>
    /// Enum name, the form TryParse reads back.
    /// </summary>
    public static string Format(StorySendStatus status) => status.ToString();

    /// <summary>只有 Pending 可标记为 Failed；Failed 可被成功态覆盖；其余只能向更高状态推进。</summary>
    public static bool CanUpgrade(StorySendStatus current, StorySendStatus next) {
        // The same state is never an upgrade.
        if (current == next) return false;
        // Failed is reachable only from Pending, so Sent→Failed gives false.
        if (next == StorySendStatus.Failed) return current == StorySendStatus.Pending;
        // From Failed, any success state is accepted, but Failed→Pending gives false.
        if (current == StorySendStatus.Failed)
            return next is StorySendStatus.Sent or StorySendStatus.Delivered
                or StorySendStatus.Read or StorySendStatus.Viewed;
        // Otherwise rank must rise: Sent→Read is true (1→3) and Read→Delivered is false (3→2).
        return Rank(next) > Rank(current);
    }

    /// <summary>
    /// Failed and unlisted values rank -1; CanUpgrade handles Failed before it reaches Rank.
    /// </summary>
    public static int Rank(StorySendStatus status) => status switch {
        StorySendStatus.Pending => 0,
        StorySendStatus.Sent => 1,
        StorySendStatus.Delivered => 2,
        StorySendStatus.Read => 3,
        StorySendStatus.Viewed => 4,
        _ => -1
    };

    public static bool TryFromReceipt(ReceiptMessage.Types.Type type, out StorySendStatus status) {
        // Unknown receipt types set status to Pending but return false, so the out value must not
        // be used then.
        status = type switch {
            ReceiptMessage.Types.Type.Delivery => StorySendStatus.Delivered,
            ReceiptMessage.Types.Type.Read => StorySendStatus.Read,
            ReceiptMessage.Types.Type.Viewed => StorySendStatus.Viewed,
            _ => StorySendStatus.Pending
        };
        return type is ReceiptMessage.Types.Type.Delivery or ReceiptMessage.Types.Type.Read
            or ReceiptMessage.Types.Type.Viewed;
    }

    /// <summary>收件人是否就是发送者自己（显示时跳过）。</summary>
    public static bool IsSender(string recipientServiceId, string? senderId) =>
        !string.IsNullOrWhiteSpace(recipientServiceId) && !string.IsNullOrWhiteSpace(senderId)
        && string.Equals(recipientServiceId.Trim(), senderId.Trim(), StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<StorySendStateLine> Group(
        IEnumerable<StorySendState> states, Func<string, string> titleOf,
        string? senderId) {
        // Entries with a blank recipient or the sender themself are left out.
        var list = states.Where(s => !string.IsNullOrWhiteSpace(s.RecipientServiceId)
            && !IsSender(s.RecipientServiceId, senderId)).ToList();
        var lines = new List<StorySendStateLine>();
        // One header per non-empty bucket, in DisplayOrder, followed by its entries sorted
        // case-insensitively by title; statuses not in DisplayOrder are not shown.
        foreach (var status in DisplayOrder) {
            var inBucket = list.Where(s => s.Status == status)
                .OrderBy(s => titleOf(s.RecipientServiceId), StringComparer.OrdinalIgnoreCase).ToList();
            if (inBucket.Count == 0) continue;
            lines.Add(new StorySendStateLine(Label(status), true));
            foreach (var item in inBucket) {
                var who = titleOf(item.RecipientServiceId);
                // Falls back to the raw service id when no title is known.
                if (string.IsNullOrWhiteSpace(who)) who = item.RecipientServiceId;
                // Time suffix only when UpdatedAtMs is positive, giving 'Name · <formatted time>'.
                var when = item.UpdatedAtMs > 0 ? StoryDetailsWire.FormatSent(item.UpdatedAtMs) : "";
                lines.Add(new StorySendStateLine(string.IsNullOrEmpty(when) ? who : $"{who} · {when}", false));
            }
        }
        return lines;
    }

    /// <summary>
    /// Failed first, then states from most to least progressed.
    /// </summary>
    public static readonly StorySendStatus[] DisplayOrder = {
        StorySendStatus.Failed, StorySendStatus.Viewed, StorySendStatus.Read,
        StorySendStatus.Delivered, StorySendStatus.Sent, StorySendStatus.Pending
    };
}

/// <summary>
/// One display row produced by Group; IsHeader marks a status label row.
/// </summary>
public readonly record struct StorySendStateLine(string Text, bool IsHeader);

/// <summary>动态文本框底色：无 / 白底黑字 / 黑底白字（Background / Inverse）。</summary>
public static class StoryTextBackgroundWire {
    /// <summary>
    /// Chip and text colors for the two non-None modes.
    /// </summary>
    public const uint White = 0xFFFBFBFB;
    public const uint Black = 0xFF000000;

    /// <summary>
    /// Any value other than Background or Inverse collapses to None, so every mapper below has
    /// three cases.
    /// </summary>
    public static SignalCpf.Core.Models.StoryTextBackground Normalize(SignalCpf.Core.Models.StoryTextBackground mode) =>
        mode is SignalCpf.Core.Models.StoryTextBackground.Background or SignalCpf.Core.Models.StoryTextBackground.Inverse
            ? mode
            : SignalCpf.Core.Models.StoryTextBackground.None;

    /// <summary>
    /// Cycles None → Background → Inverse → None.
    /// </summary>
    public static SignalCpf.Core.Models.StoryTextBackground Next(SignalCpf.Core.Models.StoryTextBackground mode) => Normalize(mode) switch {
        SignalCpf.Core.Models.StoryTextBackground.None => SignalCpf.Core.Models.StoryTextBackground.Background,
        SignalCpf.Core.Models.StoryTextBackground.Background => SignalCpf.Core.Models.StoryTextBackground.Inverse,
        _ => SignalCpf.Core.Models.StoryTextBackground.None
    };

    public static string Label(SignalCpf.Core.Models.StoryTextBackground mode) => Normalize(mode) switch {
        SignalCpf.Core.Models.StoryTextBackground.Background => "字底：白",
        SignalCpf.Core.Models.StoryTextBackground.Inverse => "字底：反",
        _ => "字底：无"
    };

    /// <summary>写入 TextAttachment 的 textForegroundColor。</summary>
    public static uint Foreground(SignalCpf.Core.Models.StoryTextBackground mode) => Normalize(mode) switch {
        SignalCpf.Core.Models.StoryTextBackground.Background => Black,
        SignalCpf.Core.Models.StoryTextBackground.Inverse => White,
        _ => StorySend.DefaultForeground
    };

    /// <summary>写入 textBackgroundColor；无底为 null（清除该字段）。</summary>
    public static uint? Chip(SignalCpf.Core.Models.StoryTextBackground mode) => Normalize(mode) switch {
        SignalCpf.Core.Models.StoryTextBackground.Background => White,
        SignalCpf.Core.Models.StoryTextBackground.Inverse => Black,
        _ => null
    };

    /// <summary>
    /// Brush string for the text color of a mode.
    /// </summary>
    public static string ForegroundBrush(SignalCpf.Core.Models.StoryTextBackground mode) =>
        StoryBackgroundWire.ToBrush(Foreground(mode));

    /// <summary>
    /// No chip color renders as Transparent.
    /// </summary>
    public static string ChipBrush(uint? color) =>
        color is { } c ? StoryBackgroundWire.ToBrush(c) : "Transparent";

    public static void Apply(Belvevio.TextAttachment text, SignalCpf.Core.Models.StoryTextBackground mode) {
        mode = Normalize(mode);
        // The foreground is always written.
        text.TextForegroundColor = Foreground(mode);
        var chip = Chip(mode);
        // The background is set for chip modes, and for None it is cleared only when present, so a
        // field that was never set stays untouched.
        if (chip is { } v) text.TextBackgroundColor = v;
        else if (text.HasTextBackgroundColor) text.ClearTextBackgroundColor();
    }
}
