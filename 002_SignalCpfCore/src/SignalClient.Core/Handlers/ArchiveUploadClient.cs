/*
 * Uploads an encrypted remote chat backup and, when media credentials are available, first copies
 * local attachments to remote media storage. TryUploadAfterPrimaryAsync runs one fixed chain of
 * steps. It checks its guards, makes sure a 32-byte media root key is stored, and derives the
 * backup file keys and a backup-auth request from the account entropy pool. It then registers the
 * backup id, fetches daily zk credentials, registers public keys, exports messages, and finally
 * gzips, encrypts and uploads them. Almost every failure is reported as an event through
 * NotifyAsync and ends the attempt. TryReceive turns a server credential list into a usable
 * credential and presentation.
 */
using System.Security.Cryptography;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Backup;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

internal static class ArchiveUploadClient
{
    public static async Task TryUploadAfterPrimaryAsync(
        SignalRestClient rest,
        IMessageStore store,
        ICredentialStore credentials,
        ClientState state,
        AccountCredentials account,
        CancellationToken ct)
    {
        // Only device id 1 goes on; every other device returns without emitting any event.
        if (account.DeviceId != 1)
        {
            return;
        }
        if (!rest.Options.IsOfficialLike)
        {
            return;
        }
        if (!AccountEntropyPool.IsValid(account.AccountEntropyPool))
        {
            return;
        }
        // Of the guard checks, this is the only one that tells the user why nothing happened.
        if (!BackupAuthNative.IsSupported || !MessageBackupNative.IsSupported)
        {
            await NotifyAsync(state, "没有 signal_ffi，无法上传远程聊天备份。", ct);
            return;
        }

        // The key is generated once and saved before anything uses it, so a later run reuses the
        // same key. The media copy and the exporter below both read this same value.
        if (account.MediaRootBackupKey is not { Length: 32 })
        {
            account.MediaRootBackupKey = RandomNumberGenerator.GetBytes(32);
            await credentials.SaveAsync(account, ct);
        }

        var keys = MessageBackupNative.TryKeysFromAep(account.AccountEntropyPool, account.Aci);
        if (keys is null)
        {
            await NotifyAsync(state, "无法从 Account Entropy Pool 派生备份文件密钥。", ct);
            return;
        }

        // Each step runs only if the previous one produced a value, so the single check below
        // covers a failure at any step.
        var backupKey = BackupAuthNative.TryBackupKeyFromAep(account.AccountEntropyPool);
        var context = backupKey is null
            ? null
            : BackupAuthNative.TryCreateRequestContext(backupKey, account.Aci);
        var request = context is null ? null : BackupAuthNative.TryGetRequest(context);
        if (backupKey is null || context is null || request is null)
        {
            await NotifyAsync(state, "无法构造备份认证请求。", ct);
            return;
        }

        try
        {
            // A 403 ends the attempt silently, other errors are reported, and cancellation is not
            // caught.
            await rest.PutBackupIdAsync(request, ct);
        }
        catch (SignalApiException ex) when (ex.StatusCode == 403)
        {
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await NotifyAsync(state, "登记备份 ID 失败：" + ex.Message, ct);
            return;
        }

        var staging = rest.Options.Profile == Core.Options.SignalServerProfile.Staging;
        // Start of the current UTC day in Unix seconds. It is sent as the requested redemption
        // period and is also used by TryReceive to pick the matching credential.
        var start = (long)GroupV2AuthNative.DayStartUnixSeconds(DateTimeOffset.UtcNow);
        BackupAuthCredentialsDto? issued;
        try
        {
            issued = await rest.GetBackupAuthCredentialsAsync(start, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await NotifyAsync(state, "获取备份凭证失败：" + ex.Message, ct);
            return;
        }

        // The messages credential is required; without it or its signed proof the whole upload
        // stops.
        var messages = TryReceive(issued?.Credentials, context, start, staging);
        var messagesProof = messages is null
            ? null
            : BackupAuthNative.TrySignPresentation(backupKey, account.Aci, messages.Presentation);
        if (messages is null || messagesProof is null)
        {
            await NotifyAsync(state, "无法签发备份 zk 凭证。", ct);
            return;
        }

        try
        {
            await rest.PutBackupPublicKeyAsync(messages.Presentation, messagesProof.Signature, messagesProof.PublicKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await NotifyAsync(state, "登记备份公钥失败：" + ex.Message, ct);
            return;
        }

        // Media credentials are optional. A failure here only records a SkipReason, and the
        // message backup continues.
        var media = TryReceive(issued?.MediaCredentials, context, start, staging);
        var mediaProof = media is null
            ? null
            : BackupAuthNative.TrySignPresentation(backupKey, account.Aci, media.Presentation);
        // Starts with no locators and zero copies, so the exporter still gets an empty dictionary
        // when the media copy is skipped.
        var copy = new MediaCopyResult(
            new Dictionary<string, IReadOnlyList<BackupExportAttachment>>(StringComparer.Ordinal),
            0,
            media is null || mediaProof is null ? "没有媒体备份凭证。" : null);
        if (media is not null && mediaProof is not null)
        {
            try
            {
                await rest.PutBackupPublicKeyAsync(media.Presentation, mediaProof.Signature, mediaProof.PublicKey, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                copy = copy with { SkipReason = "登记媒体备份公钥失败：" + ex.Message };
            }
            // Attachments are copied only if registering the media public key succeeded.
            if (copy.SkipReason is null)
            {
                copy = await ArchiveMediaCopyClient.CopyLocalAsync(
                    rest,
                    store,
                    account,
                    account.MediaRootBackupKey,
                    media.Presentation,
                    mediaProof.Signature,
                    media.Credential,
                    ct);
            }
        }

        var (info, frames, count) = await MessageBackupExporter.ExportAsync(
            store,
            account.Aci,
            account.MediaRootBackupKey,
            ct,
            copy.Locators);
        // Nothing was exported, so the method returns without uploading or emitting anything.
        if (count <= 0)
        {
            return;
        }

        try
        {
            // The order is fixed: serialize, gzip, then encrypt with 16 fresh random bytes. The
            // upload form is requested with the final blob length, so encryption must finish
            // first.
            var plaintext = MessageBackupFile.WritePlaintext(info, frames);
            var gz = MessageBackupFile.Gzip(plaintext);
            var blob = MessageBackupFile.Encrypt(gz, keys, RandomNumberGenerator.GetBytes(16));
            var form = await rest.GetBackupUploadFormAsync(messages.Presentation, messagesProof.Signature, blob.Length, ct);
            if (form is null || string.IsNullOrWhiteSpace(form.SignedUploadLocation))
            {
                await NotifyAsync(state, "服务器没有返回聊天备份上传地址。", ct);
                return;
            }
            await rest.UploadBackupBlobAsync(form, blob, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await NotifyAsync(state, "上传远程聊天备份失败：" + ex.Message, ct);
            return;
        }

        // The success summary goes out through the same error-event channel. It adds either the
        // copied count or the skip reason, never both.
        var message = $"已上传 {count} 条消息到远程聊天备份。";
        if (copy.Copied > 0)
        {
            message += $" 已复制 {copy.Copied} 个附件到远程媒体库。";
        }
        else if (!string.IsNullOrWhiteSpace(copy.SkipReason))
        {
            message += " " + copy.SkipReason;
        }
        await NotifyAsync(state, message, ct);
    }

    /// <summary>
    /// Returns null on a null or empty list, a blank or non-base64 credential, or a native failure.
    /// </summary>
    private static ReceivedZk? TryReceive(
        IReadOnlyList<BackupAuthCredentialDto>? list,
        byte[] context,
        long todayStart,
        bool staging)
    {
        if (list is null || list.Count == 0)
        {
            return null;
        }
        // 取当天适用的凭证（redemptionTime 匹配 todayStart）；否则退回第一张。
        BackupAuthCredentialDto? pick = null;
        // The first item whose time equals todayStart wins. For example, times [d-1, d, d+1] with
        // todayStart d pick the second item, while [d+1, d+2] pick the first.
        foreach (var item in list)
        {
            if (item.RedemptionTime == todayStart)
            {
                pick = item;
                break;
            }
            pick ??= item;
        }
        if (pick is null || string.IsNullOrWhiteSpace(pick.Credential))
        {
            return null;
        }
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(pick.Credential);
        }
        catch (FormatException)
        {
            return null;
        }
        // A non-positive redemption time falls back to todayStart before the value is cast to
        // ulong.
        var redemptionTime = (ulong)(pick.RedemptionTime > 0 ? pick.RedemptionTime : todayStart);
        var credential = BackupAuthNative.TryReceiveCredential(context, raw, redemptionTime, staging);
        if (credential is null)
        {
            return null;
        }
        var presentation = BackupAuthNative.TryPresent(credential, staging);
        return presentation is null ? null : new ReceivedZk(credential, presentation);
    }

    /// <summary>
    /// Every notification, including the success summary, is an Error event with code
    /// ARCHIVE_UPLOAD.
    /// </summary>
    private static ValueTask NotifyAsync(ClientState state, string message, CancellationToken ct)
        => state.EmitAsync(new SidecarEvent.Error("ARCHIVE_UPLOAD", message), ct);

    private sealed record ReceivedZk(byte[] Credential, byte[] Presentation);
}
