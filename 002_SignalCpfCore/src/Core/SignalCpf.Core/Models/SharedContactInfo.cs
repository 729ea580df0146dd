using Belvevio;

namespace SignalCpf.Core.Models;

/// <summary>
/// Minimal shareable contact snapshot (single <c>DataMessage.Contact</c> entry),
/// enough for peer render.
/// </summary>
public sealed record SharedContactInfo(
    string DisplayName,
    string? Number,
    string? ServiceId);
