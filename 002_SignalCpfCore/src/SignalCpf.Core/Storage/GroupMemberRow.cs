namespace SignalCpf.Storage;

/// <summary>群成员行：ACI、是否管理员、成员标签（表情与文字）。</summary>
public sealed record GroupMemberRow(
    string ServiceId,
    bool IsAdministrator,
    string? LabelEmoji = null,
    string? LabelString = null);
