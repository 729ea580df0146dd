using System.Buffers.Binary;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// One per-roster-entry result of a CDSI lookup. Aci/Pni are null when the
/// lookup did not return the corresponding identifier.
/// </summary>
public sealed record CdsiLookupEntry(
    string E164,
    string? Aci,
    string? Pni);

/// <summary>
/// Top-level result of a lookup: per-entry resolutions + the token bytes.
/// </summary>
public sealed record CdsiLookupResult(
    IReadOnlyList<CdsiLookupEntry> Entries,
    byte[] Token);
