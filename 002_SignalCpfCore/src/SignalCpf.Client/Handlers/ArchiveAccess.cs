using SignalCpf.Net.Http;

namespace SignalCpf.Client.Handlers;

/// <summary>已打开的远程备份：zk 凭证的 presentation、签名与服务器给的备份目录。</summary>
internal sealed record ArchiveAccess(byte[] Presentation, byte[]? Signature, BackupArchiveInfoDto Info);
