/*
 * Links this client as a secondary device. StartProvisioningAsync opens a provisioning socket and
 * builds the linkdevice QR link from the socket address and a fresh Curve25519 public key. It then
 * starts WaitForProvisioningAsync in the background without awaiting it. That task waits for one
 * envelope, decrypts it with the matching private key in DecryptProvisioning, and hands the parsed
 * message to LinkAsync, which creates device keys and gets a device id from the server. Progress
 * goes out as ProvisioningUpdated events (QrReady, WaitingForScan, then Linked or Failed), and
 * _provisioning holds the token source that CancelProvisioningAsync or a new start cancels.
 */
using System.Security.Cryptography;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.Net.Http;
using SignalCpf.Net.Messaging;
using SignalCpf.Net.Provisioning;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    /// <summary>
    /// HKDF info for the provisioning key derivation; the sending phone must derive with the same
    /// bytes, or the keys differ and the MAC check below fails.
    /// </summary>
    private static readonly byte[] ProvisioningInfo = "TextSecure Provisioning Message"u8.ToArray();

    /// <summary>
    /// Token source of the running provisioning wait, or null when none is active; taken and
    /// cleared atomically in CancelProvisioningAsync.
    /// </summary>
    private CancellationTokenSource? _provisioning;

    /// <summary>
    /// 作为副设备关联：开关联 socket，拿到地址后给出 QR 的 sgnl://linkdevice 链接（uuid + 本机临时公钥）；
    /// 主手机扫码发来关联消息后在后台完成关联（进度走 ProvisioningUpdated 事件）。
    /// </summary>
    public async Task<ProvisioningQr> StartProvisioningAsync(string deviceName, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // A run started earlier is cancelled before this one replaces _provisioning, so its
        // background wait stops.
        await CancelProvisioningAsync(cancellationToken);
        // Linked to the client lifetime, not to the caller's token, so the background wait
        // outlives this call and ends only on client shutdown or provisioning cancel.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _provisioning = cts;

        var keys = Curve25519.GenerateKeyPair();
        var socket = new ProvisioningSocket(_options);
        string address;
        try
        {
            // The caller's token only covers the connect; on failure the socket is disposed here
            // because no background task exists yet to own it.
            address = await socket.ConnectAsync(cancellationToken);
        }
        catch
        {
            await socket.DisposeAsync();
            throw;
        }

        // The key goes out as a type byte (DjbType) followed by the raw public key,
        // Base64-encoded; both query values are URL-escaped because Base64 can contain '+', '/'
        // and '='.
        var publicKey = Convert.ToBase64String([Curve25519KeyPair.DjbType, .. keys.PublicKeyRaw]);
        var qr = new ProvisioningQr($"sgnl://linkdevice?uuid={Uri.EscapeDataString(address)}&pub_key={Uri.EscapeDataString(publicKey)}");
        await _state.EmitAsync(new SidecarEvent.ProvisioningUpdated(new ProvisioningProgress(ProvisioningProgressKind.QrReady, null, qr)), cancellationToken);
        // Not awaited: the caller gets the QR at once, and later failures reach it only as Failed
        // events emitted inside WaitForProvisioningAsync.
        _ = WaitForProvisioningAsync(socket, keys.PrivateKey, deviceName, cts.Token);
        return qr;
    }

    public Task CancelProvisioningAsync(CancellationToken cancellationToken = default)
    {
        // Exchange guarantees that only one caller receives a given source to cancel and dispose.
        var cts = Interlocked.Exchange(ref _provisioning, null);
        if (cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
        }
        return Task.CompletedTask;
    }

    private async Task WaitForProvisioningAsync(ProvisioningSocket socket, byte[] privateKey, string deviceName, CancellationToken ct)
    {
        // A cancellation raised through ct ends the run with no event; any other exception,
        // including a cancellation not caused by ct, is reported as Failed with its message.
        try
        {
            await _state.EmitAsync(new SidecarEvent.ProvisioningUpdated(new ProvisioningProgress(ProvisioningProgressKind.WaitingForScan)), ct);
            ProvisionEnvelope envelope;
            // The socket is disposed as soon as the one envelope arrives, before decryption and
            // linking.
            await using (socket)
                envelope = await socket.ReceiveEnvelopeAsync(ct);
            var message = ProvisionMessage.Parser.ParseFrom(DecryptProvisioning(envelope, privateKey));
            await LinkAsync(message, deviceName, ct);
            // CancellationToken.None here and in the Failed branch means the final event is
            // emitted even if the run is cancelled at that moment.
            await _state.EmitAsync(new SidecarEvent.ProvisioningUpdated(new ProvisioningProgress(ProvisioningProgressKind.Linked)), CancellationToken.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            await _state.EmitAsync(new SidecarEvent.ProvisioningUpdated(new ProvisioningProgress(ProvisioningProgressKind.Failed, ex.Message)), CancellationToken.None);
        }
    }

    /// <summary>body = 0x01|iv16|AES-256-CBC 密文|HMAC-SHA256；密钥 = HKDF(X25519(本机私钥, 主手机临时公钥), "TextSecure Provisioning Message")。</summary>
    private static byte[] DecryptProvisioning(ProvisionEnvelope envelope, byte[] privateKey)
    {
        var shared = Curve25519.CalculateAgreement(envelope.PublicKey.Span, privateKey);
        // 64 bytes with an empty salt: bytes 0–31 are the AES-256 key, bytes 32–63 the HMAC-SHA256
        // key.
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, [], ProvisioningInfo);
        var body = envelope.Body.ToByteArray();
        // Minimum 65 bytes = version byte + 16-byte IV + one 16-byte AES block + 32-byte MAC; the
        // version byte must be 1.
        if (body.Length < 1 + 16 + 16 + 32 || body[0] != 1)
            throw new CryptographicException("关联消息格式不对。");
        // The MAC covers everything before the last 32 bytes (version, IV and ciphertext) and is
        // compared in fixed time before anything is decrypted.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(keys[32..], body.AsSpan(0, body.Length - 32)), body.AsSpan(body.Length - 32)))
            throw new CryptographicException("关联消息校验失败。");
        using var aes = Aes.Create();
        aes.Key = keys[..32];
        // Ciphertext starts at offset 17 and is the body length minus 49 (1 + 16 + 32); e.g. a
        // 97-byte body gives 48 bytes of ciphertext at offsets 17..64.
        return aes.DecryptCbc(body.AsSpan(17, body.Length - 49), body.AsSpan(1, 16), PaddingMode.PKCS7);
    }

    /// <summary>用主手机交来的身份密钥生成本机预密钥，以关联码换设备号。</summary>
    private async Task<AccountStatus> LinkAsync(ProvisionMessage message, string deviceName, CancellationToken ct)
    {
        // Optional protobuf fields become null when absent; the password is generated here and
        // used to authenticate the link request below.
        var account = new AccountCredentials
        {
            Aci = message.Aci,
            Pni = message.HasPni ? message.Pni : null,
            Number = message.Number,
            DeviceName = deviceName,
            Password = NewPassword(),
            AciIdentityPublicKey = message.AciIdentityKeyPublic.ToByteArray(),
            AciIdentityPrivateKey = message.AciIdentityKeyPrivate.ToByteArray(),
            ProfileKey = message.HasProfileKey ? message.ProfileKey.ToByteArray() : null,
            MasterKey = message.HasMasterKey ? message.MasterKey.ToByteArray() : null,
            AccountEntropyPool = message.HasAccountEntropyPool ? message.AccountEntropyPool : null,
        };
        var protocol = SignalProtocolFactory.Create(_store, account);
        var keys = await protocol.GenerateDeviceKeysAsync(account, enablePq: true, ct);
        // PNI 的签名预密钥由 PNI 身份签
        var pniKeys = message.HasPniIdentityKeyPrivate
            ? await protocol.GenerateDeviceKeysAsync(new AccountCredentials { AciIdentityPrivateKey = message.PniIdentityKeyPrivate.ToByteArray() }, true, ct)
            : keys;
        // Registration ids and prekeys come from two key sets; without a PNI identity private key
        // both halves reuse the ACI set.
        var request = new LinkDeviceRequest
        {
            VerificationCode = message.ProvisioningCode,
            AccountAttributes = new AccountAttributes { RegistrationId = keys.RegistrationId, PniRegistrationId = pniKeys.RegistrationId, Name = deviceName },
            AciSignedPreKey = keys.SignedPreKey,
            PniSignedPreKey = pniKeys.SignedPreKey,
            AciPqLastResortPreKey = keys.PqLastResortPreKey,
            PniPqLastResortPreKey = pniKeys.PqLastResortPreKey,
        };
        var linked = await _rest.LinkDeviceAsync(message.Number, account.Password, request, ct);
        // The server-assigned device id is set on the credentials before they go to
        // CompleteAccountAsync together with the ACI key set.
        account.DeviceId = linked.DeviceId;
        return await CompleteAccountAsync(account, protocol, keys, ct);
    }
}
