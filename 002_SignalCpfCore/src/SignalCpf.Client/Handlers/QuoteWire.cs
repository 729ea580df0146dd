using System.Security.Cryptography;
using Google.Protobuf;
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Net.Imaging;
using Belvevio;

namespace SignalCpf.Client.Handlers;

// Quote plumbing shared by send and receive.
// Sent: the proto goes inside DataMessage.quote. Without a usable image or video frame the quote
//   carries metadata only; otherwise one JPEG thumbnail is uploaded.
// Received: the first quoted attachment's thumbnail pointer is downloaded and saved to disk.
internal static class QuoteWire
{
    /// <summary>Raw received quote -> UI model; null when the sender didn't include one.</summary>
    public static MessageQuote? FromProto(DataMessage.Types.Quote? quote)
    {
        if (quote is null) return null;
        var author = ResolveAuthor(quote);
        var first = quote.Attachments.FirstOrDefault();
        // Thumbnail path starts null; PersistThumbnailAsync fills it after download.
        return QuoteShare.FromParts(author, (long)quote.Id, quote.Text, first?.ContentType, first?.FileName, null);
    }

    /// <summary>
    /// Sender side. view-once quotes get metadata only (a thumbnail would leak the image).
    /// LocalThumbnailPath is where the bytes were also kept on disk, so you can see your own quote.
    /// </summary>
    public static async Task<BuiltQuote> BuildOutgoingAsync(
        ChatMessage quoted,
        SignalRestClient rest,
        string? dataDirectory,
        CancellationToken ct)
    {
        var proto = new DataMessage.Types.Quote
        {
            // The quote id is the original message's sent timestamp.
            Id = (ulong)Math.Max(0L, quoted.SentAtMs),
            Text = quoted.Body ?? "",
            AuthorAci = quoted.SenderServiceId ?? "",
        };
        if (Guid.TryParse(quoted.SenderServiceId, out var aciGuid))
        {
            // Big-endian byte order matches how ResolveAuthor reads the binary form back
            // (FromBytes with true). It is set only when the service id parses as a Guid;
            // otherwise only the text form is sent.
            proto.AuthorAciBinary = ByteString.CopyFrom(aciGuid.ToByteArray(bigEndian: true));
        }

        if (quoted.Poll is { } poll)
        {
            proto.Type = DataMessage.Types.Quote.Types.Type.Poll;
            // A poll quoted without body text shows its question instead.
            if (string.IsNullOrWhiteSpace(proto.Text))
                proto.Text = poll.Question ?? "";
        }

        if (quoted.IsViewOnce)
            return new BuiltQuote(proto, LocalThumbnailPath: null);

        var first = quoted.Attachments?.FirstOrDefault();
        if (first is null)
            return new BuiltQuote(proto, LocalThumbnailPath: null);

        var quotedAttachment = new DataMessage.Types.Quote.Types.QuotedAttachment
        {
            ContentType = first.ContentType ?? "",
            FileName = first.FileName ?? "",
        };

        string? localThumb = null;
        var jpeg = TryQuoteJpeg(first);
        if (jpeg is not null && jpeg.Length > 0)
        {
            try
            {
                // Upload runs first, so a failed upload leaves no local file and no thumbnail. If
                // only the local write fails, the uploaded thumbnail is still sent but
                // LocalThumbnailPath stays null.
                quotedAttachment.Thumbnail = await UploadJpegAsync(jpeg, rest, ct).ConfigureAwait(false);
                localThumb = await WriteLocalJpegAsync(jpeg, dataDirectory, ct).ConfigureAwait(false);
            }
            catch
            {
                // ignored: best-effort preview
            }
        }

        // The attachment entry is added even without a thumbnail, so receivers still get its
        // content type and file name.
        proto.Attachments.Add(quotedAttachment);
        return new BuiltQuote(proto, localThumb);
    }

    /// <summary>Receiver side: download the quoted thumbnail and save it next to the other attachments.</summary>
    public static async Task<MessageQuote?> PersistThumbnailAsync(
        DataMessage.Types.Quote? proto,
        MessageQuote? quote,
        string messageId,
        SignalRestClient rest,
        string? dataDirectory,
        CancellationToken ct)
    {
        if (quote is null || proto is null) return quote;

        // Picks the first attachment that has a thumbnail, which need not be the attachment
        // FromProto took content type and file name from.
        var thumbnail = proto.Attachments.FirstOrDefault(a => a.Thumbnail is not null)?.Thumbnail;
        if (thumbnail is null) return quote;

        try
        {
            var bytes = await rest.DownloadAttachmentAsync(thumbnail, ct).ConfigureAwait(false);
            // Thumbnails are small; empty or oversized payloads are ignored.
            if (bytes.Length > 600 * 1024 || bytes.Length == 0) return quote;

            var dir = Path.Combine(dataDirectory!, "attachments");
            Directory.CreateDirectory(dir);
            // Named by message id, so downloading again for the same message overwrites one file.
            // The sender side uses a fresh Guid per build instead.
            var path = Path.Combine(dir, "quote-" + messageId + ".jpg");
            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return quote with { ThumbnailPath = path };
        }
        catch
        {
            // Keep the quote without preview; the text is the real payload.
            return quote;
        }
    }

    /// <summary>First frame of the quoted attachment as a small JPEG. Still image -> scaled JPEG; gif or video -> one decoded frame.</summary>
    private static byte[]? TryQuoteJpeg(AttachmentInfo first)
    {
        if (QuoteShare.IsImage(first.ContentType) && !first.IsGif)
        {
            return JpegThumbnail.TryCreate(first.LocalPath);
        }

        // Anything that is neither a still image nor a frame source, such as a document, gets no
        // thumbnail.
        if (!QuotePoster.NeedsFrame(first.IsGif, first.IsVideo, false))
        {
            return null;
        }

        return JpegThumbnail.TryCreateFromBytes(MediaFoundationAudio.TryGetFirstVideoFrameBmp(first.LocalPath));
    }

    private static async Task<AttachmentPointer> UploadJpegAsync(
        byte[] jpeg,
        SignalRestClient rest,
        CancellationToken ct)
    {
        // Only ciphertext is uploaded. The pointer carries key and digest for decryption and
        // verification, and Size is the plaintext length.
        var encrypted = AttachmentCipher.Encrypt(jpeg);
        var upload = await rest.UploadAttachmentAsync(encrypted.Ciphertext, ct).ConfigureAwait(false);
        return new AttachmentPointer
        {
            CdnKey = upload.CdnKey,
            CdnNumber = upload.CdnNumber,
            ContentType = "image/jpeg",
            Key = ByteString.CopyFrom(encrypted.KeyMaterial),
            Size = encrypted.PlaintextLength,
            Digest = ByteString.CopyFrom(encrypted.Digest),
            FileName = "quote.jpg",
            UploadTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    private static async Task<string> WriteLocalJpegAsync(
        byte[] jpeg,
        string? dataDirectory,
        CancellationToken ct)
    {
        var dir = Path.Combine(dataDirectory!, "attachments");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "quote-" + Guid.NewGuid().ToString("N") + ".jpg");
        await File.WriteAllBytesAsync(path, jpeg, ct).ConfigureAwait(false);
        return path;
    }

    private static string? ResolveAuthor(DataMessage.Types.Quote quote)
    {
        if (!string.IsNullOrWhiteSpace(quote.AuthorAci)) return quote.AuthorAci;
        var bin = quote.AuthorAciBinary;
        // Only a 16-byte value is read, and the text form wins when present. Guid.Empty counts as
        // no author.
        if (bin is not null && bin.Length == 16)
        {
            var guid = GuidCompat.FromBytes(quote.AuthorAciBinary.Span, true);
            if (guid != Guid.Empty) return guid.ToString();
        }
        return null;
    }

    /// <summary>Outgoing quote proto plus the local copy of its thumbnail, if one was made.</summary>
    public sealed record BuiltQuote(DataMessage.Types.Quote Proto, string? LocalThumbnailPath);
}
