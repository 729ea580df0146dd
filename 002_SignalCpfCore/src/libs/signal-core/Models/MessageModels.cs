/*
 * MessageStatus.Unspecified is zero, so default(MessageStatus) is Unspecified.
 */
namespace SignalCpf.Core.Models;

public enum MessageStatus
{
    Unspecified,
    Pending,
    Sent,
    Delivered,
    Read,
    Failed,
}
