/*
 * Mutable storage row for one downloaded sticker. ContentType defaults to image/webp, and Emoji
 * and LocalPath may be null.
 */
namespace SignalCpf.Storage;

/// <summary>贴纸包里一张已下载贴纸的行。</summary>
public sealed class StickerFileRow
{
    public string PackId { get; set; } = "";
    public int StickerId { get; set; }
    public string? Emoji { get; set; }
    public string ContentType { get; set; } = "image/webp";
    public string? LocalPath { get; set; }
}
