namespace SignalCpf.Storage;

/// <summary>贴纸包里一张已下载贴纸的行。</summary>
public sealed class StickerFileRow
{
    public string PackId { get; init; } = "";
    public int StickerId { get; init; }
    public string? Emoji { get; init; }
    public string ContentType { get; init; } = "image/webp";
    public string? LocalPath { get; init; }
}
