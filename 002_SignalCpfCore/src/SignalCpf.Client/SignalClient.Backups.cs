/*
 * Exposes upload and restore of the remote chat backup. Each requires a signed-in account, then
 * hands the client's REST, store, credential and state objects to the archive clients. It also
 * creates account entropy pools, from which the master key is derived.
 */
using System.Security.Cryptography;
using SignalCpf.Client.Handlers;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.Client;

/// <summary>
/// 远程聊天备份：主设备用账号熵池派生的密钥导出（MessageBackupExporter）、加密上传（ArchiveUploadClient）；
/// 恢复时取回解密并导入（ArchiveRestoreClient → MessageBackupImporter）。结果与失败原因以 SidecarEvent.Error 通知。
/// </summary>
public sealed partial class SignalClient
{
    public async Task UploadBackupAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        await ArchiveUploadClient.TryUploadAfterPrimaryAsync(_rest, _store, _credentials, _state, account, cancellationToken);
    }

    public async Task RestoreBackupAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        await ArchiveRestoreClient.TryRestoreAfterPinAsync(_rest, _store, _credentials, _state, account, cancellationToken);
    }

    /// <summary>主设备注册时新建账号熵池（64 个 [a-z0-9]），主密钥由它派生（存储服务与备份都用它）。</summary>
    private static string NewAccountEntropyPool(out byte[] masterKey)
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        // Each character is drawn with RandomNumberGenerator.GetInt32 over the 36 symbols, giving
        // uniform choice without modulo bias; the count comes from AccountEntropyPool.Length.
        var aep = new string(Enumerable.Range(0, AccountEntropyPool.Length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
        masterKey = AccountEntropyPool.DeriveMasterKey(aep);
        return aep;
    }
}
