/*
 * Sends and handles attachment-bearing messages. A file is copied into the local attachments
 * folder, and a large photo may be shrunk and re-encoded as JPEG. The bytes are then encrypted
 * with AttachmentCipher and uploaded, and the returned pointer goes into a DataMessage, which is
 * handed to SendNewMessageAsync together with a local ChatMessage record. Stickers take the same
 * encrypt-and-upload path but also carry the pack id and key. Opening a view-once message marks it
 * opened in the store, emits an update and syncs that to the account's other devices. GIF search
 * and download share one HttpClient against the configured API base URL, and the stored recents
 * list backs an empty search.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.Net.Crypto;
using SignalCpf.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace SignalCpf.Client;

/// <summary>
/// 附件（图片、文件、语音、GIF）、一次性查看、贴纸与 GIF 搜索。
/// 附件先复制到本机 attachments/，发送时用 AttachmentCipher 加密、按上传表单传到 CDN，指针（CDN key、密钥、摘要、长度）放进 DataMessage。
/// </summary>
public sealed partial class SignalClient
{
    /// <summary>
    /// Cap used by RememberRecentGifAsync. Entries past it are cut off by Take, so the oldest ones
    /// fall out first.
    /// </summary>
    private const int MaxRecentGifs = 30;
    /// <summary>
    /// Static, so every SignalClient instance shares it for GIF search and download, and each
    /// request is bounded by the 30-second timeout.
    /// </summary>
    private static readonly HttpClient GifHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private StickerPackHandler? _stickerPacks;

    /// <summary>
    /// Built on first access from the REST client, the store and the data directory. Later accesses
    /// reuse the same handler.
    /// </summary>
    private StickerPackHandler StickerPacks => _stickerPacks ??= new StickerPackHandler(_rest, _store, _options.DataDirectory);

    /// <summary>把要发的文件复制到本机 attachments/ 下，作为这条消息自己的一份。</summary>
    public async Task<AttachmentInfo> StageAttachmentAsync(string messageId, string filePath, CancellationToken cancellationToken = default)
    {
        // Checked first, so a missing source throws FileNotFoundException before any folder is
        // created or any copy starts.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("附件文件不存在。", filePath);
        // The new id is also the local file name, so sending the same file twice gives two
        // separate copies. The original extension is kept for the later JPEG rename.
        var id = Guid.NewGuid().ToString("N");
        var dir = Path.Combine(_options.DataDirectory, "attachments");
        Directory.CreateDirectory(dir);
        var local = Path.Combine(dir, id + Path.GetExtension(filePath));
        // Both streams are disposed before FileInfo reads the length below, so the size is that of
        // the fully written copy.
        await using (var source = File.OpenRead(filePath))
        await using (var target = File.Create(local))
            await source.CopyToAsync(target, cancellationToken);
        // The content type comes from the original path's extension, not from the file's bytes.
        // For example, photo.PNG maps to image/png.
        return new AttachmentInfo(id, messageId, Path.GetFileName(filePath), ContentTypeOf(filePath),
            new FileInfo(local).Length, local, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), IsOutgoing: true);
    }

    public async Task<ChatMessage> SendFileMessageAsync(string conversationId, string recipientServiceId, string filePath,
        string? caption = null, bool viewOnce = false, bool voiceNote = false, bool gif = false,
        CancellationToken cancellationToken = default, IReadOnlyList<MessageTextStyle>? textStyles = null)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var messageId = Guid.NewGuid().ToString("N");
        // Staging and scaling run before upload, so the uploaded bytes, size and content type are
        // those of the possibly re-encoded JPEG, not of the source file.
        var staged = await ScaleSentImageAsync(await StageAttachmentAsync(messageId, filePath, ct), gif, voiceNote, ct);
        // The send time, sender and voice/GIF marks are applied after scaling, because scaling may
        // return a new record built from the staged one.
        staged = staged with { SentAtMs = now, IsVoiceMessage = voiceNote, IsGif = gif, SenderServiceId = account.Aci };

        // The flag bits are ORed, so a message can be both a voice note and a GIF. With neither
        // set the value is 0, and UploadAttachmentAsync then leaves Flags unset.
        var flags = (voiceNote ? (uint)AttachmentPointer.Types.Flags.VoiceMessage : 0)
            | (gif ? (uint)AttachmentPointer.Types.Flags.Gif : 0);
        // The whole file is read into memory because the cipher works on a byte array.
        var pointer = await UploadAttachmentAsync(await File.ReadAllBytesAsync(staged.LocalPath, ct), staged.ContentType, staged.FileName, flags, ct);

        var data = NewDataMessage(account, conversation, now);
        data.Attachments.Add(pointer);
        if (viewOnce)
            data.IsViewOnce = true;
        // A null or empty caption leaves Body unset and skips mention encoding and body ranges
        // altogether.
        var body = caption ?? "";
        IReadOnlyList<MessageMention> mentions = [];
        if (body.Length > 0)
        {
            (body, mentions) = await EncodeMentionsAsync(conversation, account, body, ct);
            data.Body = body;
            AddBodyRanges(data, mentions, textStyles);
        }
        // Expiry follows the timer that NewDataMessage put on the message. A 3600-second timer
        // sent at now gives ExpireAtMs = now + 3,600,000, and a zero timer leaves it null.
        var message = new ChatMessage(messageId, conversationId, account.Aci, body, now, now,
            IsOutgoing: true, MessageStatus.Pending, Attachments: [staged],
            ExpireTimerSeconds: (int)data.ExpireTimer, ExpireAtMs: data.ExpireTimer > 0 ? now + data.ExpireTimer * 1000L : null,
            Mentions: mentions.Count > 0 ? mentions : null, IsViewOnce: viewOnce,
            TextStyles: textStyles is { Count: > 0 } ? textStyles : null);
        // A view-once message gets a fixed list preview, so its caption and file name never show
        // in the conversation list.
        return await SendNewMessageAsync(conversationId, recipientServiceId, conversation, data, message,
            viewOnce ? "[一次性查看]" : AttachmentPipeline.Preview(body, [staged]), ct);
    }

    /// <summary>
    /// 要发的图片按 <see cref="SentImageQuality"/>（高清照片设置定最长边与 JPEG 质量）缩到最长边以内、存成 JPEG；
    /// GIF、语音、够小的图与读不了的图原样发。
    /// </summary>
    private async Task<AttachmentInfo> ScaleSentImageAsync(AttachmentInfo staged, bool gif, bool voiceNote, CancellationToken ct)
    {
        // The quality setting is read once, so the keep/scale decision and the JPEG settings below
        // all use the same value.
        var highQuality = _state.HighQualitySentMedia;
        // Non-images, GIFs, voice notes and sources over MaxSourceBytes return unchanged without
        // ever being decoded.
        if (!SentImageQuality.ShouldScale(staged.ContentType, gif, voiceNote) || staged.Size > SentImageQuality.MaxSourceBytes)
            return staged;
        try
        {
            using var image = await Image.LoadAsync(staged.LocalPath, ct);
            // This is decided after decoding because it needs the pixel dimensions as well as the
            // type and byte size.
            if (SentImageQuality.ShouldKeepOriginal(staged.ContentType, image.Width, image.Height, staged.Size, highQuality))
                return staged;
            // Fit shrinks the dimensions to the longest-edge limit for the current setting. The
            // resize then mutates the loaded image in place.
            var (width, height) = SentImageQuality.Fit(image.Width, image.Height, SentImageQuality.MaxEdge(highQuality));
            image.Mutate(x => x.Resize(width, height));
            // The JPEG goes in the same folder under the same id. If the staged name already ends
            // in .jpg, it is overwritten in place.
            var jpeg = Path.ChangeExtension(staged.LocalPath, ".jpg");
            await image.SaveAsJpegAsync(jpeg, new JpegEncoder { Quality = (int)SentImageQuality.JpegQuality(highQuality) }, ct);
            // The old file is deleted only when the path really changed; otherwise the JPEG just
            // written would be removed.
            if (!string.Equals(jpeg, staged.LocalPath, StringComparison.OrdinalIgnoreCase))
                File.Delete(staged.LocalPath);
            // The size is re-read from disk because re-encoding changes it. The file name gets the
            // JPEG form so it matches the new content type.
            return staged with
            {
                FileName = SentImageQuality.JpegFileName(staged.FileName), ContentType = "image/jpeg", Size = new FileInfo(jpeg).Length, LocalPath = jpeg,
            };
        }
        catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            // Only these three decode or format failures fall back to sending the staged file. Any
            // other exception propagates to the caller.
            return staged;
        }
    }

    /// <summary>加密（AttachmentCipher）并上传到 CDN，返回放进消息的附件指针。</summary>
    private async Task<AttachmentPointer> UploadAttachmentAsync(byte[] plaintext, string contentType, string fileName, uint flags, CancellationToken ct)
    {
        // Only the ciphertext is uploaded. The key material, digest and plaintext length travel
        // inside the pointer so the receiver can fetch, verify and decrypt.
        var encrypted = AttachmentCipher.Encrypt(plaintext);
        var upload = await _rest.UploadAttachmentAsync(encrypted.Ciphertext, ct);
        var pointer = new AttachmentPointer
        {
            CdnKey = upload.CdnKey,
            CdnNumber = upload.CdnNumber,
            ContentType = contentType,
            Key = ByteString.CopyFrom(encrypted.KeyMaterial),
            Size = encrypted.PlaintextLength,
            Digest = ByteString.CopyFrom(encrypted.Digest),
            FileName = fileName,
            UploadTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // Flags is written only when non-zero, so plain files and stickers carry no Flags field at
        // all.
        if (flags != 0)
            pointer.Flags = flags;
        return pointer;
    }

    /// <summary>
    /// 打开收到的一次性查看消息：返回它的文件（看完由查看器删掉），消息标为已看、附件记录删去，
    /// 并以 SyncMessage.ViewOnceOpen 告诉自己的其它设备。只能打开一次。
    /// </summary>
    public async Task<string> OpenViewOnceAsync(string messageId, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var message = await _store.GetMessageAsync(messageId, ct);
        // The checks run in order: not view-once, then already opened or outgoing, then not
        // downloaded. Each one throws InvalidOperationException before anything changes.
        if (message is null || !message.IsViewOnce)
            throw new InvalidOperationException("这不是一次性查看的消息。");
        // Outgoing view-once messages are refused here as well, so a sender cannot open their own.
        if (message.IsViewOnceOpened || message.IsOutgoing)
            throw new InvalidOperationException("一次性查看的消息已打开过。");
        // Only the first attachment is considered.
        var path = message.Attachments?.FirstOrDefault()?.LocalPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new InvalidOperationException("一次性查看的内容还没下载。");

        // The store is updated before the event and the sync. If it returns null, the event
        // carries a copy marked opened with its attachments cleared.
        var opened = await _store.MarkViewOnceOpenedAsync(message.Id, ct);
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(opened ?? message with { IsViewOnceOpened = true, Attachments = null }), ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The sync names the original sender and sent time, which is how the other devices
        // identify the message.
        await SendSyncAsync(account.Aci, new SyncMessage
        {
            ViewOnceOpen = new SyncMessage.Types.ViewOnceOpen { SenderAci = message.SenderServiceId, Timestamp = (ulong)message.SentAtMs },
        }, now, ct);
        // The path is returned after the attachment record is gone, so deleting the file is up to
        // the caller.
        return path;
    }

    // ---------- 贴纸 ----------

    /// <summary>
    /// 装一个贴纸包：记下包 id 与密钥，从贴纸 CDN 取清单与每张贴纸（StickerPackHandler 解密），再同步给自己的其它设备。
    /// </summary>
    public async Task<StickerPackInfo> InstallStickerPackAsync(string packIdHex, string packKeyHex, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // FromHexString throws FormatException on odd-length or non-hex input, before the length
        // check runs.
        var packId = Convert.FromHexString(packIdHex);
        var packKey = Convert.FromHexString(packKeyHex);
        if (packId.Length != 16 || packKey.Length != 32)
            throw new ArgumentException("贴纸包 id 应为 16 字节、密钥 32 字节（十六进制）。");
        var hex = StickerPackHandler.PackIdHex(packId);
        // The pack goes after the highest position the store lists. With no rows, DefaultIfEmpty
        // supplies -1, so the first pack gets position 0.
        var positions = (await _store.ListStickerPacksAsync(ct)).Select(p => p.Position).DefaultIfEmpty(-1).Max();
        await _store.UpsertStickerPackAsync(new StickerPackRow { PackId = hex, PackKey = packKey, Position = positions + 1 }, ct);
        // Clears any deleted mark, so reinstalling a removed pack makes it visible again.
        await _store.SetStickerPackDeletedAsync(hex, false, ct);
        await StickerPacks.DownloadPackAsync(hex, ct);
        // If the pack is not in the installed list after download, install fails with
        // InvalidOperationException. The row written above stays in the store.
        var installed = (await StickerPacks.ListInstalledAsync(ct)).FirstOrDefault(p => p.PackId == hex)
            ?? throw new InvalidOperationException("贴纸包下载不下来。");

        // A single Install operation with the raw id and key, so the account's other devices can
        // install the same pack.
        var sync = new SyncMessage();
        sync.StickerPackOperation.Add(new SyncMessage.Types.StickerPackOperation
        {
            PackId = ByteString.CopyFrom(packId),
            PackKey = ByteString.CopyFrom(packKey),
            Type = SyncMessage.Types.StickerPackOperation.Types.Type.Install,
        });
        await SendSyncAsync(account.Aci, sync, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
        return installed;
    }

    public async Task<IReadOnlyList<StickerPackInfo>> ListStickerPacksAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await StickerPacks.ListInstalledAsync(cancellationToken);
    }

    /// <summary>在已装的包里（按显示顺序）把它与前一个（delta 小于 0）或后一个交换（StickerPackOrder.Move，首项位次最高）。</summary>
    public async Task MoveStickerPackAsync(string packId, int delta, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // Only packs not marked deleted are reordered, in the order the store lists them.
        var packs = (await _store.ListStickerPacksAsync(cancellationToken)).Where(p => !p.IsDeleted).Select(p => p.PackId).ToList();
        if (!packs.Contains(packId, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("没有装这个贴纸包。");
        // Positions are written only when Move returns a non-null result.
        if (StickerPackOrder.Move(packs, packId, delta) is { } positions)
            await _store.SetStickerPackPositionsAsync(positions, cancellationToken);
    }

    /// <summary>发一张已装的贴纸：贴纸图加密上传，连同包 id、包密钥放进 DataMessage.Sticker。</summary>
    public async Task<ChatMessage> SendStickerMessageAsync(string conversationId, string recipientServiceId, string packId, int stickerId,
        CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var pack = await _store.GetStickerPackAsync(packId, ct);
        var file = await _store.GetStickerFileAsync(packId, stickerId, ct);
        // Fails when the pack row is missing or deleted, or when the sticker has no local path or
        // its file is gone.
        if (pack is null || pack.IsDeleted || file?.LocalPath is not { Length: > 0 } path || !File.Exists(path))
            throw new InvalidOperationException("没有装这张贴纸。");

        var conversation = await _store.GetConversationAsync(conversationId, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Falls back to image/webp when the stored type is blank.
        var contentType = string.IsNullOrWhiteSpace(file.ContentType) ? "image/webp" : file.ContentType;
        // The sticker image is encrypted and uploaded again on every send, with an empty file name
        // and no flags. Its pointer sits inside Sticker, not in Attachments.
        var pointer = await UploadAttachmentAsync(await File.ReadAllBytesAsync(path, ct), contentType, "", 0, ct);
        var data = NewDataMessage(account, conversation, now);
        // The hex pack id is turned back into bytes for the wire. The key comes from the stored
        // pack row.
        data.Sticker = new DataMessage.Types.Sticker
        {
            PackId = ByteString.CopyFrom(Convert.FromHexString(packId)),
            PackKey = ByteString.CopyFrom(pack.PackKey),
            StickerId = (uint)stickerId,
            Data = pointer,
        };
        if (!string.IsNullOrWhiteSpace(file.Emoji))
            data.Sticker.Emoji = file.Emoji;

        var messageId = Guid.NewGuid().ToString("N");
        // The local record points at the installed sticker file itself, not at a staged copy.
        var attachment = new AttachmentInfo(Guid.NewGuid().ToString("N"), messageId, Path.GetFileName(path), contentType,
            new FileInfo(path).Length, path, now, IsSticker: true, StickerPackId: packId, StickerId: stickerId,
            IsOutgoing: true, SenderServiceId: account.Aci);
        // The body is empty. The list preview is the fixed sticker label passed below.
        var message = new ChatMessage(messageId, conversationId, account.Aci, "", now, now, IsOutgoing: true, MessageStatus.Pending,
            Attachments: [attachment], ExpireTimerSeconds: (int)data.ExpireTimer,
            ExpireAtMs: data.ExpireTimer > 0 ? now + data.ExpireTimer * 1000L : null);
        return await SendNewMessageAsync(conversationId, recipientServiceId, conversation, data, message, "[贴纸]", ct);
    }

    // ---------- GIF ----------

    /// <summary>GIF 搜索：服务器地址下的 <c>/v1/gifs/search?q=</c>（服务器替身提供），返回 id、标题、预览与下载地址。</summary>
    public async Task<IReadOnlyList<GifSearchHit>> SearchGifsAsync(string query, CancellationToken cancellationToken = default)
    {
        // A blank query returns the stored recents and makes no network call.
        if (string.IsNullOrWhiteSpace(query))
            return await _store.LoadGifRecentsAsync(cancellationToken);
        // Trimming the trailing slash means the base URL works with or without one. The query is
        // trimmed and escaped, so 'cat dance' becomes q=cat%20dance.
        var url = _options.ApiBaseUrl.TrimEnd('/') + "/v1/gifs/search?q=" + Uri.EscapeDataString(query.Trim());
        // A JSON null body becomes an empty list.
        var hits = await GifHttp.GetFromJsonAsync<List<GifSearchHit>>(url, cancellationToken) ?? [];
        return hits.Select(h => h with { PreviewUrl = Absolute(h.PreviewUrl), DownloadUrl = Absolute(h.DownloadUrl) }).ToList();
    }

    private string Absolute(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? url : _options.ApiBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');

    public Task<byte[]> DownloadGifAsync(string url, CancellationToken cancellationToken = default) =>
        GifHttp.GetByteArrayAsync(Absolute(url), cancellationToken);

    /// <summary>最近用过的 GIF：放到最前，同 id 只留一个，最多 30 个。</summary>
    public async Task RememberRecentGifAsync(GifSearchHit hit, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var recents = await _store.LoadGifRecentsAsync(cancellationToken);
        // The new hit goes first and any older entry with the same id is dropped, so re-using a
        // GIF moves it to the front. Every stored entry has IsRecent cleared before saving.
        var next = new[] { hit with { IsRecent = false } }
            .Concat(recents.Where(r => r.Id != hit.Id).Select(r => r with { IsRecent = false }))
            .Take(MaxRecentGifs).ToList();
        await _store.SaveGifRecentsAsync(next, cancellationToken);
    }

    /// <summary>
    /// Matching is case-insensitive via ToLowerInvariant. Unlisted extensions, and a missing
    /// extension, fall back to application/octet-stream.
    /// </summary>
    private static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".mp3" => "audio/mpeg",
        ".ogg" or ".opus" => "audio/ogg",
        ".wav" => "audio/wav",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };
}
