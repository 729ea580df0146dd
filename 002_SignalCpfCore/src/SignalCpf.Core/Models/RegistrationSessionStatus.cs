/*
 * Immutable record reporting a registration session's progress, compared by value; any field left
 * unset defaults to null, false or zero.
 */
namespace SignalCpf.Core.Models;

public sealed record RegistrationSessionStatus(
    RegistrationProgressKind Kind,
    string? Message = null,
    string? SessionId = null,
    string? Number = null,
    bool CaptchaRequired = false,
    bool AllowedToRequestCode = false,
    bool Verified = false,
    string? ChallengeUrl = null,
    long NextRequestAtUnixMs = 0);
