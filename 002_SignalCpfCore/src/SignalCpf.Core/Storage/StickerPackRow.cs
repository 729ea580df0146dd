/*
 * Init-only storage row for one sticker pack, carrying its key bytes, title and author, cover,
 * list position and a deleted flag.
 */
namespace SignalCpf.Storage;

/// <summary>已安装（或已删除标记）的贴纸包行。</summary>
public sealed class StickerPackRow
{
    public string PackId { get; init; } = "";
    public byte[] PackKey { get; init; } = [];
    public string? Title { get; init; }
    public string? Author { get; init; }
    public int CoverId { get; init; }
    public int Position { get; init; }
    public bool IsDeleted { get; init; }
}
