/*
 * Opens authenticated access to the remote backup store and downloads the media attachments that a
 * backup references. TryOpenAsync turns the account entropy pool into a backup key, redeems a
 * backup credential for a presentation and an optional signature, and then reads the archive info.
 * Any missing prerequisite or failed request gives null rather than an exception. DownloadAsync
 * reuses that access and derives a media ID and a media-tier key for each attachment from a
 * 32-byte media root. It fetches CDN read headers once per CDN number, decrypts each file in two
 * layers, and hands the plaintext to the attachment pipeline.
 */
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// 经备份 CDN 下载远程备份中引用的媒体。每个附件的 <c>mediaId</c> 与媒体层密钥
/// 都由 <c>mediaRootBackupKey</c> 派生。每个附件均独立保护，单个附件失败不会阻断其余附件。
/// </summary>
internal static class ArchiveMediaClient
{
    /// <summary>
    /// 兑换当天的备份凭据，生成出示与签名，并读取备份目录信息。
    /// </summary>
    public static async Task<ArchiveAccess?> TryOpenAsync(
        SignalRestClient rest,
        AccountCredentials account,
        CancellationToken ct)
    {
        // Returns null unless the server options are official-like and the native backup-auth
        // bindings are present; callers read null as "no remote backup available".
        if (!rest.Options.IsOfficialLike || !BackupAuthNative.IsSupported)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(account.AccountEntropyPool))
        {
            return null;
        }

        // The staging flag is passed into TryPresentation, where both credential receipt and
        // presentation receive it.
        var staging = rest.Options.Profile == SignalServerProfile.Staging;

        byte[]? backupKey = BackupAuthNative.TryBackupKeyFromAep(account.AccountEntropyPool!);
        if (backupKey is null)
        {
            return null;
        }

        var context = BackupAuthNative.TryCreateRequestContext(backupKey, account.Aci);
        if (context is null)
        {
            return null;
        }

        // The credential request starts at the beginning of the current UTC day, and
        // TryPresentation prefers the credential whose redemption time equals this value.
        var start = (long)GroupV2AuthNative.DayStartUnixSeconds(DateTimeOffset.UtcNow);
        BackupAuthCredentialsDto issued;
        try
        {
            issued = await rest.GetBackupAuthCredentialsAsync(start, ct);
        }
        catch
        {
            return null;
        }

        var presentation = TryPresentation(issued, context, start, staging);
        if (presentation is null)
        {
            return null;
        }

        // Signing may fail; the archive-info request is then sent with a null signature instead of
        // aborting.
        var proof = BackupAuthNative.TrySignPresentation(backupKey, account.Aci, presentation);
        BackupArchiveInfoDto? info;
        try
        {
            info = await rest.GetBackupArchiveInfoAsync(presentation, ct, proof?.Signature);
        }
        catch
        {
            return null;
        }

        // ArchiveAccess bundles the presentation, signature and info, so later CDN calls can reuse
        // them without redeeming a credential again.
        return info is null ? null : new ArchiveAccess(presentation, proof?.Signature, info);
    }

    /// <summary>
    /// Returns the number of attachments persisted with a local file. It returns 0 when the list is
    /// empty, when no 32-byte media root is available, when native media support is absent, or when
    /// access or the media directory cannot be obtained.
    /// </summary>
    public static async Task<int> DownloadAsync(
        SignalRestClient rest,
        IMessageStore store,
        AccountCredentials account,
        byte[]? mediaRootFromBackup,
        IReadOnlyList<BackupMediaAttachment> attachments,
        CancellationToken ct)
    {
        if (attachments.Count == 0)
        {
            return 0;
        }

        // 媒体根：优先使用账户中持久化的 mediaRootBackupKey，其次使用备份信息里携带的。
        var synced = account.MediaRootBackupKey;
        // For example, if the stored key is 16 bytes and the backup's key is 32 bytes, the
        // backup's key is used; if neither is 32 bytes the method returns 0.
        var mediaRoot = synced is { Length: 32 }
            ? synced
            : mediaRootFromBackup is { Length: 32 } ? mediaRootFromBackup : null;

        if (mediaRoot is null || !BackupMediaNative.IsSupported)
        {
            return 0;
        }

        var opened = await TryOpenAsync(rest, account, ct);
        if (opened is null || string.IsNullOrWhiteSpace(opened.Info.MediaDir))
        {
            return 0;
        }

        var info = opened.Info;
        var presentation = opened.Presentation;
        // Caches read headers per CDN number, so each distinct CDN costs one header request for
        // the whole batch; 2 is only the initial capacity.
        var cdnHeaders = new Dictionary<int, IReadOnlyDictionary<string, string>>(2);
        var downloaded = 0;
        foreach (var media in attachments)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var mediaId = BackupMediaNative.TryMediaId(mediaRoot, media.MediaName);
                var encKey = mediaId is null ? null : BackupMediaNative.TryMediaEncryptionKey(mediaRoot, mediaId);
                if (mediaId is null || encKey is null)
                {
                    continue;
                }

                // The attachment's own media-tier CDN is used if it is positive, then the
                // archive's CDN, then 3. For example, MediaTierCdnNumber 0 with info.Cdn 0 gives
                // CDN 3.
                var cdnNo = media.MediaTierCdnNumber > 0 ? media.MediaTierCdnNumber : info.Cdn;
                if (cdnNo <= 0)
                {
                    cdnNo = 3;
                }

                if (!cdnHeaders.TryGetValue(cdnNo, out var headers))
                {
                    headers = await rest.GetBackupCdnReadHeadersAsync(presentation, cdnNo, ct, opened.Signature);
                    cdnHeaders[cdnNo] = headers;
                }

                // The primary path is the media directory with its slashes trimmed, joined to the
                // path form of the media ID.
                var relative = info.MediaDir.Trim('/') + "/" + BackupMediaNative.MediaIdPath(mediaId);
                byte[] blob;
                try
                {
                    blob = await DownloadAsync(rest, relative, cdnNo, headers, ct);
                }
                catch (SignalApiException)
                {
                    // 回退到十六进制小写形式的 mediaId 路径。
                    var hexRelative = info.MediaDir.Trim('/') + "/" + Convert.ToHexString(mediaId).ToLowerInvariant();
                    // Only an API error on the first path triggers the lowercase-hex retry; if the
                    // retry also throws, the surrounding catch skips this attachment.
                    blob = await DownloadAsync(rest, hexRelative, cdnNo, headers, ct);
                }

                // 外层：媒体层密钥解密。
                var outer = AttachmentCipher.Decrypt(blob, encKey, null);
                byte[] plaintext;
                try
                {
                    // 内层：附件自身密钥解密；不适用时外层结果即为明文。
                    uint? size = media.Size > 0 ? media.Size : null;
                    plaintext = AttachmentCipher.Decrypt(outer, media.Key, size);
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the inner decrypt means the outer result
                    // is used as the plaintext; other exception types fall through to the
                    // per-attachment catch.
                    plaintext = outer;
                }

                var att = await AttachmentPipeline.PersistPlaintextAsync(
                    plaintext,
                    media.MessageId,
                    media.ContentType,
                    media.FileName,
                    media.Flags,
                    store,
                    rest.Options.DataDirectory,
                    ct);

                // An attachment counts only when it gets a local path; a persisted record without
                // a file is not counted.
                if (att is not null && att.LocalPath is not null)
                {
                    downloaded++;
                }
            }
            catch
            {
            }
        }

        return downloaded;
    }

    /// <summary>
    /// Uses the overload that takes headers when CDN read headers exist, and the plain overload
    /// otherwise.
    /// </summary>
    private static Task<byte[]> DownloadAsync(
        SignalRestClient rest,
        string relative,
        int cdn,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken ct)
    {
        if (headers is not null)
        {
            return rest.DownloadCdnPathAsync(relative, cdn, headers, ct);
        }

        return rest.DownloadCdnPathAsync(relative, cdn, ct);
    }

    /// <summary>
    /// Chooses one issued credential and turns it into a presentation. Returns null for an empty
    /// list, a blank or non-base64 credential, or a failure in the native receive or present step.
    /// </summary>
    private static byte[]? TryPresentation(
        BackupAuthCredentialsDto? issued,
        byte[] context,
        long todayStart,
        bool staging)
    {
        var credentials = issued?.Credentials;
        if (credentials is null || credentials.Count == 0)
        {
            return null;
        }

        BackupAuthCredentialDto? selected = null;
        // Takes the first credential whose redemption time equals today's start; if none matches,
        // the first credential in the list is used. For example, times [D+86400, D] with
        // todayStart D select the second credential.
        foreach (var item in credentials)
        {
            if (item.RedemptionTime == todayStart)
            {
                selected = item;
                break;
            }

            selected ??= item;
        }

        if (selected is null || string.IsNullOrWhiteSpace(selected.Credential))
        {
            return null;
        }

        byte[] receipt;
        try
        {
            receipt = Convert.FromBase64String(selected.Credential);
        }
        catch (FormatException)
        {
            return null;
        }

        // A non-positive redemption time is replaced by today's start before the cast to ulong, so
        // only positive values are converted.
        var receiptTime = (ulong)(selected.RedemptionTime > 0 ? selected.RedemptionTime : todayStart);
        var credential = BackupAuthNative.TryReceiveCredential(context, receipt, receiptTime, staging);
        return credential is null
            ? null
            : BackupAuthNative.TryPresent(credential, staging);
    }
}
