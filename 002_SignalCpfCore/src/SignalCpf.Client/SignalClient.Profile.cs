/*
 * Manages our own settings, profile and username. Device-local settings live in _state.
 * Account-synced settings are cached in _syncedSettings, overlaid with the number-privacy
 * preferences the socket can load, and pushed only when they change. A profile update encrypts
 * each field with the 32-byte profile key padded to fixed sizes, PUTs it with the key's version
 * and commitment, and uploads an avatar when given. It then rewrites our own contact row. Username
 * changes reserve, confirm, save credentials and push, in that order.
 */
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client;

/// <summary>
/// 自己的资料（名字、简介、头像：用资料密钥加密后 PUT /v1/profile，头像投到 CDN 0）、用户名（保留、确认、链接）与设置。
/// 自己的资料也记在自己 ACI 的联系人行里。随账号同步的设置与用户名推到存储服务。
/// </summary>
public sealed partial class SignalClient : IProfileCommands
{
    /// <summary>
    /// Cache of the account-synced settings between calls. It stays null until the first read or
    /// update.
    /// </summary>
    private ClientSettings? _syncedSettings;

    public async Task<ClientSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // When preferences load, they override the six synced fields. When
        // TryLoadNumberPrivacyAsync yields null, the cached values stand.
        var synced = _syncedSettings ?? new ClientSettings();
        if (await _socket.TryLoadNumberPrivacyAsync(cancellationToken) is { } prefs)
            synced = synced with
            {
                ReadReceipts = prefs.ReadReceipts,
                TypingIndicators = prefs.TypingIndicators,
                LinkPreviews = prefs.LinkPreviews,
                UniversalExpireTimerSeconds = prefs.UniversalExpireTimerSeconds,
                KeepMutedChatsArchived = prefs.KeepMutedChatsArchived,
                SealedSenderIndicators = prefs.SealedSenderIndicators,
            };
        // The cache is stored before local fields are overlaid. The returned copy always takes its
        // device-local fields from _state.
        _syncedSettings = synced;
        return synced with
        {
            NotificationsEnabled = _state.NotificationsEnabled,
            EnterSendsMessage = _state.EnterSendsMessage,
            ZoomPercent = _state.ZoomPercent,
            NotificationSounds = _state.NotificationSounds,
            IsDarkTheme = _state.IsDarkTheme,
            ScreenSecurityEnabled = _state.ScreenSecurityEnabled,
            NotificationPreview = _state.NotificationPreview,
            AlwaysOnTop = _state.AlwaysOnTop,
            CountMutedInBadge = _state.CountMutedInBadge,
            OpenAtLogin = _state.OpenAtLogin,
            StartInTray = _state.StartInTray,
            HighQualitySentMedia = _state.HighQualitySentMedia,
        };
    }

    /// <summary>本机偏好写进 ClientState；随账号同步的选项变了才推到存储服务。</summary>
    public async Task UpdateSettingsAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        // The old values are read before anything is written, so the comparisons below see what
        // was in effect before this call.
        var old = await GetSettingsAsync(ct);
        _state.NotificationsEnabled = settings.NotificationsEnabled;
        _state.EnterSendsMessage = settings.EnterSendsMessage;
        _state.ZoomPercent = settings.ZoomPercent;
        _state.NotificationSounds = settings.NotificationSounds;
        _state.IsDarkTheme = settings.IsDarkTheme;
        _state.ScreenSecurityEnabled = settings.ScreenSecurityEnabled;
        _state.NotificationPreview = settings.NotificationPreview;
        _state.AlwaysOnTop = settings.AlwaysOnTop;
        _state.CountMutedInBadge = settings.CountMutedInBadge;
        _state.OpenAtLogin = settings.OpenAtLogin;
        _state.StartInTray = settings.StartInTray;
        _state.HighQualitySentMedia = settings.HighQualitySentMedia;
        // The whole incoming object becomes the cache, local fields included.
        _syncedSettings = settings;

        // Each synced field is pushed only if it differs. For example, flipping only ReadReceipts
        // from true to false causes exactly one push.
        if (old.ReadReceipts != settings.ReadReceipts) await AfterStoragePushAsync(() => _socket.PushReadReceiptsAsync(settings.ReadReceipts, ct), ct);
        if (old.TypingIndicators != settings.TypingIndicators) await AfterStoragePushAsync(() => _socket.PushTypingIndicatorsAsync(settings.TypingIndicators, ct), ct);
        if (old.LinkPreviews != settings.LinkPreviews) await AfterStoragePushAsync(() => _socket.PushLinkPreviewsAsync(settings.LinkPreviews, ct), ct);
        if (old.UniversalExpireTimerSeconds != settings.UniversalExpireTimerSeconds)
            await AfterStoragePushAsync(() => _socket.PushUniversalExpireTimerAsync(settings.UniversalExpireTimerSeconds, ct), ct);
        if (old.KeepMutedChatsArchived != settings.KeepMutedChatsArchived)
            await AfterStoragePushAsync(() => _socket.PushKeepMutedChatsArchivedAsync(settings.KeepMutedChatsArchived, ct), ct);
        if (old.SealedSenderIndicators != settings.SealedSenderIndicators)
            await AfterStoragePushAsync(() => _socket.PushSealedSenderIndicatorsAsync(settings.SealedSenderIndicators, ct), ct);
    }

    public async Task<OwnProfile> GetOwnProfileAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var self = await _store.GetContactAsync(account.Aci, cancellationToken);
        // 关联设备：名字在主手机设的资料里，本机还没有时按资料密钥取一次
        if (string.IsNullOrEmpty(self?.ProfileName) && account.DeviceId != 1 && account.ProfileKey is { Length: 32 } profileKey)
        {
            try { await _socket.RefreshProfileAsync(account.Aci, profileKey, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            self = await _store.GetContactAsync(account.Aci, cancellationToken);
        }
        var prefs = await _socket.TryLoadNumberPrivacyAsync(cancellationToken);
        // Without a stored row or loaded preferences, the defaults are an empty name and about, no
        // number sharing, and discoverable.
        return new OwnProfile(self?.ProfileName ?? "", self?.About ?? "", self?.AvatarPath,
            prefs?.SharePhoneNumber ?? false, prefs?.Discoverable ?? true, account.Username);
    }

    public async Task<OwnProfile> UpdateOwnProfileAsync(string name, string about, string? avatarFilePath = null, bool removeAvatar = false,
        bool? sharePhoneNumber = null, bool? discoverableByPhoneNumber = null, string? aboutEmoji = null,
        CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // A whitespace-only name is rejected before any network call.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("名字不能为空。", nameof(name));
        // Throws if the account lacks a 32-byte profile key, or if version or commitment cannot be
        // derived.
        var (profileKey, version, commitment) = ProfileVersion(account);

        // 号码隐私：不让按号码找到时也不分享号码（NumberPrivacy），资料与存储服务用同一对
        (bool ShareMobileNumber, bool DiscoverableByNumber)? privacy = null;
        // Privacy is computed only if the caller set a flag. The unset flag is filled from current
        // preferences, then from the defaults false and true.
        if (sharePhoneNumber is not null || discoverableByPhoneNumber is not null)
        {
            var prefs = await _socket.TryLoadNumberPrivacyAsync(ct);
            privacy = NumberPrivacy.Coerce(sharePhoneNumber ?? prefs?.SharePhoneNumber ?? false, discoverableByPhoneNumber ?? prefs?.Discoverable ?? true);
        }

        var self = await _store.GetContactAsync(account.Aci, ct);
        // The name is trimmed before encryption and storage; the about text is not.
        var nameBytes = Encoding.UTF8.GetBytes(name.Trim());
        var aboutBytes = Encoding.UTF8.GetBytes(about ?? "");
        // Sizes are bucketed before encryption. A name of up to 53 UTF-8 bytes pads to 53, longer
        // to 257. About pads to 128, 254 or 512, so a 200-byte about becomes 254. The emoji pads
        // to 32. Phone sharing is a single byte, 1 or 0. SameAvatar is set only when there is no
        // new file, no removal and a local avatar exists.
        var request = new SetProfileRequest
        {
            Version = version,
            Commitment = Convert.ToBase64String(commitment),
            Name = Convert.ToBase64String(ProfileCipher.Encrypt(profileKey, nameBytes, nameBytes.Length <= 53 ? 53 : 257)),
            About = Convert.ToBase64String(ProfileCipher.Encrypt(profileKey, aboutBytes,
                aboutBytes.Length <= 128 ? 128 : aboutBytes.Length <= 254 ? 254 : 512)),
            AboutEmoji = string.IsNullOrEmpty(aboutEmoji) ? null
                : Convert.ToBase64String(ProfileCipher.Encrypt(profileKey, Encoding.UTF8.GetBytes(aboutEmoji), 32)),
            PhoneNumberSharing = privacy is { } share
                ? Convert.ToBase64String(ProfileCipher.Encrypt(profileKey, [(byte)(share.ShareMobileNumber ? 1 : 0)]))
                : null,
            Avatar = avatarFilePath is not null,
            SameAvatar = avatarFilePath is null && !removeAvatar && self?.AvatarPath is not null,
        };
        var form = await _rest.SetProfileAsync(request, ct);

        // Removal clears the path. Otherwise the previous local avatar is kept unless a new file
        // replaces it below.
        var avatarPath = removeAvatar ? null : self?.AvatarPath;
        if (avatarFilePath is not null)
        {
            var plain = await File.ReadAllBytesAsync(avatarFilePath, ct);
            // A new avatar requires the upload form returned by the profile PUT.
            if (form is null)
                throw new InvalidOperationException("服务器没有给头像上传表单。");
            // The uploaded avatar is encrypted with the profile key. A plaintext copy is written
            // locally as avatars/profile-self plus the original extension, overwriting any earlier
            // file of that name.
            await _rest.UploadProfileAvatarAsync(form, ProfileCipher.Encrypt(profileKey, plain), ct);
            var dir = Path.Combine(_options.DataDirectory, "avatars");
            Directory.CreateDirectory(dir);
            avatarPath = Path.Combine(dir, "profile-self" + Path.GetExtension(avatarFilePath));
            await File.WriteAllBytesAsync(avatarPath, plain, ct);
        }

        // Our own contact row is rewritten with the trimmed name. No avatar is stored as an empty
        // string.
        await _store.UpsertContactAsync(new ContactRecord
        {
            ServiceId = account.Aci,
            Number = account.Number,
            ProfileName = name.Trim(),
            ProfileKey = profileKey,
            About = about ?? "",
            AvatarPath = avatarPath ?? "",
        }, ct);

        // The privacy pair goes to the storage service only when it was computed above.
        if (privacy is { } pair)
            await AfterStoragePushAsync(() => _socket.PushPhoneNumberPrivacyAsync(pair.ShareMobileNumber, pair.DiscoverableByNumber, ct), ct);
        await _state.EmitAsync(new SidecarEvent.AccountStatusChanged(ToStatus(account)), ct);
        // The profile is re-read for the result. AboutEmoji is copied from the argument because
        // GetOwnProfileAsync does not fill it.
        return await GetOwnProfileAsync(ct) with { AboutEmoji = aboutEmoji };
    }

    /// <summary>资料密钥与它对自己 ACI 的版本、承诺：每次 PUT /v1/profile 都带上。</summary>
    private static (byte[] ProfileKey, string Version, byte[] Commitment) ProfileVersion(AccountCredentials account)
    {
        // Both version and commitment are derived from the key together with our own ACI. A null
        // from either derivation throws.
        if (account.ProfileKey is not { Length: 32 } profileKey)
            throw new InvalidOperationException("账号没有资料密钥。");
        var version = ProfileKeyNative.TryGetProfileKeyVersion(profileKey, account.Aci)
            ?? throw new InvalidOperationException("无法算出资料版本。");
        var commitment = ProfileKeyNative.TryGetCommitment(profileKey, account.Aci)
            ?? throw new InvalidOperationException("无法算出资料承诺。");
        return (profileKey, version, commitment);
    }

    /// <summary>主设备注册后放上第一版资料（版本与承诺，还没有名字）：别人要凭它取这个账号的 ProfileKey 凭证，才能建群、拉它进群。</summary>
    private async Task PutFirstProfileAsync(AccountCredentials account, CancellationToken ct)
    {
        // The first profile carries only version and commitment, with no encrypted fields.
        var (_, version, commitment) = ProfileVersion(account);
        await _rest.SetProfileAsync(new SetProfileRequest { Version = version, Commitment = Convert.ToBase64String(commitment) }, ct);
    }

    /// <summary>
    /// 给了完整用户名（带数字）就只试它；只给昵称时配上几个随机的两位数字，服务器留下第一个空着的。
    /// 保留后确认，同时存好用户名链接（链接熵沿用或新建），推到存储服务。
    /// </summary>
    public async Task<string> SetOwnUsernameAsync(string nicknameOrUsername, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // The input is trimmed and a leading @ removed. With a dot it is tried as-is. Without one,
        // up to 40 random suffixes 01–99 are drawn, deduplicated and capped at 8, for example
        // "alice" giving "alice.07", "alice.42" and so on.
        var input = nicknameOrUsername.Trim().TrimStart('@');
        var candidates = input.Contains('.')
            ? new List<string> { input }
            : Enumerable.Range(0, 40).Select(_ => input + "." + RandomNumberGenerator.GetInt32(1, 100).ToString("00"))
                .Distinct().Take(8).ToList();
        // Validation runs on the first candidate. The other candidates differ only in their two
        // digits.
        if (UsernameHash.Validate(candidates[0]) is { } error)
            throw new ArgumentException(error, nameof(nicknameOrUsername));

        // Maps each base64 hash back to its candidate, so the hash the server reserves identifies
        // the username.
        var hashes = candidates.ToDictionary(c => Convert.ToBase64String(UsernameHash.Hash(c)));
        ReserveUsernameHashResponse reserved;
        try
        {
            reserved = await _rest.ReserveUsernameHashAsync(new ReserveUsernameHashRequest
            {
                UsernameHashes = candidates.Select(UsernameHash.Hash).ToList(),
            }, ct);
        }
        catch (SignalApiException ex) when (ex.StatusCode == 409)
        {
            // A 409 means no candidate was free, and it surfaces as an error naming the input.
            throw new InvalidOperationException("用户名已被占用：" + input);
        }
        var username = hashes[Convert.ToBase64String(reserved.UsernameHash!)];

        // Existing 32-byte link entropy is reused; otherwise 32 new random bytes are drawn.
        var entropy = account.UsernameLinkEntropy is { Length: 32 } e ? e : RandomNumberGenerator.GetBytes(32);
        var confirmed = await _rest.ConfirmUsernameHashAsync(new ConfirmUsernameHashRequest
        {
            UsernameHash = UsernameHash.Hash(username),
            ZkProof = UsernameHash.Proof(username),
            EncryptedUsername = UsernameHash.EncryptForLink(entropy, username),
        }, ct);
        // The account is changed and saved only after the confirmation succeeds.
        account.Username = username;
        account.UsernameLinkEntropy = entropy;
        account.UsernameLinkHandle = confirmed.UsernameLinkHandle;
        await _credentials.SaveAsync(account, ct);
        await AfterStoragePushAsync(() => _socket.PushUsernameAsync(username, ct), ct);
        return username;
    }

    public async Task DeleteOwnUsernameAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        // The server deletion comes first. Local fields are cleared and saved afterwards, and a
        // null username is pushed.
        await _rest.DeleteUsernameHashAsync(cancellationToken);
        account.Username = null;
        account.UsernameLinkEntropy = null;
        account.UsernameLinkHandle = null;
        await _credentials.SaveAsync(account, cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushUsernameAsync(null, cancellationToken), cancellationToken);
    }

    public async Task<string> GetOwnUsernameLinkAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        if (account.Username is null)
            throw new InvalidOperationException("还没有用户名。");
        // Missing entropy or a missing handle triggers a reset, which creates a new link.
        if (account.UsernameLinkEntropy is not { Length: 32 } entropy || account.UsernameLinkHandle is null)
            return await ResetOwnUsernameLinkAsync(cancellationToken);
        return UsernameHash.FormatLink(entropy, account.UsernameLinkHandle);
    }

    /// <summary>新的链接熵加密用户名，服务器换一个句柄：旧链接失效。</summary>
    public async Task<string> ResetOwnUsernameLinkAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var username = account.Username ?? throw new InvalidOperationException("还没有用户名。");
        // Fresh entropy re-encrypts the username, and the returned handle replaces the stored one.
        // The username is then pushed again.
        var entropy = RandomNumberGenerator.GetBytes(32);
        var response = await _rest.PutUsernameLinkAsync(new PutUsernameLinkRequest
        {
            UsernameLinkEncryptedValue = UsernameHash.EncryptForLink(entropy, username),
        }, cancellationToken);
        account.UsernameLinkEntropy = entropy;
        account.UsernameLinkHandle = response.UsernameLinkHandle;
        await _credentials.SaveAsync(account, cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushUsernameAsync(username, cancellationToken), cancellationToken);
        return UsernameHash.FormatLink(entropy, response.UsernameLinkHandle!);
    }
}
