/*
 * Holds immutable results for peeking a group call, peeking a call link and joining a call. The
 * group-call peek turns absent joiner lists into empty ones and projects active demux ids from
 * them. The call-link peek derives joinability and a status message from its found, revoked and
 * expiry fields. The join result classifies the server's client status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// 群组通话预看结果。
/// </summary>
public readonly record struct GroupCallPeekInfo(
    string EraId,
    int DeviceCount,
    int PendingCount,
    IReadOnlyList<CallLinkPendingJoiner>? PendingJoiners = null,
    IReadOnlyList<CallLinkPendingJoiner>? ActiveJoiners = null,
    bool? CallLinkRevoked = null,
    string? CallLinkEncryptedName = null,
    string? CallLinkRestrictions = null,
    long CallLinkExpirationUnixSeconds = 0)
{
    /// <summary>
    /// A null PendingJoiners yields an empty array, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<CallLinkPendingJoiner> Joiners => PendingJoiners ?? Array.Empty<CallLinkPendingJoiner>();
    public IReadOnlyList<CallLinkPendingJoiner> Peers => ActiveJoiners ?? Array.Empty<CallLinkPendingJoiner>();

    /// <summary>call_links.rs：active_call.joined_members[].demux_id。</summary>
    public IReadOnlyList<uint> ActiveDemuxIds => Peers.Select(p => p.DemuxId).ToArray();
}

/// <summary>通话链接预看状态。</summary>
public readonly record struct CallLinkPeekInfo(
    bool Found,
    bool Revoked,
    int DeviceCount,
    string? EncryptedNameBase64 = null,
    string? Restrictions = null,
    string? Name = null,
    long ExpirationUnixSeconds = 0,
    string? EraId = null)
{
    /// <summary>
    /// All three conditions must hold. StatusText below checks them in the same order, so a link
    /// that is both revoked and expired reports revoked.
    /// </summary>
    public bool CanJoin => Found && !Revoked && !CallLinkExpire.IsExpired(ExpirationUnixSeconds);
    public string StatusText =>
        !Found ? "找不到通话链接" :
        Revoked ? "通话链接已撤销" :
        CallLinkExpire.IsExpired(ExpirationUnixSeconds) ? "通话链接已过期" :
        DeviceCount > 0 ? $"通话链接 · {DeviceCount} 人，尚未进会" :
        "通话链接有效，尚未进会";
}

/// <summary>组呼客户端进会结果。</summary>
public readonly record struct GroupCallJoinInfo(
    uint DemuxId,
    string IceUfrag,
    string IcePwd,
    byte[] ServerDhePublicKey,
    IReadOnlyList<IPEndPoint> UdpAddresses,
    string? ConferenceId,
    string? ClientStatus)
{
    /// <summary>
    /// Matching ignores case, so "active" also counts. A null ClientStatus makes both IsActive and
    /// IsBlocked false.
    /// </summary>
    public bool IsActive => string.Equals(ClientStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase);
    public bool IsBlocked => string.Equals(ClientStatus, "BLOCKED", StringComparison.OrdinalIgnoreCase);
}
