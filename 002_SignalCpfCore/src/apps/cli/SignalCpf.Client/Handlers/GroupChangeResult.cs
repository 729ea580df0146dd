/*
 * Carries one group change's bytes, revision, refresh flag and extra destinations together.
 */
namespace SignalCpf.Client.Handlers;

internal sealed record GroupChangeResult(
    byte[] GroupChangeBytes,
    uint Revision,
    bool RefreshBeforeFanOut,
    IReadOnlyList<string> ExtraDestinations);
