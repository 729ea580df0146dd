/*
 * Enums for direct call kind, phase and end reason; Audio, Idle and LocalHangup are each the zero
 * default.
 */
namespace SignalCpf.Core.Models;

public enum DirectCallMediaKind
{
    Audio,
    Video,
    Group,
}

public enum DirectCallPhase
{
    Idle,
    OutgoingRinging,
    IncomingRinging,
    Connecting,
    Connected,
}

public enum DirectCallEndReason
{
    LocalHangup,
    RemoteHangup,
    Declined,
    Busy,
    Missed,
    Failed,
}
