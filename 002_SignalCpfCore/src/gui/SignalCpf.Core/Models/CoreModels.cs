/*
 * Immutable positional records carrying group, sticker, GIF and account data; they hold no logic
 * and compare by value.
 */
using System.Collections.Generic;

namespace SignalCpf.Core.Models;

public sealed record GroupChangeLogEntry(
    uint Revision,
    string Summary);

public sealed record GroupJoinPreview(
    string Title,
    string Description,
    int MemberCount,
    bool RequiresAdminApproval,
    bool AlreadyPendingApproval);

/// <summary>
/// Equality compares Stickers by the list's own Equals, so with an ordinary List two packs match
/// only when they share one list instance.
/// </summary>
public sealed record StickerPackInfo(
    string PackId,
    string Title,
    string Author,
    int CoverId,
    IReadOnlyList<StickerItemInfo> Stickers);

public sealed record StickerItemInfo(
    int Id,
    string Emoji,
    string LocalPath);

public sealed record GifSearchHit(
    string Id,
    string Title,
    string PreviewUrl,
    string DownloadUrl,
    bool IsRecent = false);

/// <summary>
/// Only IsRegistered is required, so new AccountStatus(false) leaves every id null and DeviceId
/// zero.
/// </summary>
public sealed record AccountStatus(
    bool IsRegistered,
    string? ServiceId = null,
    string? Pni = null,
    int DeviceId = 0,
    string? DeviceName = null,
    string? Number = null);
