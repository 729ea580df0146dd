/*
 * Runs phone-number registration as a sequence the UI steps through. A verification session is
 * created and may pause for a captcha. A code is then requested and submitted, and fresh
 * credentials and keys are generated to register this device as device 1. _registration holds the
 * current session status, every change to it passes through SetRegistrationAsync (which also emits
 * RegistrationUpdated), and the later public steps require it via RequireRegistration. A
 * Registration Lock rejection parks the whole request in _lockedRegistration so it can be resent
 * with the lock derived from the PIN. CompleteAccountAsync then persists and announces the account
 * before the message socket starts.
 */
using System.Security.Cryptography;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    /// <summary>
    /// Null until a session is started and again after CancelRegistrationAsync. Its SessionId and
    /// Number feed every later step.
    /// </summary>
    private RegistrationSessionStatus? _registration;
    /// <summary>
    /// Set only when the server refused registration because of the lock. Cleared by a successful
    /// registration or by cancel.
    /// </summary>
    private PendingRegistration? _lockedRegistration;

    /// <summary>注册被 Registration Lock（423）挡下时留着的请求，输入 PIN 后带上锁再发一次。</summary>
    private sealed record PendingRegistration(
        AccountCredentials Account, ISignalProtocolService Protocol, GeneratedDeviceKeys Keys, RegistrationRequest Request, string? Svr2Body);

    public async Task<RegistrationSessionStatus> StartPhoneRegistrationAsync(string e164Number, string? captchaToken = null,
        string transport = "sms", CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // The number is only trimmed here; no other normalisation of the E.164 string happens.
        var number = e164Number.Trim();
        var session = await _rest.CreateVerificationSessionAsync(number, captchaToken, cancellationToken);
        return await AdvanceRegistrationAsync(session, number, transport, cancellationToken);
    }

    public async Task<RegistrationSessionStatus> SubmitRegistrationCaptchaAsync(string captchaToken, CancellationToken cancellationToken = default)
    {
        var current = RequireRegistration();
        var session = await _rest.UpdateVerificationSessionAsync(current.SessionId!,
            new UpdateVerificationSessionRequest { Captcha = captchaToken }, cancellationToken);
        // After a captcha the flow always continues with the "sms" transport, whatever transport
        // the first step was given.
        return await AdvanceRegistrationAsync(session, current.Number!, "sms", cancellationToken);
    }

    public async Task<RegistrationSessionStatus> RequestRegistrationCodeAsync(string transport = "sms", CancellationToken cancellationToken = default)
    {
        var current = RequireRegistration();
        var session = await _rest.RequestVerificationCodeAsync(current.SessionId!, transport, cancellationToken);
        // Unlike AdvanceRegistrationAsync, this asks for a code without checking
        // AllowedToRequestCode and leaves that decision to the server.
        return await SetRegistrationAsync(ToRegistrationStatus(session, current.Number!, RegistrationProgressKind.CodeRequested), cancellationToken);
    }

    /// <summary>要人机验证时停下等 captcha；否则直接要验证码。</summary>
    private async Task<RegistrationSessionStatus> AdvanceRegistrationAsync(VerificationSessionResponse session, string number,
        string transport, CancellationToken ct)
    {
        // Cases are checked in order: a captcha is requested and codes are blocked, giving
        // CaptchaRequired; codes are blocked for another reason, giving SessionCreated; otherwise
        // a code is requested at once, giving CodeRequested.
        if (session.RequestedInformation?.Contains("captcha") == true && !session.AllowedToRequestCode)
            return await SetRegistrationAsync(ToRegistrationStatus(session, number, RegistrationProgressKind.CaptchaRequired), ct);
        if (!session.AllowedToRequestCode)
            return await SetRegistrationAsync(ToRegistrationStatus(session, number, RegistrationProgressKind.SessionCreated), ct);
        session = await _rest.RequestVerificationCodeAsync(session.Id, transport, ct);
        return await SetRegistrationAsync(ToRegistrationStatus(session, number, RegistrationProgressKind.CodeRequested), ct);
    }

    /// <summary>
    /// NextSms, in seconds, becomes an absolute Unix time in milliseconds: with NextSms 60 at now
    /// T, the result is T + 60000. When NextSms is absent the result is 0. Message always starts
    /// null.
    /// </summary>
    private static RegistrationSessionStatus ToRegistrationStatus(VerificationSessionResponse session, string number, RegistrationProgressKind kind) =>
        new(kind, null, session.Id, number,
            CaptchaRequired: session.RequestedInformation?.Contains("captcha") == true,
            AllowedToRequestCode: session.AllowedToRequestCode,
            Verified: session.Verified,
            NextRequestAtUnixMs: session.NextSms is long next ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + next * 1000 : 0);

    private async Task<RegistrationSessionStatus> SetRegistrationAsync(RegistrationSessionStatus status, CancellationToken ct)
    {
        // The status is stored before the event is emitted, so handlers of RegistrationUpdated
        // already see the new _registration.
        _registration = status;
        await _state.EmitAsync(new SidecarEvent.RegistrationUpdated(status), ct);
        return status;
    }

    private RegistrationSessionStatus RequireRegistration() =>
        _registration is { SessionId: not null, Number: not null } current
            ? current
            : throw new InvalidOperationException("没有进行中的注册，请先输入号码。");

    /// <summary>交验证码；验证通过后生成本机密钥，注册成主设备（设备号 1）。</summary>
    public async Task<AccountStatus> CompletePhoneRegistrationAsync(string verificationCode, string deviceName,
        CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var current = RequireRegistration();
        var session = await _rest.SubmitVerificationCodeAsync(current.SessionId!, verificationCode.Trim(), ct);
        // A wrong code records a Failed status and throws. _registration keeps its SessionId and
        // Number, so the user can submit another code.
        if (!session.Verified)
        {
            await SetRegistrationAsync(ToRegistrationStatus(session, current.Number!, RegistrationProgressKind.Failed) with
            {
                Message = "验证码不正确",
            }, ct);
            throw new InvalidOperationException("验证码不正确。");
        }
        await SetRegistrationAsync(ToRegistrationStatus(session, current.Number!, RegistrationProgressKind.Verified), ct);

        // Every value is new: a random password, a 32-byte profile key, and a new account entropy
        // pool along with its master key. The device id is fixed at 1.
        var account = new AccountCredentials
        {
            Number = current.Number,
            DeviceId = 1,
            DeviceName = deviceName,
            Password = NewPassword(),
            ProfileKey = RandomNumberGenerator.GetBytes(32),
            AccountEntropyPool = NewAccountEntropyPool(out var masterKey),
            MasterKey = masterKey,
        };
        var protocol = SignalProtocolFactory.Create(_store, account);
        var keys = await protocol.GenerateDeviceKeysAsync(account, enablePq: true, ct);
        // When no access key can be derived, UnidentifiedAccessKey is sent as null.
        var accessKey = ProfileKeyNative.TryDeriveAccessKey(account.ProfileKey);
        var request = new RegistrationRequest
        {
            SessionId = current.SessionId,
            AccountAttributes = new RegistrationAccountAttributes
            {
                RegistrationId = keys.RegistrationId,
                PniRegistrationId = keys.RegistrationId,
                Name = deviceName,
                UnidentifiedAccessKey = accessKey is null ? null : Convert.ToBase64String(accessKey),
            },
            AciIdentityKey = Convert.ToBase64String(keys.IdentityKey),
            PniIdentityKey = Convert.ToBase64String(keys.IdentityKey),
            AciSignedPreKey = keys.SignedPreKey,
            PniSignedPreKey = keys.SignedPreKey,
            AciPqLastResortPreKey = keys.PqLastResortPreKey,
            PniPqLastResortPreKey = keys.PqLastResortPreKey,
        };
        // The first attempt carries no SVR2 body; that body only exists after a lock rejection.
        return await RegisterAsync(new PendingRegistration(account, protocol, keys, request, null), ct);
    }

    /// <summary>423 时：用 PIN 从 SVR2 取回 master key，派生出注册锁，带上它再注册。</summary>
    public async Task<AccountStatus> UnlockRegistrationLockAsync(string pin, string deviceName, CancellationToken cancellationToken = default)
    {
        var pending = _lockedRegistration ?? throw new InvalidOperationException("没有被 Registration Lock 挡下的注册。");
        // This throws when the stored 423 response body yields no SVR2 credentials.
        var auth = RegistrationLock.TryParseSvr2Credentials(pending.Svr2Body)
                   ?? throw new InvalidOperationException("服务器没有给出 SVR2 凭据。");
        var restored = await Svr2RestoreClient.RestoreAsync(_options, pin, auth.Username, auth.Password, cancellationToken);
        // These assignments mutate the Account and Request objects that pending refers to. The
        // retry therefore carries the restored master key, entropy pool and lock without building
        // a new request.
        pending.Account.MasterKey = restored.MasterKey;
        pending.Account.AccountEntropyPool = restored.AccountEntropyPool;
        pending.Account.DeviceName = deviceName;
        pending.Request.AccountAttributes.RegistrationLock = restored.RegistrationLockHex;
        pending.Request.AccountAttributes.Name = deviceName;
        return await RegisterAsync(pending, cancellationToken);
    }

    private async Task<AccountStatus> RegisterAsync(PendingRegistration pending, CancellationToken ct)
    {
        var account = pending.Account;
        AccountCreationResponse created;
        try
        {
            created = await _rest.RegisterAccountAsync(account.Number!, account.Password, pending.Request, ct);
        }
        catch (SignalApiException ex) when (RegistrationLock.IsLocked(ex.StatusCode))
        {
            // The with-copy only adds the response body. Account, Protocol, Keys and Request are
            // still the same objects, so the generated keys are reused on the retry. The exception
            // is rethrown so the caller learns about the lock.
            _lockedRegistration = pending with { Svr2Body = ex.ResponseBody };
            await SetRegistrationAsync(RegistrationLock.ToStatus(_registration?.SessionId ?? "", account.Number, null, ex.ResponseBody), ct);
            throw;
        }

        // After a successful registration, any earlier lock state is discarded.
        _lockedRegistration = null;
        account.Aci = created.Uuid ?? throw new InvalidOperationException("服务器没有返回 ACI。");
        account.Pni = created.Pni;
        // The primary-device setup (storage manifest, then the first profile) runs inside
        // CompleteAccountAsync, before the account is announced and the socket starts.
        return await CompleteAccountAsync(account, pending.Protocol, pending.Keys, ct, async () =>
        {
            await CreateStorageManifestAsync(account, ct);
            await PutFirstProfileAsync(account, ct);
        });
    }

    /// <summary>
    /// 注册或关联之后：存凭据、上传一次性预密钥、建 Note to Self、（本机注册的主设备）写存储与资料的第一版，再告诉界面、连上消息 socket
    /// （界面收到已注册会重连 socket，连接上还没完成的请求随之取消，所以第一版要在这之前写好）。
    /// </summary>
    private async Task<AccountStatus> CompleteAccountAsync(AccountCredentials account, ISignalProtocolService protocol,
        GeneratedDeviceKeys keys, CancellationToken ct, Func<Task>? primarySetUp = null)
    {
        // Credentials are saved and installed in the shared state first, so the REST calls that
        // follow can act as the new account.
        await _credentials.SaveAsync(account, ct);
        _state.SetAccountAndProtocol(account, protocol);
        await _rest.UploadPreKeysAsync(new PreKeyUploadRequest { PreKeys = keys.PreKeys }, false, ct);
        await _store.EnsureNoteToSelfAsync(account.Aci, ct);
        if (primarySetUp is not null)
            await primarySetUp();
        var status = _credentials.ToAccountStatus(account);
        // If the UI is following a registration, it is marked Registered and Verified before
        // AccountStatusChanged goes out.
        if (_registration is not null)
            await SetRegistrationAsync(_registration with { Kind = RegistrationProgressKind.Registered, Verified = true }, ct);
        await _state.EmitAsync(new SidecarEvent.AccountStatusChanged(status), ct);
        // The socket is bound to the client's lifetime token rather than ct, so cancelling this
        // call does not stop the connection once it is started.
        await _socket.StartAsync(_lifetime.Token);
        return status;
    }

    public Task CancelRegistrationAsync(CancellationToken cancellationToken = default)
    {
        // Only local state is cleared here; nothing is sent to the server.
        _registration = null;
        _lockedRegistration = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// 18 random bytes encode to 24 Base64 characters with no padding, because 18 is a multiple of
    /// 3.
    /// </summary>
    private static string NewPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
}
