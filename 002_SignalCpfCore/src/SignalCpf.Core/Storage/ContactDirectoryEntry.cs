namespace SignalCpf.Storage;

/// <summary>联系人目录里的一项（新建会话、转发时挑选的人）。</summary>
public sealed record ContactDirectoryEntry(
    string ServiceId,
    string DisplayName,
    string? Number = null,
    string? Username = null,
    string? AvatarPath = null);
