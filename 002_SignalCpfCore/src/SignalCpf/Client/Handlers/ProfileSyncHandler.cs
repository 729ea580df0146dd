/*
 * Downloads contact profiles and merges them into local storage. RefreshAsync throttles per
 * service id and fetches the profile for the key's version. It decrypts the name, about text and
 * avatar with the profile key, then upserts the contact, keeping stored values wherever new ones
 * are missing. It can then update the matching 1:1 conversation, emitting ConversationUpdated only
 * when something changed. RefreshAllAsync runs this for every contact with a 32-byte key,
 * bypassing the throttle.
 */
using System.Text;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// 联系人资料：按 profile key 取 <c>GET /v1/profile/{serviceId}/{version}</c>，解出名字、简介与头像，
/// 写进联系人行；有 1:1 会话时更新其标题与头像并通知界面。
/// </summary>
internal sealed class ProfileSyncHandler
{
    /// <summary>
    /// Checked only when force is false.
    /// </summary>
    private static readonly TimeSpan Throttle = TimeSpan.FromMinutes(10);

    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly ClientState _state;
    /// <summary>
    /// Keys ignore case, so one ACI in upper or lower case shares one throttle entry. The
    /// dictionary is also the lock object.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastFetch = new(StringComparer.OrdinalIgnoreCase);

    public ProfileSyncHandler(SignalRestClient rest, IMessageStore messages, ClientState state)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
    }

    /// <summary>所有有 profile key 的联系人。</summary>
    public async Task RefreshAllAsync(CancellationToken ct = default)
    {
        foreach (var contact in await _messages.ListContactsAsync(ct))
        {
            // Contacts without a 32-byte key are skipped, since RefreshAsync would return
            // immediately for them anyway.
            if (contact.ProfileKey is not { Length: 32 }) continue;
            try
            {
                // Forced, so the throttle is bypassed. One failing contact does not stop the loop,
                // but cancellation still propagates.
                await RefreshAsync(contact.ServiceId, contact.ProfileKey, ct, true, true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }
    }

    /// <param name="force">不看节流（10 分钟内取过的默认跳过）。</param>
    /// <param name="updateConversation">同时更新 1:1 会话的标题与头像并发 ConversationUpdated。</param>
    public async Task RefreshAsync(string serviceId, byte[] profileKey, CancellationToken ct = default, bool force = false, bool updateConversation = true)
    {
        // A blank id or a key of any length other than 32 bytes returns without recording a fetch
        // time.
        if (string.IsNullOrWhiteSpace(serviceId) || profileKey.Length != 32) return;
        lock (_lastFetch)
        {
            if (!force && _lastFetch.TryGetValue(serviceId, out var at) && DateTimeOffset.UtcNow - at < Throttle) return;
            // Recorded before the network call, so a failed fetch still throttles non-forced
            // retries for 10 minutes.
            _lastFetch[serviceId] = DateTimeOffset.UtcNow;
        }

        var version = ProfileKeyNative.TryGetProfileKeyVersion(profileKey, serviceId);
        var profile = await _rest.GetProfileAsync(serviceId, version, ct: ct);
        // Interior NULs become spaces and the ends are trimmed, so "Ann\0Lee" becomes "Ann Lee".
        var name = DecryptText(profileKey, profile.Name)?.Replace('\0', ' ').Trim();
        var about = DecryptText(profileKey, profile.About);
        // A null path means no new avatar, and the stored path is kept below.
        var avatarPath = await TryPersistAvatarAsync(serviceId, profileKey, profile.Avatar, ct);

        // Fields the profile does not carry (number, nickname, note, username) are copied from the
        // existing row so the upsert does not erase them.
        var existing = (await _messages.ListContactsAsync(ct))
            .FirstOrDefault(c => string.Equals(c.ServiceId, serviceId, StringComparison.OrdinalIgnoreCase));
        await _messages.UpsertContactAsync(new ContactRecord
        {
            ServiceId = serviceId,
            Number = existing?.Number,
            ProfileName = string.IsNullOrWhiteSpace(name) ? existing?.ProfileName : name,
            ProfileKey = profileKey,
            About = about ?? existing?.About,
            AvatarPath = avatarPath ?? existing?.AvatarPath,
            Nickname = existing?.Nickname,
            Note = existing?.Note,
            Username = existing?.Username,
        }, ct);

        if (!updateConversation) return;
        // Only non-group conversations with the same service id, ignoring case, match.
        var conv = (await _messages.ListConversationsAsync(500, ct))
            .FirstOrDefault(c => !c.IsGroup && string.Equals(c.ServiceId, serviceId, StringComparison.OrdinalIgnoreCase));
        if (conv is null) return;
        // The profile name replaces the title only when there is no nickname and a name was
        // decrypted, so a nickname always keeps the title.
        var updated = conv with
        {
            Title = string.IsNullOrWhiteSpace(existing?.Nickname) && !string.IsNullOrWhiteSpace(name) ? name : conv.Title,
            AvatarPath = avatarPath ?? conv.AvatarPath,
        };
        // Record equality on the with-copy, so an unchanged conversation causes no write and no
        // event.
        if (updated == conv) return;
        await _messages.UpsertConversationAsync(updated, ct);
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(updated), ct);
    }

    /// <summary>
    /// Returns null for blank input, invalid base64, a failed decryption, or text that is empty
    /// after trimming trailing NUL padding.
    /// </summary>
    private static string? DecryptText(byte[] profileKey, string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        var plain = ProfileCipher.TryDecrypt(profileKey, blob);
        if (plain is null) return null;
        var text = Encoding.UTF8.GetString(plain).TrimEnd('\0');
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private async Task<string?> TryPersistAvatarAsync(string serviceId, byte[] profileKey, string? avatar, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(avatar)) return null;
        try
        {
            var blob = await _rest.DownloadCdnPathAsync(avatar, 0, ct);
            var plain = ProfileCipher.TryDecrypt(profileKey, blob);
            if (plain is not { Length: > 0 }) return null;
            var dir = Path.Combine(_rest.Options.DataDirectory, "avatars");
            Directory.CreateDirectory(dir);
            // Only letters, digits, '-' and '_' survive, so "a:b/c" becomes "abc" and the id
            // cannot add path separators.
            var safe = new string(serviceId.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
            var file = Path.Combine(dir, $"profile-{safe}.jpg");
            await File.WriteAllBytesAsync(file, plain, ct);
            return file;
        }
        catch (Exception ex) when (ex is SignalApiException or IOException)
        {
            // Only API and IO errors become null; other exceptions propagate. A failed decryption
            // also yields null, as checked above.
            return null;
        }
    }
}
