/*
 * Immutable records pairing a conversation's safety-number text and optional scannable bytes, plus
 * identity trust flags.
 */
namespace SignalCpf.Core.Models;

public sealed record SafetyNumber(string ConversationId, string DisplayString,
    byte[]? ScannableEncoding = null);

public sealed record IdentityTrust(bool Verified, bool Changed)
{
    /// <summary>
    /// Shared default meaning neither verified nor changed.
    /// </summary>
    public static readonly IdentityTrust None = new(false, false);
}
