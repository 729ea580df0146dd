using System.Collections.Generic;

namespace SignalCpf.Core.Models;

/// <summary>
/// Snapshot of one call; the optional members default to a plain one-to-one call. Record equality
/// compares the key arrays and joiner lists by reference, and a `with` copy shares them, so
/// changing a key array in place also changes every copy.
/// </summary>
public sealed record DirectCallSession(
    ulong CallId,
    string ConversationId,
    string PeerServiceId,
    int RemoteDeviceId,
    bool IsOutgoing,
    DirectCallMediaKind Media,
    DirectCallPhase Phase,
    long StartedAtMs,
    // Group-call state.
    bool IsGroup = false,
    int ParticipantCount = 0,
    bool Video = false,
    // Call link path.
    bool IsCallLink = false,
    byte[]? CallLinkRootKey = null,
    byte[]? CallLinkAdminPasskey = null,
    bool WaitingForApproval = false,
    int PendingCount = 0,
    // Which participants are waiting for admin approval, with their
    // display label.
    IReadOnlyList<CallLinkPendingJoiner>? PendingJoiners = null,
    // This client's demux id and the members currently in the call.
    uint LocalDemuxId = 0,
    IReadOnlyList<CallLinkPendingJoiner>? ActiveJoiners = null,
    // Display name carried in the link; null when absent.
    string? CallLinkName = null,
    // Group-call era id.
    string? GroupEraId = null);

// Display info for a call-link participant.
public readonly record struct CallLinkPendingJoiner(uint DemuxId, string Label);

// One entry in the client-persistent call-history log.
public sealed record CallHistoryItem(
    ulong CallId,
    string ConversationId,
    string PeerServiceId,
    bool IsOutgoing,
    DirectCallMediaKind Media,
    bool Accepted,
    DirectCallEndReason EndReason,
    long TimestampMs,
    long? ExpiresAtMs = null,
    bool Unseen = false);
