/*
 * Immutable view model for one story reply; ToString builds a one-line summary from the sender, a
 * shortened body and a short local time.
 */
using System;

namespace SignalCpf.Controls.ViewModels;

public sealed class StoryReplyViewModel
{
    public StoryReplyViewModel(
        string id,
        string conversationId,
        string senderServiceId,
        string title,
        string body,
        long sentAtMs,
        bool isOutgoing)
    {
        Id = id;
        ConversationId = conversationId;
        SenderServiceId = senderServiceId;
        Title = title;
        Body = body;
        SentAtMs = sentAtMs;
        IsOutgoing = isOutgoing;
    }

    public string Id { get; }

    public string ConversationId { get; }

    public string SenderServiceId { get; }

    public string Title { get; }

    public string Body { get; }

    public long SentAtMs { get; }

    public bool IsOutgoing { get; }

    public string TimeLabel
    {
        get
        {
            // A zero or negative send time gives an empty label; otherwise the current culture's
            // short time pattern is used.
            if (SentAtMs <= 0) return "";
            var localTime = DateTimeOffset.FromUnixTimeMilliseconds(SentAtMs).ToLocalTime();
            return localTime.ToString("t");
        }
    }

    public override string ToString()
    {
        var preview = Body.Trim();
        // A body over 40 characters keeps 40 plus an ellipsis. A blank title falls back to the
        // service id, and an empty preview or time label drops its separator.
        if (preview.Length > 40) preview = preview[..40] + "…";
        var who = string.IsNullOrWhiteSpace(Title) ? SenderServiceId : Title;
        var text = string.IsNullOrEmpty(preview) ? who : who + "：" + preview;
        return string.IsNullOrWhiteSpace(TimeLabel) ? text : text + " · " + TimeLabel;
    }
}
