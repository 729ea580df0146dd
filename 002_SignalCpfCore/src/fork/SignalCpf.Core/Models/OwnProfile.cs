/*
 * Immutable profile record; phone sharing defaults off while phone-number discoverability defaults
 * on.
 */
namespace SignalCpf.Core.Models;

public sealed record OwnProfile(
    string Name, string About, string? AvatarPath = null, bool SharePhoneNumber = false,
    bool DiscoverableByPhoneNumber = true, string? Username = null, string? AboutEmoji = null);
