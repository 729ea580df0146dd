/*
 * Call operations: capability flags, starting, accepting, declining and hanging up calls, and
 * in-call mute, camera, screen-share, hand and reaction toggles. It also covers call link
 * moderation, peeking, joining, creating, editing and deleting call links, and reading or clearing
 * call history.
 */
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
namespace SignalCpf.Core.Abstractions;

public interface ICallCommands
{
    /// <summary>
    /// These are synchronous properties, so callers can check capability without awaiting anything.
    /// </summary>
    bool CanEstablishCalls { get; }

    bool CanJoinGroupCalls { get; }

    Task StartDirectCallAsync(string conversationId, bool video,
        CancellationToken cancellationToken = default);

    Task AcceptIncomingCallAsync(CancellationToken cancellationToken = default);

    Task HangupCallAsync(CancellationToken cancellationToken = default);

    Task DeclineIncomingCallAsync(CancellationToken cancellationToken = default);

    Task SetCallMutedAsync(bool muted, CancellationToken cancellationToken = default);

    Task SetCallCameraMutedAsync(bool muted, CancellationToken cancellationToken = default);

    Task SetCallScreenSharingAsync(bool sharing, CancellationToken cancellationToken = default);

    Task SetCallHandRaisedAsync(bool raised, CancellationToken cancellationToken = default);

    Task SendCallReactionAsync(string emoji, CancellationToken cancellationToken = default);

    /// <summary>
    /// All of the call link moderation methods take a demuxId that defaults to 0. A call that omits
    /// it sends 0.
    /// </summary>
    Task ApproveCallLinkJoinerAsync(uint demuxId = 0,
        CancellationToken cancellationToken = default);

    Task DenyCallLinkJoinerAsync(uint demuxId = 0,
        CancellationToken cancellationToken = default);

    Task RemoveCallLinkParticipantAsync(uint demuxId = 0,
        CancellationToken cancellationToken = default);

    Task BlockCallLinkParticipantAsync(uint demuxId = 0,
        CancellationToken cancellationToken = default);

    Task RemoteMuteCallParticipantAsync(uint demuxId = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a null answer for a root key.
    /// </summary>
    Task<CallLinkPeekInfo?> PeekCallLinkAsync(byte[] rootKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Links can be joined either by raw root key here or by conversation id with
    /// JoinCallLinkConversationAsync.
    /// </summary>
    Task JoinCallLinkAsync(byte[] rootKey, CancellationToken cancellationToken = default);

    Task JoinCallLinkConversationAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a string result rather than a CallLinkRow.
    /// </summary>
    Task<string> CreateCallLinkAsync(CancellationToken cancellationToken = default);

    Task<CallLinkRow> GetStoredCallLinkAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task UpdateCallLinkAsync(string conversationId, string name, bool requireAdminApproval,
        CancellationToken cancellationToken = default);

    Task DeleteCallLinkAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task DeleteCallHistoryAsync(CallHistoryItem item,
        CancellationToken cancellationToken = default);

    Task ClearCallHistoryAsync(CancellationToken cancellationToken = default);

    Task MarkCallHistoryReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// serviceId is optional and defaults to null, so it can be left out to use only the
    /// conversation id.
    /// </summary>
    Task MarkCallHistoryReadInConversationAsync(string conversationId, string? serviceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most limit items, 50 when not given.
    /// </summary>
    Task<IReadOnlyList<CallHistoryItem>> ListCallHistoryAsync(int limit = 50,
        CancellationToken cancellationToken = default);
}
