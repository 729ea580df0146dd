/*
 * Keeps a local catalogue of sticker packs, keyed by lowercase hex pack id, and fills it from
 * three sources: storage records, sync operations and inbound sticker messages. Each source checks
 * for a 16-byte id and a 32-byte key, then either flags the pack deleted or upserts it into the
 * message store and queues a background download. The download fetches and decrypts the pack
 * manifest with the stored key, refreshes title, author and cover, and saves every sticker not
 * already on disk into a per-pack folder under the data directory. Listing returns only packs that
 * have at least one sticker file on disk.
 */
using Google.Protobuf;
using SignalCpf.Core.Models;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using Belvevio;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// Sticker pack handling for storage records, sync messages, inbound
/// stickers, and picker hydration.
/// </summary>
internal sealed class StickerPackHandler
{
    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly string _dataDirectory;

    public StickerPackHandler(
        SignalRestClient rest,
        IMessageStore messages,
        string dataDirectory)
    {
        _rest = rest;
        _messages = messages;
        _dataDirectory = dataDirectory;
    }

    /// <summary>
    /// A 16-byte id becomes 32 lowercase hex characters, which serve both as the store key and as
    /// the cache folder name.
    /// </summary>
    public static string PackIdHex(ReadOnlySpan<byte> packId)
        => Convert.ToHexString(packId).ToLowerInvariant();

    public async Task ApplyStorageRecordAsync(StickerPackRecord record, CancellationToken ct)
    {
        // A null id also fails this pattern, so malformed records are dropped silently.
        if (record.PackId is not { Length: 16 })
            return;
        var hex = PackIdHex(record.PackId.Span);
        // Any non-zero deletion timestamp flags the pack without checking the key, and no download
        // is queued.
        if (record.DeletedAtTimestamp != 0)
        {
            await _messages.SetStickerPackDeletedAsync(hex, true, ct);
            return;
        }
        if (record.PackKey is not { Length: 32 })
            return;
        // IsDeleted is reset to false, so a pack added again after deletion shows up again.
        await _messages.UpsertStickerPackAsync(new StickerPackRow
        {
            PackId = hex,
            PackKey = [.. record.PackKey.Span.ToArray()],
            Position = (int)record.Position,
            IsDeleted = false,
        }, ct);
        // The position is also applied through the batch positions call, here as a one-element
        // list.
        await _messages.SetStickerPackPositionsAsync(new[] { (hex, (int)record.Position) }, ct);
        QueueDownload(hex);
    }

    public async Task ApplySyncOperationAsync(
        SyncMessage.Types.StickerPackOperation op,
        CancellationToken ct)
    {
        if (op.PackId is not { Length: 16 })
            return;
        var hex = PackIdHex(op.PackId.Span);
        // Only Remove deletes; every other operation type is treated as an install and needs a
        // valid key.
        if (op.Type == SyncMessage.Types.StickerPackOperation.Types.Type.Remove)
        {
            await _messages.SetStickerPackDeletedAsync(hex, true, ct);
            return;
        }
        if (op.PackKey is not { Length: 32 })
            return;
        // Unlike the storage record path, no Position is set here.
        await _messages.UpsertStickerPackAsync(new StickerPackRow
        {
            PackId = hex,
            PackKey = [.. op.PackKey.Span.ToArray()],
            IsDeleted = false,
        }, ct);
        QueueDownload(hex);
    }

    public async Task RememberFromInboundAsync(
        DataMessage.Types.Sticker sticker,
        IReadOnlyList<AttachmentInfo> attachments,
        CancellationToken ct)
    {
        // Both the id and the key must be valid, or nothing is remembered.
        if (sticker.PackId is not { Length: 16 } || sticker.PackKey is not { Length: 32 })
            return;
        var hex = PackIdHex(sticker.PackId.Span);
        await _messages.UpsertStickerPackAsync(new StickerPackRow
        {
            PackId = hex,
            PackKey = [.. sticker.PackKey.Span.ToArray()],
            IsDeleted = false,
        }, ct);
        // Takes the first attachment marked as a sticker or an image. If there is none, or its
        // file is gone, only the pack row is stored and the download supplies the files.
        var localPath = attachments.FirstOrDefault(a => a.IsSticker || a.IsImage)?.LocalPath;
        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
        {
            // The file is copied rather than referenced, so the cache keeps its own copy at
            // stickers/<hex>/<id>.<ext>.
            var cachePath = CopyIntoPackDir(hex, (int)sticker.StickerId, localPath,
                sticker.Data?.ContentType);
            await _messages.UpsertStickerFileAsync(new StickerFileRow
            {
                PackId = hex,
                StickerId = (int)sticker.StickerId,
                Emoji = string.IsNullOrWhiteSpace(sticker.Emoji) ? null : sticker.Emoji,
                ContentType = string.IsNullOrWhiteSpace(sticker.Data?.ContentType)
                    ? "image/webp"
                    : sticker.Data.ContentType,
                LocalPath = cachePath,
            }, ct);
        }
        QueueDownload(hex);
    }

    public async Task<IReadOnlyList<StickerPackInfo>> ListInstalledAsync(CancellationToken ct)
    {
        var rows = await _messages.ListStickerPacksAsync(ct);
        var result = new List<StickerPackInfo>(rows.Count);
        foreach (var pack in rows)
        {
            // Runs one store query per pack.
            var stickerRows = await _messages.ListStickerFilesAsync(pack.PackId, ct);
            var stickers = stickerRows
                .Where(f => !string.IsNullOrWhiteSpace(f.LocalPath) && File.Exists(f.LocalPath))
                .Select(f => new StickerItemInfo(f.StickerId, f.Emoji, f.LocalPath!))
                .ToList();
            // Packs with no sticker file on disk are left out, for example one still downloading
            // or one whose parts all failed.
            if (stickers.Count == 0)
                continue;
            result.Add(new StickerPackInfo(
                pack.PackId,
                pack.Title,
                pack.Author,
                pack.CoverId,
                stickers));
        }
        return result;
    }

    /// <summary>Download manifest + all sticker parts for a pack whose key we know.</summary>
    public async Task DownloadPackAsync(string packIdHex, CancellationToken ct)
    {
        var row = await _messages.GetStickerPackAsync(packIdHex, ct);
        // Unknown or deleted packs, or a key that is not 32 bytes, end the download with no error.
        if (row is null || row.IsDeleted || row.PackKey.Length != 32)
            return;
        // When the options do not report IsOfficialLike, no download happens, and a pack holds
        // only the stickers seen inbound.
        if (!_rest.Options.IsOfficialLike)
            return;

        byte[] manifestCipher;
        try
        {
            manifestCipher = await _rest.DownloadStickerCdnAsync(packIdHex, "manifest.proto", ct);
        }
        catch
        {
            // Any fetch failure abandons the whole pack, with no retry.
            return;
        }

        StickerPackManifest manifest;
        try
        {
            // The manifest is encrypted with the pack key. A failed decryption or parse also
            // abandons the pack.
            var plain = StickerPackCipher.Decrypt(manifestCipher, row.PackKey);
            manifest = StickerPackManifest.Parser.ParseFrom(plain);
        }
        catch
        {
            return;
        }

        // Manifest values replace stored ones only when they are non-empty. The cover is replaced
        // only when the manifest has one.
        await _messages.UpsertStickerPackAsync(new StickerPackRow
        {
            PackId = packIdHex,
            PackKey = row.PackKey,
            Title = string.IsNullOrWhiteSpace(manifest.Title) ? row.Title : manifest.Title,
            Author = string.IsNullOrWhiteSpace(manifest.Author) ? row.Author : manifest.Author,
            CoverId = manifest.HasCover ? (int)manifest.Cover : row.CoverId,
            Position = row.Position,
        }, ct);

        foreach (var item in manifest.Stickers)
        {
            // QueueDownload passes CancellationToken.None, so only direct callers can stop the
            // loop here.
            ct.ThrowIfCancellationRequested();
            var existing = await _messages.GetStickerFileAsync(
                packIdHex,
                (int)item.Id,
                ct);
            // Stickers already cached are not fetched again. Only a missing emoji is filled in
            // from the manifest.
            if (existing is { LocalPath.Length: > 0 } && File.Exists(existing.LocalPath))
            {
                if (string.IsNullOrWhiteSpace(existing.Emoji) &&
                    !string.IsNullOrWhiteSpace(item.Emoji))
                {
                    existing.Emoji = item.Emoji;
                    await _messages.UpsertStickerFileAsync(existing, ct);
                }
                continue;
            }
            try
            {
                var cipher = await _rest.DownloadStickerCdnAsync(
                    packIdHex,
                    $"full/{item.Id}",
                    ct);
                var plain = StickerPackCipher.Decrypt(cipher, row.PackKey);
                var path = WritePackFile(packIdHex, (int)item.Id, plain, item.ContentType);
                // At this point existing is either null or a row whose file is missing, so its
                // emoji and type serve only as fallbacks.
                await _messages.UpsertStickerFileAsync(new StickerFileRow
                {
                    PackId = packIdHex,
                    StickerId = (int)item.Id,
                    Emoji = string.IsNullOrWhiteSpace(item.Emoji) ? existing?.Emoji : item.Emoji,
                    ContentType = string.IsNullOrWhiteSpace(item.ContentType)
                        ? existing?.ContentType ?? "image/webp"
                        : item.ContentType,
                    LocalPath = path,
                }, ct);
            }
            catch
            {
                // Sticker part may be missing — skip and continue.
            }
        }
    }

    private void QueueDownload(string packIdHex)
    {
        // Runs fire-and-forget on the thread pool, and any exception is swallowed.
        _ = Task.Run(async () =>
        {
            try { await DownloadPackAsync(packIdHex, CancellationToken.None); }
            catch { /* best-effort */ }
        });
    }

    private string CopyIntoPackDir(string packIdHex, int stickerId, string source, string? contentType)
    {
        var dest = DestinationPath(packIdHex, stickerId, contentType);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Overwriting lets a repeated inbound sticker replace the cached file.
        File.Copy(source, dest, overwrite: true);
        return dest;
    }

    private string WritePackFile(string packIdHex, int stickerId, byte[] bytes, string? contentType)
    {
        var dest = DestinationPath(packIdHex, stickerId, contentType);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.WriteAllBytes(dest, bytes);
        return dest;
    }

    private string DestinationPath(string packIdHex, int stickerId, string? contentType)
    {
        // For example, "image/PNG" lowercases to ".png", while null, "image/webp" or any other
        // type gets ".webp".
        var ext = contentType?.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/gif" => ".gif",
            _ => ".webp",
        };
        // For example, sticker 7 sent as PNG lands at <data>/stickers/<hex>/7.png.
        var folder = Path.Combine(_dataDirectory, "stickers", packIdHex);
        return Path.Combine(folder, $"{stickerId}{ext}");
    }
}
