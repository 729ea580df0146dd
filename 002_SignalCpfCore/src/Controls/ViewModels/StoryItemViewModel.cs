/*
 * Immutable view model for one story list entry. The constructor copies a StoryItem, flags
 * official authors and loads avatar and thumbnail images once. Computed properties derive reply
 * eligibility, an initial and a relative time label.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CPF.Drawing;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class StoryItemViewModel : ObservableObject
{
    public StoryItemViewModel(StoryItem item, string title, bool hasReplyBadge = false, string? avatarPath = null)
    {
        AuthorServiceId = item.AuthorServiceId;
        TimestampMs = item.TimestampMs;
        IsOutgoing = item.IsOutgoing;
        IsGroup = item.IsGroup;
        ConversationId = item.ConversationId;
        Title = title;
        Preview = item.Preview;
        Viewed = item.Viewed;
        HasReplyBadge = hasReplyBadge;
        AllowsReplies = item.AllowsReplies;
        IsOfficial = StoryOnboardingWire.IsSignal(item.AuthorServiceId);
        // Images load eagerly; a missing or unreadable file gives null, which HasAvatar and
        // HasThumbnail report.
        AvatarImage = TryLoadImage(avatarPath);
        ThumbnailImage = TryLoadImage(item.LocalPath);
    }

    public string AuthorServiceId { get; }

    public long TimestampMs { get; }

    public bool IsOutgoing { get; }

    public bool IsGroup { get; }

    public string ConversationId { get; }

    public string Title { get; }

    public string Preview { get; }

    public bool Viewed { get; }

    public bool HasReplyBadge { get; }

    public string ReplyBadgeLabel => HasReplyBadge ? "有回复" : "";

    public bool AllowsReplies { get; }

    /// <summary>
    /// Replying needs the story to allow replies, to come from someone else, and to carry a
    /// positive timestamp and a non-blank author id, so an outgoing story never qualifies.
    /// </summary>
    public bool CanReply =>
        AllowsReplies && !IsOutgoing && TimestampMs > 0 &&
        !string.IsNullOrWhiteSpace(AuthorServiceId);

    public bool IsOfficial { get; }

    public string AvatarInitial
    {
        get
        {
            // Upper-cases the first character of the trimmed title invariantly, so " alice" gives
            // "A" and a blank title gives "?".
            var trimmed = Title.Trim();
            return trimmed.Length == 0 ? "?" : char.ToUpperInvariant(trimmed[0]).ToString();
        }
    }

    public CPF.Drawing.Image? AvatarImage { get; }

    public bool HasAvatar => AvatarImage != null;

    public CPF.Drawing.Image? ThumbnailImage { get; }

    public bool HasThumbnail => ThumbnailImage != null;

    private static CPF.Drawing.Image? TryLoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            return CPF.Drawing.Image.FromFile(path);
        }
        catch
        {
            // Corrupt or still-downloading media must never break list rendering.
            return null;
        }
    }

    public string TimeLabel
    {
        get
        {
            // A non-positive timestamp means no label. Otherwise the local time shows as HH:mm for
            // today, 昨天 for the previous calendar day, and M/d for any other day.
            if (TimestampMs <= 0) return "";
            var local = DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).ToLocalTime();
            var today = DateTime.Today;
            if (local.Date == today) return local.ToString("HH:mm");
            if (local.Date == today.AddDays(-1)) return "昨天";
            return local.ToString("M/d");
        }
    }
}
