/*
 * Record holding one incoming direct call offer's identifiers, media kind, optional opaque payload
 * and age.
 */
namespace SignalCpf.Core.Models;

public sealed record IncomingCallOffer(
    ulong CallId,
    string PeerServiceId,
    int SenderDeviceId,
    DirectCallMediaKind Media,
    byte[]? Opaque,
    uint AgeSec);
