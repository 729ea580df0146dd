/*
 * Immutable records that carry story data: what a story shows, who viewed it, the send status for
 * each recipient, and the distribution lists of recipient service ids.
 */
using System.Collections.Generic;

namespace SignalCpf.Core.Models;

/// <summary>
/// The optional preview, caption and text-background members are null when omitted, and TextStyle
/// is Regular.
/// </summary>
public sealed record StoryView(
    StoryViewKind Kind,
    string Text,
    uint BackgroundColor,
    uint ForegroundColor,
    string LocalPath,
    string ContentType,
    StoryTextStyle TextStyle = StoryTextStyle.Regular,
    string PreviewUrl = null,
    string PreviewTitle = null,
    string PreviewDescription = null,
    string PreviewImagePath = null,
    uint? TextBackgroundColor = null,
    string Caption = null);

public sealed record StoryViewer(
    string ViewerServiceId,
    long ViewedAtMs);

public sealed record StorySendState(
    string RecipientServiceId,
    StorySendStatus Status,
    long UpdatedAtMs);

/// <summary>
/// RecipientServiceIds is only a read-only view, so callers can still change the list they passed
/// in.
/// </summary>
public sealed record StoryDistributionList(
    string Id,
    string Name,
    IReadOnlyList<string> RecipientServiceIds,
    long DeletedAtMs,
    bool AllowsReplies,
    bool IsBlockList);
