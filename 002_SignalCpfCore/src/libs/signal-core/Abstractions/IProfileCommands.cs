/*
 * Declares reading and saving ClientSettings, reading and updating the own profile, and setting,
 * deleting and linking the own username.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Abstractions;

public interface IProfileCommands
{
    Task<ClientSettings> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task UpdateSettingsAsync(ClientSettings settings, CancellationToken cancellationToken = default);

    Task<OwnProfile> GetOwnProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// sharePhoneNumber and discoverableByPhoneNumber are bool?, so null is distinct from false;
    /// removeAvatar is a separate input from avatarFilePath, and the updated OwnProfile is
    /// returned.
    /// </summary>
    Task<OwnProfile> UpdateOwnProfileAsync(
        string name,
        string about,
        string? avatarFilePath = null,
        bool removeAvatar = false,
        bool? sharePhoneNumber = null,
        bool? discoverableByPhoneNumber = null,
        string? aboutEmoji = null,
        CancellationToken cancellationToken = default);

    Task<string> SetOwnUsernameAsync(string nicknameOrUsername, CancellationToken cancellationToken = default);

    Task DeleteOwnUsernameAsync(CancellationToken cancellationToken = default);

    Task<string> GetOwnUsernameLinkAsync(CancellationToken cancellationToken = default);

    Task<string> ResetOwnUsernameLinkAsync(CancellationToken cancellationToken = default);
}
