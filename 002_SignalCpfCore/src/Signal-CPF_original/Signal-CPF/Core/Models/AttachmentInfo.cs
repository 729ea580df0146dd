/*
 * Immutable attachment metadata; the optional kind flags and sticker ids default to false or null,
 * and the media kind comes from the content type prefix.
 */
namespace SignalCpf.Core.Models;

public sealed record AttachmentInfo(
    string Id,
    string MessageId,
    string FileName,
    string ContentType,
    long Size,
    string LocalPath,
    long SentAtMs = 0,
    bool IsVoiceMessage = false,
    bool IsSticker = false,
    bool IsGif = false,
    string? StickerPackId = null,
    int? StickerId = null,
    bool IsOutgoing = false,
    string? SenderServiceId = null)
{
    /// <summary>
    /// A null ContentType yields false, and case is ignored, so "IMAGE/png" counts as an image.
    /// </summary>
    public bool IsImage => ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsVideo => ContentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsAudio => ContentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true;
}
