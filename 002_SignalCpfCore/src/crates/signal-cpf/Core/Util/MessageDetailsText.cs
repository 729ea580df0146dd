/*
 * Builds the message details dialog text as newline-joined label/value lines. The lines cover send
 * time, receive time (only for incoming messages with a positive timestamp), status, edit time,
 * remaining expiry, and sealed-sender state when showSealed is set. Times come from FormatTime and
 * status from StatusLabel. The expiry line is dropped when ExpireRemaining.Label returns empty.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>메시지 세부 정보 대화상자 본문 (Ctrl+D)</summary>
public static class MessageDetailsText
{
    public static string Format(
        long sentAtMs,
        long receivedAtMs,
        bool isOutgoing,
        MessageStatus status,
        long? editedAtMs,
        long? expiresAtMs,
        bool isSealedSender,
        bool showSealed,
        bool isDeleted,
        long nowMs)
    {
        var lines = new List<string>();
        lines.Add("发送  " + FormatTime(sentAtMs));
        if (!isOutgoing && receivedAtMs > 0L)
        {
            lines.Add("收到  " + FormatTime(receivedAtMs));
        }

        lines.Add("状态  " + StatusLabel(status, isOutgoing, isDeleted));

        if (editedAtMs is > 0L)
        {
            lines.Add("编辑  " + FormatTime(editedAtMs.Value));
        }

        var expiry = ExpireRemaining.Label(expiresAtMs, nowMs);
        if (!string.IsNullOrEmpty(expiry))
        {
            lines.Add("限时  " + expiry);
        }

        if (showSealed)
        {
            lines.Add("密送  " + (isSealedSender ? "是" : "否"));
        }

        return string.Join("\n", lines);
    }

    public static string StatusLabel(MessageStatus status, bool isOutgoing, bool isDeleted)
    {
        // Deletion overrides every status value.
        if (isDeleted)
        {
            return "已删除";
        }

        return status switch
        {
            MessageStatus.Pending => "发送中",
            MessageStatus.Sent => "已发送",
            MessageStatus.Delivered => isOutgoing ? "已送达" : "已接收",
            MessageStatus.Read => "已读",
            MessageStatus.Failed => "发送失败",
            _ => "未知",
        };
    }

    public static string FormatTime(long unixMs)
    {
        // A zero or negative timestamp shows a dash instead of the 1970 epoch.
        if (unixMs <= 0L)
        {
            return "—";
        }

        var local = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        return local.ToString("yyyy年M月d日 HH:mm:ss");
    }
}
