namespace SignalCpf.LibSignal;

/// <summary>导出备份时一条附件在媒体层的位置（已复制进媒体备份的附件）。</summary>
public sealed record BackupExportAttachment(
    byte[] Key,
    byte[] PlaintextHash,
    uint Size,
    int MediaTierCdnNumber,
    string MediaName,
    string? ContentType,
    string? FileName,
    uint Flags);
