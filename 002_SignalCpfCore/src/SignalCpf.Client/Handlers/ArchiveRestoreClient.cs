/*
 * Restores a remote chat backup after PIN entry and then fetches its attachments.
 * TryRestoreAfterPinAsync derives backup keys from a valid entropy pool, opens access through
 * ArchiveMediaClient and downloads the encrypted blob from candidate paths. It decrypts and
 * imports the blob's frames, then saves the backup's media root key on the account. Next it
 * downloads transit-tier attachments one at a time and media-tier attachments through
 * ArchiveMediaClient.DownloadAsync. Finally it emits an update for each imported conversation and
 * reports a summary or a failure as an ARCHIVE_RESTORE event.
 */
using System.Security.Cryptography;
using SignalCpf.Core.Models;
using SignalCpf.Client;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Protobuf.Backup;
using SignalCpf.Protocol.Backup;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

internal static class ArchiveRestoreClient
{
    public static async Task TryRestoreAfterPinAsync(
        SignalRestClient rest,
        IMessageStore store,
        ICredentialStore credentials,
        ClientState state,
        AccountCredentials account,
        CancellationToken ct)
    {
        if (!rest.Options.IsOfficialLike)
        {
            return;
        }

        if (!AccountEntropyPool.IsValid(account.AccountEntropyPool))
        {
            return;
        }

        // Null keys are reported to the user as missing native support; the other early returns
        // are silent.
        var keys = MessageBackupNative.TryKeysFromAep(account.AccountEntropyPool!, account.Aci);
        if (keys is null)
        {
            await NotifyAsync(state, "没有 signal_ffi，无法解密远程聊天备份。", ct);

            return;
        }

        var opened = await ArchiveMediaClient.TryOpenAsync(rest, account, ct);
        if (opened is null || string.IsNullOrWhiteSpace(opened.Info.BackupDir))
        {
            return;
        }

        var blob = await TryDownloadBlobAsync(rest, opened, ct);
        if (blob is null)
        {
            return;
        }

        BackupImportResult imported;
        BackupInfo backupInfo;
        try
        {
            // Decryption, parsing and import share one catch, so any failure is reported with its
            // message and nothing after it runs, including the media root save.
            var plaintext = MessageBackupFile.Decrypt(blob, keys);
            (backupInfo, var frames) = MessageBackupFile.Read(plaintext);
            imported = await MessageBackupImporter.ImportAsync(store, account.Aci, frames, ct);
        }
        catch (Exception ex)
        {
            await NotifyAsync(state, $"解密或导入远程聊天备份失败：{ex.Message}", ct);

            return;
        }

        // 持久化备份信息携带的 mediaRootBackupKey，供媒体下载派生密钥。
        var mediaRoot = backupInfo.MediaRootBackupKey.Length == 32
            ? backupInfo.MediaRootBackupKey.ToByteArray()
            : null;

        // Saving the key before the media download makes it the account's MediaRootBackupKey,
        // which DownloadAsync prefers over the value it is also passed.
        if (mediaRoot is not null)
        {
            account.MediaRootBackupKey = mediaRoot;
            await credentials.SaveAsync(account, ct);
        }

        var downloaded = 0;

        foreach (var item in imported.TransitAttachments)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // Each transit pointer goes through the inbound pipeline on its own, so one
                // failure does not stop the rest; it counts when any result has a local path.
                if ((await AttachmentPipeline.PersistInboundAsync(
                        [item.Pointer],
                        item.MessageId,
                        rest,
                        store,
                        rest.Options.DataDirectory,
                        ct)).Any(a => !string.IsNullOrWhiteSpace(a.LocalPath)))
                {
                    downloaded++;
                }
            }
            catch
            {
            }
        }

        downloaded += await ArchiveMediaClient.DownloadAsync(
            rest,
            store,
            account,
            mediaRoot,
            imported.MediaAttachments,
            ct);

        // Emits an update only for imported conversations that the store still returns.
        foreach (var cid in imported.ConversationIds)
        {
            var convo = await store.GetConversationAsync(cid, ct);
            if (convo is not null)
            {
                await state.EmitAsync(new SidecarEvent.ConversationUpdated(convo), ct);
            }
        }

        string message;
        var mediaTotal = imported.MediaAttachments.Count;
        // No imported messages gives the "found but empty" notice. Messages with no attachments of
        // either kind give a text-only count. Otherwise the notice shows the message count plus
        // the downloaded total, for example 120 messages and 7 attachments.
        if (imported.Messages <= 0)
        {
            message = "已找到远程聊天备份，但没有可导入的文字或附件。";
        }
        else if (imported.TransitAttachments.Count == 0 && mediaTotal == 0)
        {
            message = $"已从远程备份恢复 {imported.Messages} 条文字消息。";
        }
        else
        {
            message = $"已从远程备份恢复 {imported.Messages} 条消息，并下载了 {downloaded} 个附件。";
        }

        await NotifyAsync(state, message, ct);
    }

    /// <summary>备份文件在备份目录下的候选相对路径，按尝试顺序排列。</summary>
    internal static IReadOnlyList<string> BackupBlobPaths(string backupDir)
    {
        // For backupDir "/abc/", the candidates are "abc/messageBackup", then "abc/backup", then
        // "abc".
        var dir = backupDir.Trim('/');
        return [dir + "/messageBackup", dir + "/backup", dir];
    }

    private static async Task<byte[]?> TryDownloadBlobAsync(
        SignalRestClient rest,
        ArchiveAccess opened,
        CancellationToken ct)
    {
        // A non-positive archive CDN falls back to 3.
        var cdn = opened.Info.Cdn > 0 ? opened.Info.Cdn : 3;
        IReadOnlyDictionary<string, string>? headers;
        try
        {
            // Any failure while getting headers aborts; a null header result selects the download
            // overload without headers.
            headers = await rest.GetBackupCdnReadHeadersAsync(opened.Presentation, cdn, ct, opened.Signature);
        }
        catch
        {
            return null;
        }

        // The first path that downloads without an API error wins; other exception types propagate
        // to the caller.
        foreach (var path in BackupBlobPaths(opened.Info.BackupDir))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (headers is null)
                {
                    return await rest.DownloadCdnPathAsync(path, cdn, ct);
                }

                return await rest.DownloadCdnPathAsync(path, cdn, headers, ct);
            }
            catch (SignalApiException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Every notice, including success summaries, is emitted as an Error event with code
    /// ARCHIVE_RESTORE.
    /// </summary>
    private static ValueTask NotifyAsync(ClientState state, string message, CancellationToken ct)
    {
        return state.EmitAsync(new SidecarEvent.Error("ARCHIVE_RESTORE", message), ct);
    }
}
