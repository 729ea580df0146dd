/*
 * Redacts notification text by preview setting: Name keeps the title, Count hides both parts, and
 * any other value passes through unchanged.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

public static class NotificationPrivacy
{
    public static (string Title, string Body) Redact(
        NotificationPreview preview,
        string title,
        string body) =>
        preview switch
        {
            NotificationPreview.Name => (title, "新消息"),
            NotificationPreview.Count => ("Signal", "新消息"),
            _ => (title, body),
        };
}
