using Belvevio;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    /// <summary>推到存储服务成功后，让自己的其它设备取最新的清单（SyncMessage.FetchLatest）。</summary>
    private async Task AfterStoragePushAsync(Task<bool> push, CancellationToken ct)
    {
        if (!await push)
            return;
        var (account, _) = await RequireAccountAsync(ct);
        await SendSyncAsync(account.Aci, new SyncMessage
        {
            FetchLatest = new SyncMessage.Types.FetchLatest { Type = SyncMessage.Types.FetchLatest.Types.Type.StorageManifest },
        }, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }
}
