namespace SignalCpf.Core.Util;

/// <summary>贴纸包位次计算 — 从 UI 层抽出以便 xUnit。</summary>
public static class StickerPackOrder
{
    /// <summary>把 <paramref name="packId"/> 与相隔 <paramref name="delta"/> 的包交换位置
    /// （-1 上移 +1 下移）后返回 (Id, Position) 新映射，列表首项位次最高；
    /// 越界或无操作返回 null。</summary>
    public static IReadOnlyList<(string Id, int Position)>? Move(
        IReadOnlyList<string> packIdsInDisplayOrder, string packId, int delta)
    {
        if (packIdsInDisplayOrder.Count < 2 || delta == 0) return null;
        var list = packIdsInDisplayOrder.ToList();
        // Matching ignores case, and the first matching id is the one moved.
        var idx = list.FindIndex(id => string.Equals(id, packId, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return null;
        var target = idx + delta;
        // Moving past either end returns null instead of wrapping around.
        if (target < 0 || target >= list.Count) return null;
        (list[idx], list[target]) = (list[target], list[idx]);
        var total = list.Count;
        // Positions count down from total − 1, so three packs get 2, 1, 0 in display order.
        return list.Select((id, ordinal) => (id, total - 1 - ordinal)).ToList();
    }
}
