/*
 * NotificationPreview.Message is zero, so default(NotificationPreview) is Message.
 */
namespace SignalCpf.Core.Models;

public enum NotificationPreview
{
    Message,
    Name,
    Count,
}
