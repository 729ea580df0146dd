/*
 * Builds and reconciles stored call-link rows. TryCreate checks a 16-byte root key through
 * CallLinkUrl.TryDeriveRoomId and stores the room id as lowercase hex, so a row's id always
 * matches its key. Merge folds an incoming row over a local one field by field. The other helpers
 * make random storage ids, compare keys, and pull the room id back out of a calllink: conversation
 * id.
 */
using System.Security.Cryptography;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Durable handling of call links: a row holds the roomId derived from the root key,
/// the root key, the admin passkey and cleartext metadata.
/// </summary>
public static class CallLinkStorage
{
    /// <summary>Storage id blob length for call link records.</summary>
    public const int StorageIdLength = 16;

    public static byte[] GenerateStorageId()
    {
        var id = new byte[StorageIdLength];
        RandomNumberGenerator.Fill(id);
        return id;
    }

    // Stores the root key; roomId is always derived from it.
    public static CallLinkRow? TryCreate(
        byte[]? rootKey,
        byte[]? adminPasskey,
        long deletedAtMs = 0,
        string? name = null,
        string? restrictions = null,
        long expirationUnixSeconds = 0)
    {
        var derivedRoomId = CallLinkUrl.TryDeriveRoomId(rootKey);
        if (derivedRoomId is null || rootKey is null)
        {
            return null;
        }

        // The admin passkey is kept only when the row is live (deletedAtMs exactly 0) and the
        // passkey is non-empty; negative deletion times and expirations are then clamped to 0 in
        // the row.
        var keepAdmin = deletedAtMs == 0 && adminPasskey is { Length: > 0 } ? adminPasskey : null;
        return new CallLinkRow(
            RoomId: Convert.ToHexString(derivedRoomId).ToLowerInvariant(),
            RootKey: rootKey,
            AdminPasskey: keepAdmin,
            DeletedAtMs: deletedAtMs < 0 ? 0 : deletedAtMs,
            Name: name,
            Restrictions: restrictions,
            ExpirationUnixSeconds: expirationUnixSeconds < 0 ? 0 : expirationUnixSeconds);
    }

    public static CallLinkRow Merge(CallLinkRow? local, CallLinkRow incoming)
    {
        // Each field prefers the incoming value and falls back to the local one. A null name, a
        // blank restrictions string or an expiration of 0 or less all take the local value, and
        // the expiration becomes 0 when there is no local row.
        var name = incoming.Name ?? local?.Name;
        var restrictions = string.IsNullOrWhiteSpace(incoming.Restrictions)
            ? local?.Restrictions
            : incoming.Restrictions;
        var expiration = incoming.ExpirationUnixSeconds > 0
            ? incoming.ExpirationUnixSeconds
            : local?.ExpirationUnixSeconds ?? 0L;

        // A deleted incoming row wins and drops any admin passkey. Otherwise the result is live
        // even if the local row was deleted, and an empty incoming passkey is filled from the
        // local row.
        if (incoming.DeletedAtMs != 0)
        {
            return incoming with
            {
                AdminPasskey = null,
                Name = name,
                Restrictions = restrictions,
                ExpirationUnixSeconds = expiration,
            };
        }

        var admin = incoming.AdminPasskey is { Length: > 0 } ? incoming.AdminPasskey : local?.AdminPasskey;
        return incoming with
        {
            AdminPasskey = admin,
            DeletedAtMs = 0,
            Name = name,
            Restrictions = restrictions,
            ExpirationUnixSeconds = expiration,
        };
    }

    public static bool SameRootKey(byte[]? left, byte[]? right) =>
        left is { Length: StorageIdLength }
        && right is { Length: StorageIdLength }
        && left.AsSpan().SequenceEqual(right);

    public static string? TryRoomIdFromConversation(string? conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return null;
        }

        if (!conversationId.StartsWith(CallLinkUrl.ConversationPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var hex = conversationId[CallLinkUrl.ConversationPrefix.Length..];
        // Only a 64-character tail, a 32-byte room id in hex, is accepted; the characters
        // themselves are not checked to be hex.
        return hex.Length == 64 ? hex.ToLowerInvariant() : null;
    }
}
