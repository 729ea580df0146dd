/*
 * Turns attachment pointers from incoming messages, and decrypted bytes from a backup restore,
 * into files under dataDirectory/attachments plus metadata records in the message store.
 * PointersForPersist gathers a message's pointers, including its sticker, and PersistInboundAsync
 * downloads each one. Each file is written under a random id, its record is saved, and an
 * AttachmentInfo is returned for it. File names and extensions come from the pointer when present,
 * otherwise from ExtensionForContentType. Preview builds a short text label for a message list
 * from the body or the first attachment.
 */
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

internal static class AttachmentPipeline
{
    /// <summary>
    /// The sticker pointer is added as the same instance, which lets PersistInboundAsync recognize
    /// it by reference. It is skipped if Contains already finds it in the list.
    /// </summary>
    public static List<Belvevio.AttachmentPointer> PointersForPersist(Belvevio.DataMessage data)
    {
        var list = data.Attachments.ToList();
        var stickerPointer = data.Sticker?.Data;
        if (stickerPointer is not null && !list.Contains(stickerPointer))
        {
            list.Add(stickerPointer);
        }
        return list;
    }

    public static async Task<IReadOnlyList<AttachmentInfo>> PersistInboundAsync(
        IEnumerable<Belvevio.AttachmentPointer> pointers,
        string messageId,
        SignalRestClient rest,
        IMessageStore store,
        string dataDirectory,
        CancellationToken ct,
        Belvevio.AttachmentPointer? stickerPointer = null,
        string? stickerPackId = null,
        int? stickerId = null)
    {
        var results = new List<AttachmentInfo>();
        var attachDir = Path.Combine(dataDirectory, "attachments");
        // CreateDirectory does nothing if the folder already exists, so calling it on every call
        // is harmless.
        Directory.CreateDirectory(attachDir);

        foreach (var pointer in pointers)
        {
            // Stickers are recognized by reference identity only; a copy of the sticker pointer
            // would be treated as an ordinary attachment.
            var isSticker = stickerPointer is not null && ReferenceEquals(pointer, stickerPointer);
            // The 32-hex-character id is both the record id and the on-disk file stem, so the
            // sender's file name is stored but never used as the path.
            var id = Guid.NewGuid().ToString("N");
            var contentType = string.IsNullOrWhiteSpace(pointer.ContentType)
                ? (isSticker ? "image/webp" : "application/octet-stream")
                : pointer.ContentType;
            var fileName = string.IsNullOrWhiteSpace(pointer.FileName)
                ? (isSticker ? "sticker.webp" : GuessFileName(contentType, id))
                : Path.GetFileName(pointer.FileName);
            string? localPath = null;
            // Starts from the declared size and is replaced by the real downloaded length on
            // success.
            var size = pointer.HasSize ? (long)pointer.Size : 0L;

            // If the download or write fails, the record is still saved with LocalPath null and
            // the declared size.
            try
            {
                var plain = await rest.DownloadAttachmentAsync(pointer, ct);
                size = plain.Length;
                // A name without an extension falls back to the content type. For example, "photo"
                // with image/png is written as the id plus ".png".
                var ext = Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(ext))
                {
                    ext = ExtensionForContentType(contentType);
                }
                localPath = Path.Combine(attachDir, id + ext);
                await File.WriteAllBytesAsync(localPath, plain, ct);
            }
            catch
            {
                // Keep the message visible even if a single attachment fails to download.
            }

            var record = new AttachmentRecord
            {
                Id = id,
                MessageId = messageId,
                FileName = fileName,
                ContentType = contentType,
                Size = size,
                LocalPath = localPath,
                CdnKey = pointer.AttachmentIdentifierCase == Belvevio.AttachmentPointer.AttachmentIdentifierOneofCase.CdnKey
                    ? pointer.CdnKey
                    : pointer.CdnId.ToString(),
                IsVoiceMessage = (pointer.Flags & (uint)Belvevio.AttachmentPointer.Types.Flags.VoiceMessage) != 0,
                IsSticker = isSticker,
                IsGif = (pointer.Flags & (uint)Belvevio.AttachmentPointer.Types.Flags.Gif) != 0,
                StickerPackId = isSticker ? stickerPackId : null,
                StickerId = isSticker ? stickerId : null
            };
            await store.SaveAttachmentMetaAsync(record, ct);
            results.Add(new AttachmentInfo(
                record.Id,
                record.MessageId,
                record.FileName,
                record.ContentType,
                record.Size,
                record.LocalPath,
                0,
                record.IsVoiceMessage,
                isSticker,
                record.IsGif,
                record.StickerPackId,
                record.StickerId));
            localPath = null;
        }

        return results;
    }

    /// <summary>
    /// 将已解密的附件字节写到本地并登记（用于远程聊天备份还原）。
    /// </summary>
    public static async Task<AttachmentInfo> PersistPlaintextAsync(
        byte[] plaintext,
        string messageId,
        string? contentType,
        string? fileName,
        uint flags,
        IMessageStore store,
        string dataDirectory,
        CancellationToken ct)
    {
        // Unlike PersistInboundAsync, a write failure here propagates to the caller, and no
        // sticker or CDN fields are set.
        var attachDir = Path.Combine(dataDirectory, "attachments");
        Directory.CreateDirectory(attachDir);
        var id = Guid.NewGuid().ToString("N");
        var type = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType;
        var name = string.IsNullOrWhiteSpace(fileName)
            ? GuessFileName(type, id)
            : Path.GetFileName(fileName);
        var ext = Path.GetExtension(name);
        if (string.IsNullOrEmpty(ext))
        {
            ext = ExtensionForContentType(type);
        }
        var localPath = Path.Combine(attachDir, id + ext);
        await File.WriteAllBytesAsync(localPath, plaintext, ct);

        var record = new AttachmentRecord
        {
            Id = id,
            MessageId = messageId,
            FileName = name,
            ContentType = type,
            Size = plaintext.Length,
            LocalPath = localPath,
            IsVoiceMessage = (flags & (uint)Belvevio.AttachmentPointer.Types.Flags.VoiceMessage) != 0,
            IsGif = (flags & (uint)Belvevio.AttachmentPointer.Types.Flags.Gif) != 0
        };
        await store.SaveAttachmentMetaAsync(record, ct);
        return new AttachmentInfo(
            record.Id,
            record.MessageId,
            record.FileName,
            record.ContentType,
            record.Size,
            record.LocalPath,
            0,
            record.IsVoiceMessage,
            false,
            record.IsGif);
    }

    /// <summary>
    /// A non-blank body wins. Otherwise only the first attachment decides the label, checked in the
    /// order sticker, GIF, voice, audio, image, then file. For example, image/png named "a.png"
    /// gives "[图片] a.png".
    /// </summary>
    public static string Preview(string? body, IReadOnlyList<AttachmentInfo> attachments)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            return body;
        }
        if (attachments.Count == 0)
        {
            return "[消息]";
        }
        var first = attachments[0];
        if (first.IsSticker)
        {
            return "[贴纸]";
        }
        if (first.IsGif)
        {
            return "[GIF]";
        }
        if (first.IsVoiceMessage)
        {
            return "[语音]";
        }
        if (first.IsAudio)
        {
            return "[音频]";
        }
        if (IsImage(first.ContentType))
        {
            return string.IsNullOrWhiteSpace(first.FileName) ? "[图片]" : "[图片] " + first.FileName;
        }
        return string.IsNullOrWhiteSpace(first.FileName) ? "[文件]" : "[文件] " + first.FileName;
    }

    /// <summary>
    /// Saves no metadata and lets download or write errors propagate. Because the caller chooses
    /// the stem, an existing file with the same name is overwritten.
    /// </summary>
    public static async Task<string> DownloadToFileAsync(
        Belvevio.AttachmentPointer pointer,
        SignalRestClient rest,
        string directory,
        string fileStem,
        CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var bytes = await rest.DownloadAttachmentAsync(pointer, ct);
        var ext = Path.GetExtension(pointer.FileName ?? "");
        if (string.IsNullOrEmpty(ext))
        {
            ext = ExtensionForContentType(pointer.ContentType);
        }
        var path = Path.Combine(directory, fileStem + ext);
        await File.WriteAllBytesAsync(path, bytes, ct);
        return path;
    }

    /// <summary>
    /// Matches any "image/" prefix regardless of case, so "IMAGE/PNG" counts as an image.
    /// </summary>
    public static bool IsImage(string? contentType)
        => contentType is not null && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds "attachment-" plus the first 8 characters of id plus the extension; id must be at
    /// least 8 characters long.
    /// </summary>
    private static string GuessFileName(string? contentType, string id)
    {
        var ext = ExtensionForContentType(contentType);
        return "attachment-" + id[..8] + ext;
    }

    /// <summary>
    /// Matching ignores case. A null or unlisted type gives an empty string, so the file gets no
    /// extension.
    /// </summary>
    private static string ExtensionForContentType(string? contentType)
        => contentType?.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/bmp" => ".bmp",
            "video/mp4" => ".mp4",
            "video/quicktime" => ".mov",
            "audio/wav" or "audio/wave" or "audio/x-wav" => ".wav",
            "audio/aac" => ".aac",
            "audio/mp4" or "audio/m4a" => ".m4a",
            "audio/mpeg" => ".mp3",
            "audio/ogg" or "audio/opus" => ".ogg",
            "application/pdf" => ".pdf",
            "text/plain" => ".txt",
            "application/zip" => ".zip",
            _ => ""
        };
}
