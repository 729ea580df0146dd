namespace SignalCpf.Core.Models;

/// <summary>Persisted shape of a call link.</summary>
public sealed record CallLinkRow(
    string RoomId,
    byte[] RootKey,
    byte[] AdminPasskey,
    long DeletedAtMs,
    string? Name = null,
    string? Restrictions = null,
    long ExpirationUnixSeconds = 0);
