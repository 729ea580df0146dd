namespace SignalCpf.Core.Models;

/// <summary>
/// Metadados de um contato do usuario atual.
/// </summary>
public sealed record ContactInfo(
    string ServiceId,
    string Number,
    string ProfileName,
    string About,
    string AvatarPath = null,
    string Nickname = null,
    string AboutEmoji = null,
    string Username = null);
