/*
 * Immutable result of one call-coordinator step: the next session plus what the network, history
 * and UI layers must do. The constructor defaults describe a quiet step: given only a session,
 * nothing is sent, recorded, reported or rung, and HangupType is
 * DirectCallCoordinator.HangupNormal.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// <see cref="DirectCallCoordinator"/> 每一步的结果：新的会话状态，以及网络层要发的信令、
/// 要写的通话记录、要报的错、是否响铃。
/// </summary>
public sealed record DirectCallEffect
{
    public DirectCallEffect(
        DirectCallSession? session,
        DirectCallSendKind send = DirectCallSendKind.None,
        int hangupType = DirectCallCoordinator.HangupNormal,
        int? destinationDeviceId = null,
        bool recordHistory = false,
        DirectCallEndReason historyEndReason = DirectCallEndReason.LocalHangup,
        bool historyAccepted = false,
        string? error = null,
        ulong? signalingCallId = null,
        bool shouldRing = false)
    {
        Session = session;
        Send = send;
        HangupType = hangupType;
        DestinationDeviceId = destinationDeviceId;
        RecordHistory = recordHistory;
        HistoryEndReason = historyEndReason;
        HistoryAccepted = historyAccepted;
        Error = error;
        SignalingCallId = signalingCallId;
        // The shouldRing argument is stored as AnnounceIncoming, so the parameter name and the
        // property name differ.
        AnnounceIncoming = shouldRing;
    }

    /// <summary>之后的会话；<c>null</c> 表示没有通话。结束时为 Phase = Idle 的旧会话。</summary>
    public DirectCallSession? Session { get; init; }

    /// <summary>要发给对方的信令（忙线 / 挂断）。</summary>
    public DirectCallSendKind Send { get; init; }

    /// <summary>
    /// Hangup code that goes with Send. It defaults to DirectCallCoordinator.HangupNormal.
    /// </summary>
    public int HangupType { get; init; }

    /// <summary>信令只发给对方的这一台设备；<c>null</c> 发给所有设备。</summary>
    public int? DestinationDeviceId { get; init; }

    /// <summary>通话结束，要写一条通话记录。</summary>
    public bool RecordHistory { get; init; }

    /// <summary>
    /// Used with RecordHistory; it defaults to a local hangup.
    /// </summary>
    public DirectCallEndReason HistoryEndReason { get; init; }

    /// <summary>
    /// Whether the recorded call counts as accepted; it defaults to false.
    /// </summary>
    public bool HistoryAccepted { get; init; }

    /// <summary>
    /// Error text to report, or null when there is none.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>信令用的通话 id（忙线回给另一通来电时与当前会话不同）。</summary>
    public ulong? SignalingCallId { get; init; }

    /// <summary>新来电：界面要响铃、弹出来电。</summary>
    public bool AnnounceIncoming { get; init; }
}
