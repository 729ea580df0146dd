/*
 * Defines call signaling enums and IRingRtcEngine, a disposable call engine interface. Calls are
 * keyed by a ulong id that CreateOutgoingCall returns and that four of its five events and most
 * methods take. The Received methods take remote signaling input, OutgoingSignal delivers signals
 * as RingRtcSignal values, and SignalingSent reports a bool outcome per call.
 */
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Core.Util;

public enum DirectCallSendKind
{
    None,
    Hangup,
    Busy,
}

public enum RingRtcIceCandidateKind
{
    Host,
    Srflx,
    Relay,
}

public enum RingRtcSignalKind
{
    Offer,
    Answer,
    Ice,
    Hangup,
    Busy,
}

public interface IRingRtcEngine : IDisposable
{
    bool IsReady { get; }

    event Action<RingRtcSignal>? OutgoingSignal;

    event Action<ulong> NeedsProceed;

    event Action<ulong, string> CallStateChanged;

    event Action<ulong, string> CallEnded;

    event Action<ulong, bool, byte[]>? VideoPreview;

    void SetSelfUuid(byte[] uuid);

    ulong CreateOutgoingCall(string remoteUserId, bool video, int localDeviceId);

    void Proceed(ulong callId, IReadOnlyList<CallingIceServer> iceServers);

    void Accept(ulong callId);

    void Hangup(ulong callId);

    void SignalingSent(ulong callId, bool ok);

    /// <summary>
    /// ageSec is unsigned, and both identity keys are raw byte arrays passed alongside the opaque
    /// payload.
    /// </summary>
    void ReceivedOffer(
        string remoteUserId,
        int remoteDeviceId,
        int localDeviceId,
        uint ageSec,
        ulong callId,
        int offerType,
        byte[] opaque,
        byte[] senderIdentityKey,
        byte[] receiverIdentityKey);

    void ReceivedAnswer(
        string remoteUserId,
        int remoteDeviceId,
        ulong callId,
        byte[] opaque,
        byte[] senderIdentityKey,
        byte[] receiverIdentityKey);

    void ReceivedIce(
        string remoteUserId,
        int remoteDeviceId,
        ulong callId,
        IReadOnlyList<byte[]> opaques);

    void ReceivedHangup(string remoteUserId, int remoteDeviceId, ulong callId, int hangupType, int hangupDeviceId);

    void ReceivedBusy(string remoteUserId, int remoteDeviceId, ulong callId);

    /// <summary>
    /// The mute and screen-share setters take no call id.
    /// </summary>
    void SetMuted(bool muted);

    void SetCameraMuted(bool muted);

    void SetScreenSharing(bool sharing);
}
