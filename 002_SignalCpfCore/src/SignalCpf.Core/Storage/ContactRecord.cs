/*
 * Represents an immutable contact row keyed by service id, with a derived display name. Blank or
 * whitespace names are skipped, so a contact with a whitespace nickname and no profile name shows
 * its number, which may itself be null.
 */
namespace SignalCpf.Storage;

/// <summary>存储里的联系人行（按 ServiceId 一行）。与协议里的 <c>Belvevio.ContactRecord</c> 不同。</summary>
public sealed class ContactRecord
{
    public string ServiceId { get; init; } = "";
    public string? Number { get; init; }
    public string? ProfileName { get; init; }
    public byte[]? ProfileKey { get; init; }
    public string? About { get; init; }
    public string? AvatarPath { get; init; }
    public string? Nickname { get; init; }
    public string? Note { get; init; }
    public string? Username { get; init; }

    /// <summary>显示名：备注名 → 资料名 → 号码。</summary>
    public string? DisplayName =>
        !string.IsNullOrWhiteSpace(Nickname) ? Nickname
        : !string.IsNullOrWhiteSpace(ProfileName) ? ProfileName
        : Number;
}
