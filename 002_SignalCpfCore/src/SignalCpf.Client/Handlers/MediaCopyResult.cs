using SignalCpf.LibSignal;

namespace SignalCpf.Client.Handlers;

/// <summary>媒体复制结果：按消息 ID 分组的附件定位信息、已复制数量与跳过原因。</summary>
internal sealed record MediaCopyResult(
    IReadOnlyDictionary<string, IReadOnlyList<BackupExportAttachment>> Locators,
    int Copied,
    string? SkipReason);
