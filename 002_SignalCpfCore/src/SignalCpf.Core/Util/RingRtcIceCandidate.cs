using System.Net;

namespace SignalCpf.Core.Util;

/// <summary>Parsed RingRTC call ICE candidate.</summary>
public sealed record RingRtcIceCandidate(
    RingRtcIceCandidateKind Kind,
    IPEndPoint? Address,
    IPEndPoint? Related,
    uint Priority,
    string Foundation,
    string Sdp);
