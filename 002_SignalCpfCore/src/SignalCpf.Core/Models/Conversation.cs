/*
 * Holds one conversation's state as an immutable positional record, so two instances compare equal
 * by value and a changed copy is made with a with-expression.
 */
using System.Collections.Generic;

namespace SignalCpf.Core.Models;

/// <summary>
/// The first seven parameters must be supplied; every later one defaults to false, zero or null.
/// </summary>
public sealed record Conversation(
    string Id,
    string ServiceId,
    string Title,
    string LastMessagePreview,
    long LastMessageAtMs,
    int UnreadCount,
    bool IsGroup,
    bool IsPinned = false,
    string? AvatarPath = null,
    int ExpireTimerSeconds = 0,
    string? Draft = null,
    bool IsArchived = false,
    long MutedUntilMs = 0,
    bool IsBlocked = false,
    bool IsMessageRequest = false,
    bool IsMarkedUnread = false,
    bool DontNotifyForMentionsIfMuted = false,
    bool IsHidden = false,
    IReadOnlyList<MessageTextStyle>? DraftStyles = null,
    int PinOrder = 0,
    string? Username = null,
    bool HideStory = false);
