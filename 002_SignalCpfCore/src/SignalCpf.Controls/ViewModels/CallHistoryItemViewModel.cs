/*
 * An immutable list row for one call-history record: it copies the record's fields at construction
 * and derives direction, outcome, preview and time labels from them. ToHistory builds a record
 * back from the copied fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class CallHistoryItemViewModel : ObservableObject
{
    public CallHistoryItemViewModel(CallHistoryItem item, string title)
    {
        CallId = item.CallId;
        ConversationId = item.ConversationId;
        PeerServiceId = item.PeerServiceId;
        Title = title;
        IsOutgoing = item.IsOutgoing;
        Media = item.Media;
        // Media is split into two flags for binding; any other media value sets neither.
        IsVideo = item.Media == DirectCallMediaKind.Video;
        IsGroup = item.Media == DirectCallMediaKind.Group;
        Accepted = item.Accepted;
        EndReason = item.EndReason;
        TimestampMs = item.TimestampMs;
        Unseen = item.Unseen;
    }

    public ulong CallId { get; }
    public string ConversationId { get; }
    public string PeerServiceId { get; }
    public string Title { get; }
    public bool IsOutgoing { get; }
    public DirectCallMediaKind Media { get; }
    public bool IsVideo { get; }
    public bool IsGroup { get; }
    public bool Accepted { get; }
    public DirectCallEndReason EndReason { get; }
    public long TimestampMs { get; }
    public bool Unseen { get; }

    public CallHistoryItem ToHistory() =>
        new(CallId, ConversationId, PeerServiceId, IsOutgoing, Media, Accepted, EndReason, TimestampMs, null, Unseen);

    public string DirectionLabel => IsOutgoing ? "拨出" : "呼入";

    /// <summary>
    /// Declined, Busy, Missed and Failed each get their own label; any other end reason falls back
    /// to a label based only on the media type.
    /// </summary>
    public string OutcomeLabel => EndReason switch
    {
        DirectCallEndReason.Declined => "已拒绝",
        DirectCallEndReason.Busy => "忙线",
        DirectCallEndReason.Missed => "未接",
        DirectCallEndReason.Failed => "失败",
        _ => Accepted
            ? (IsGroup ? "群通话" : IsVideo ? "视频通话" : "语音通话")
            : (IsGroup ? "群通话" : IsVideo ? "视频通话" : "语音通话"),
    };

    /// <summary>
    /// Unseen calls get a prefix before the direction and outcome labels.
    /// </summary>
    public string Preview => (Unseen ? "未读 · " : "") + DirectionLabel + " · " + OutcomeLabel;

    public string TimeLabel
    {
        get
        {
            // A zero or negative timestamp shows no time. Otherwise the local date is compared
            // with DateTime.Today: today gives HH:mm, the previous day gives a fixed label and
            // anything older gives month/day, such as 3/7.
            if (TimestampMs <= 0)
                return "";
            var local = DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).ToLocalTime();
            var today = DateTime.Today;
            if (local.Date == today)
                return local.ToString("HH:mm");
            if (local.Date == today.AddDays(-1))
                return "昨天";
            return local.ToString("M/d");
        }
    }

    /// <summary>
    /// Uses the current culture's short date and time pattern ("g") instead of the relative labels
    /// of TimeLabel.
    /// </summary>
    public string DetailLine => Preview + (TimestampMs > 0
        ? " · " + DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).ToLocalTime().ToString("g")
        : "");
}
