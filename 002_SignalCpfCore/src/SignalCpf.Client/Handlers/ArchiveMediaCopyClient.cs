/*
 * Copies local attachment files into the remote media tier and records a locator for each one,
 * keyed by message ID. CopyLocalAsync first checks eligibility: device 1, official-like server,
 * native media support, a 32-byte media root and a backup level other than 0. It then walks
 * conversations, messages and attachments in store order until FileLimit copies succeed. Each file
 * is encrypted, uploaded through a server-issued form, and copied into the media tier under a
 * media ID derived from the media root. A missing upload form, or a 403 or 413 on copy, ends the
 * run early with a skip reason and keeps the locators already gathered.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>把本地附件复制到 archive/media，并返回各消息的附件定位信息。</summary>
internal static class ArchiveMediaCopyClient
{
    /// <summary>
    /// Caps successful copies per run; each loop level checks it, so the walk stops right after the
    /// 80th copy is counted.
    /// </summary>
    public const int FileLimit = 80;
    /// <summary>
    /// Plaintext size limit of 90 × 1024 × 1024 = 94,371,840 bytes; files larger than this, or
    /// empty ones, are skipped.
    /// </summary>
    public const int MaxPlaintextBytes = 90 * 1024 * 1024;

    /// <summary><paramref name="mediaRoot"/>：mediaRootBackupKey，MediaId 与媒体加密密钥均由它派生。</summary>
    public static async Task<MediaCopyResult> CopyLocalAsync(
        SignalRestClient rest,
        IMessageStore store,
        AccountCredentials account,
        byte[] mediaRoot,
        byte[] presentation,
        byte[]? signature,
        byte[]? mediaCredential,
        CancellationToken ct)
    {
        // Shared empty result; the with-expressions below add a skip reason and keep the same
        // empty dictionary.
        var empty = new MediaCopyResult(
            new Dictionary<string, IReadOnlyList<BackupExportAttachment>>(StringComparer.Ordinal),
            0,
            null);

        if (account.DeviceId != 1 || !rest.Options.IsOfficialLike)
        {
            return empty with { SkipReason = "不是官方环境的主设备。" };
        }

        if (!BackupMediaNative.IsSupported)
        {
            return empty with { SkipReason = "没有 signal_ffi，无法复制媒体。" };
        }

        // A wrong-length media root returns an empty result with no skip reason.
        if (mediaRoot.Length != 32)
        {
            return empty;
        }

        // The level is read only when a media credential was given; a null level, whether from no
        // credential or a failed read, does not block copying, and only level 0 does.
        var backupLevel = mediaCredential is not null
            ? BackupAuthNative.TryGetBackupLevel(mediaCredential)
            : null;
        if (backupLevel is 0)
        {
            return empty with { SkipReason = "免费档不复制媒体到远程库。" };
        }

        var locatorsByMessageId = new Dictionary<string, List<BackupExportAttachment>>(StringComparer.Ordinal);
        var copied = 0;
        string? skip = null;

        // Scans at most 2000 conversations and 5000 messages per conversation, in the order the
        // store returns them.
        var conversations = await store.ListConversationsAsync(limit: 2000, ct);
        foreach (var convo in conversations)
        {
            if (copied >= FileLimit)
            {
                break;
            }

            var messages = await store.GetMessagesAsync(convo.Id, 5_000, ct);

            foreach (var msg in messages)
            {
                if (copied >= FileLimit)
                {
                    break;
                }

                // 跳过阅后即焚、投票与已删消息
                if (msg.IsViewOnce || msg.Poll is not null || msg.IsDeleted || msg.Attachments is not { Count: > 0 })
                {
                    continue;
                }

                foreach (var att in msg.Attachments)
                {
                    if (copied >= FileLimit)
                    {
                        break;
                    }

                    // 贴纸不在此复制
                    if (att.IsSticker || string.IsNullOrWhiteSpace(att.LocalPath))
                    {
                        continue;
                    }

                    // Existence and size are checked before reading, so missing, empty or
                    // oversized files are skipped without being loaded.
                    if (!File.Exists(att.LocalPath))
                    {
                        continue;
                    }

                    FileInfo info;
                    try
                    {
                        info = new FileInfo(att.LocalPath);
                    }
                    catch
                    {
                        continue;
                    }

                    if (info.Length <= 0 || info.Length > MaxPlaintextBytes)
                    {
                        continue;
                    }

                    try
                    {
                        var plainFromDisk = await File.ReadAllBytesAsync(att.LocalPath, ct);
                        var enc = AttachmentCipher.Encrypt(plainFromDisk);
                        // The media name comes from the plaintext, and together with the media
                        // root it yields the media ID and the media-tier key. That key must be 64
                        // bytes because it is split into two 32-byte halves below.
                        var mediaNameStr = SignalCpf.LibSignal.Native.BackupMediaNative.MediaNameFromPlaintext(plainFromDisk);
                        var mediaId = BackupMediaNative.TryMediaId(mediaRoot, mediaNameStr);
                        var encKey = mediaId is null ? null : BackupMediaNative.TryMediaEncryptionKey(mediaRoot, mediaId);
                        if (mediaId is null || encKey is null || encKey.Length != 64)
                        {
                            continue;
                        }

                        // The upload form is requested for the ciphertext length, which is also
                        // sent as ObjectLength in the copy request.
                        var form = await rest.GetBackupMediaUploadFormAsync(
                            presentation, signature, enc.Ciphertext.Length, ct);

                        if (form is null
                            || string.IsNullOrWhiteSpace(form.SignedUploadLocation)
                            || string.IsNullOrWhiteSpace(form.Key))
                        {
                            // Without a usable form the whole run stops and returns the locators
                            // gathered so far.
                            if (skip is null)
                            {
                                skip = "服务器没有返回媒体上传地址。";
                            }

                            return new MediaCopyResult(Freeze(locatorsByMessageId), copied, skip);
                        }

                        // The upload must come before the copy, because the copy request points at
                        // the uploaded object by the form's CDN and key.
                        await rest.UploadBackupBlobAsync(form, enc.Ciphertext, ct);

                        int finalCdn;
                        try
                        {
                            // The copy request sends bytes 0–31 of the media-tier key as
                            // EncryptionKey and bytes 32–63 as HmacKey, both in base64. A form CDN
                            // of 0 is sent as 3, and the returned value becomes this attachment's
                            // CDN number.
                            finalCdn = await rest.CopyBackupMediaAsync(
                                presentation,
                                signature,
                                new CopyBackupMediaRequestDto
                                {
                                    SourceAttachment = new RemoteBackupAttachmentDto
                                    {
                                        Cdn = (int)(form.Cdn == 0 ? 3u : form.Cdn),
                                        Key = form.Key
                                    },
                                    ObjectLength = enc.Ciphertext.Length,
                                    MediaId = BackupMediaNative.MediaIdPath(mediaId),
                                    EncryptionKey = Convert.ToBase64String(encKey.AsSpan(0, 32)),
                                    HmacKey = Convert.ToBase64String(encKey.AsSpan(32, 32))
                                }, ct);
                        }
                        catch (SignalApiException ex) when (ex.StatusCode == 403)
                        {
                            // A 403 or 413 stops the whole run, while a 400 or 410 skips only this
                            // attachment; other API errors reach the per-attachment catch.
                            skip = "服务器拒绝复制媒体（可能是免费档）。";
                            return new MediaCopyResult(Freeze(locatorsByMessageId), copied, skip);
                        }
                        catch (SignalApiException ex) when (ex.StatusCode == 413)
                        {
                            skip = "远程媒体库配额已满。";
                            return new MediaCopyResult(Freeze(locatorsByMessageId), copied, skip);
                        }
                        catch (SignalApiException ex) when (ex.StatusCode is 400 or 410)
                        {
                            continue;
                        }

                        // Voice message takes precedence over GIF, so at most one flag is set.
                        var flags = 0u;
                        if (att.IsVoiceMessage)
                        {
                            flags = (uint)Belvevio.AttachmentPointer.Types.Flags.VoiceMessage;
                        }
                        else if (att.IsGif)
                        {
                            flags = (uint)Belvevio.AttachmentPointer.Types.Flags.Gif;
                        }

                        if (!locatorsByMessageId.TryGetValue(msg.Id, out var list))
                        {
                            list = [];
                            locatorsByMessageId[msg.Id] = list;
                        }

                        // The locator keeps the attachment key material, a SHA-256 of the
                        // plaintext, the plaintext length, the CDN returned by the copy, the media
                        // name, and the content type, file name and flags.
                        list.Add(new BackupExportAttachment(
                            enc.KeyMaterial,
                            SHA256.HashData(plainFromDisk),
                            enc.PlaintextLength,
                            finalCdn,
                            mediaNameStr,
                            att.ContentType,
                            att.FileName,
                            flags));

                        // The counter rises only after a locator is recorded, so failed
                        // attachments never count toward FileLimit.
                        copied++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // 每个附件独立保护
                    }
                }
            }
        }

        return new MediaCopyResult(Freeze(locatorsByMessageId), copied, skip);
    }

    /// <summary>
    /// Builds a new ordinal-keyed dictionary that exposes each existing list as read-only, without
    /// copying the list elements.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<BackupExportAttachment>> Freeze(
        Dictionary<string, List<BackupExportAttachment>> locators)
    {
        var copy = new Dictionary<string, IReadOnlyList<BackupExportAttachment>>(locators.Count, StringComparer.Ordinal);
        foreach (var (messageId, list) in locators)
        {
            copy[messageId] = list;
        }

        return copy;
    }
}
