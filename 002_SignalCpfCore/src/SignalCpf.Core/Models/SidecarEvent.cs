/*
 * Defines each kind of event as an immutable record nested in one abstract base, so a consumer can
 * take any SidecarEvent and pattern-match on its concrete type to choose a handler.
 */
namespace SignalCpf.Core.Models;

/// <summary>
/// Events raised by the message sidecar and consumed by the UI.
/// </summary>
public abstract record SidecarEvent
{
    public sealed record MessageReceived(ChatMessage Message) : SidecarEvent;

    public sealed record MessageUpdated(ChatMessage Message) : SidecarEvent;

    public sealed record DesktopNotification(string Title, string Body, string ConversationId) : SidecarEvent;

    public sealed record MessageStatusChanged(string ConversationId, string MessageId, MessageStatus Status) : SidecarEvent;

    /// <summary>
    /// SenderServiceId defaults to null, so a typing change can be raised without naming who is
    /// typing.
    /// </summary>
    public sealed record TypingChanged(string ConversationId, bool IsTyping, string? SenderServiceId = null) : SidecarEvent;

    public sealed record ConversationUpdated(Conversation Conversation) : SidecarEvent;

    public sealed record AccountStatusChanged(AccountStatus Status) : SidecarEvent;

    public sealed record ProvisioningUpdated(ProvisioningProgress Progress) : SidecarEvent;

    public sealed record RegistrationUpdated(RegistrationSessionStatus Status) : SidecarEvent;

    public sealed record Error(string Code, string Message) : SidecarEvent;

    public sealed record MessageLinkChanged(bool Connected) : SidecarEvent;

    public sealed record CallSessionChanged(DirectCallSession Session) : SidecarEvent;

    /// <summary>
    /// Has no fields, so it only signals that call history changed and carries none of it.
    /// </summary>
    public sealed record CallHistoryChanged : SidecarEvent;

    /// <summary>
    /// Record equality compares the Jpeg array by reference, so two events holding identical bytes
    /// in separate arrays are unequal.
    /// </summary>
    public sealed record CallVideoFrame(ulong CallId, bool Local, byte[] Jpeg) : SidecarEvent;

    public sealed record CallRaisedHands(ulong CallId, int Count, bool LocalRaised) : SidecarEvent;

    public sealed record CallSpeaker(ulong CallId, uint DemuxId) : SidecarEvent;

    /// <summary>
    /// Record equality likewise compares this list by reference, not by its elements.
    /// </summary>
    public sealed record CallForwardingVideo(ulong CallId, IReadOnlyList<uint> DemuxIds) : SidecarEvent;

    public sealed record CallRemoteMuted(ulong CallId, uint SourceDemuxId) : SidecarEvent;

    public sealed record CallHeartbeat(ulong CallId, uint DemuxId, bool AudioMuted, bool VideoMuted, bool SharingScreen) : SidecarEvent;

    public sealed record CallLeaving(ulong CallId, uint DemuxId) : SidecarEvent;

    public sealed record CallReaction(ulong CallId, uint DemuxId, string Value) : SidecarEvent;

    /// <summary>
    /// Like CallHistoryChanged, it carries no data and only signals a change.
    /// </summary>
    public sealed record StoriesChanged : SidecarEvent;
}
