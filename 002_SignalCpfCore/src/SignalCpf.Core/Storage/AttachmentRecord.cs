/*
 * Represents one stored attachment row, tied to its message by MessageId. All members are
 * init-only, strings default to empty, and LocalPath, CdnKey and the sticker ids may be null.
 */
namespace SignalCpf.Storage;

/// <summary>存储里的附件元数据行。</summary>
public sealed class AttachmentRecord
{
    public string Id { get; init; } = "";
    public string MessageId { get; init; } = "";
    public string FileName { get; init; } = "";
    public string ContentType { get; init; } = "";
    public long Size { get; init; }
    public string? LocalPath { get; init; }
    public string? CdnKey { get; init; }
    public bool IsVoiceMessage { get; init; }
    public bool IsSticker { get; init; }
    public bool IsGif { get; init; }
    public string? StickerPackId { get; init; }
    public int? StickerId { get; init; }
}
