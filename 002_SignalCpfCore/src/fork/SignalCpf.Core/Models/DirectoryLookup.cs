/*
 * Immutable lookup record: a required service ID with optional username and number.
 */
namespace SignalCpf.Core.Models;

public sealed record DirectoryLookup(string ServiceId, string? Username = null, string? Number = null);
