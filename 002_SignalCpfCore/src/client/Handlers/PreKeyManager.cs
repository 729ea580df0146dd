/*
 * Keeps the account's one-time pre-keys on the server topped up and stores a fresh sender
 * certificate. EnsureWaterlineAsync checks the server count and, below 10, generates a batch under
 * the existing identity key and uploads only its pre-keys. Failures other than cancellation are
 * emitted as Error events instead of thrown.
 */
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// 本机在服务器上的一次性预密钥与发送者证书：预密钥少于水位线时用同一身份补一批；
/// 发送者证书（密封发送者用）连上时取新的存进存储。
/// </summary>
internal sealed class PreKeyManager
{
    private const int Waterline = 10;

    private readonly SignalRestClient _rest;
    private readonly IMessageStore _store;
    private readonly ClientState _state;
    /// <summary>
    /// 0 means idle and 1 means a refill is running. Concurrent callers return at once instead of
    /// waiting.
    /// </summary>
    private int _refilling;

    public PreKeyManager(SignalRestClient rest, IMessageStore store, ClientState state)
    {
        _rest = rest;
        _store = store;
        _state = state;
    }

    public async Task EnsureWaterlineAsync(CancellationToken ct)
    {
        var (account, protocol) = _state.Snapshot();
        // Because || short-circuits, the exchange runs only when state is present, so an early
        // null return never takes the flag.
        if (account is null || protocol is null || Interlocked.Exchange(ref _refilling, 1) != 0)
            return;
        try
        {
            var (count, _) = await _rest.GetPreKeyCountAsync(false, ct);
            // A count of 10 or more returns here, and the finally block still clears the flag.
            if (count >= Waterline)
                return;
            // 另起一份只带身份私钥的凭据：新密钥在同一身份下签名，账号的注册号不变
            var keys = await protocol.GenerateDeviceKeysAsync(
                new AccountCredentials { AciIdentityPrivateKey = account.AciIdentityPrivateKey }, enablePq: false, ct);
            await _rest.UploadPreKeysAsync(new PreKeyUploadRequest { PreKeys = keys.PreKeys }, false, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // CancellationToken.None lets the error event go out even if ct has been cancelled.
            await _state.EmitAsync(new Core.Models.SidecarEvent.Error("PREKEY_REFILL_FAILED", ex.Message), CancellationToken.None);
        }
        finally
        {
            // Runs on every path after the flag was taken, so a failed refill does not block later
            // ones.
            Volatile.Write(ref _refilling, 0);
        }
    }

    public async Task RefreshSenderCertificateAsync(CancellationToken ct)
    {
        try
        {
            var certificate = await _rest.GetSenderCertificateAsync(ct);
            // An empty response is not saved, so the previously stored certificate stays.
            if (certificate.Length > 0)
                await _store.SaveSenderCertificateAsync(certificate, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _state.EmitAsync(new Core.Models.SidecarEvent.Error("SENDER_CERTIFICATE_FAILED", ex.Message), CancellationToken.None);
        }
    }
}
