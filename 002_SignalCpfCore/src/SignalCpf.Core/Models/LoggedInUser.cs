/*
 * Immutable record with a required ServiceId plus an optional number, username and profile name.
 */
namespace SignalCpf.Core.Models;

public sealed record LoggedInUser(
    string ServiceId,
    string? Number = null,
    string? Username = null,
    string? ProfileName = null);
