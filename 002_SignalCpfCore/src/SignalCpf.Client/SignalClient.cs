/*
 * Runs one account's client. It lazily opens storage and loads saved credentials, reports account
 * status as events, starts and tears down the message socket, and sends encrypted content.
 * Account, health, connect and unlink calls first go through EnsureReadyAsync. That fills the
 * shared ClientState with the account and a protocol service, which RequireAccountAsync then hands
 * to the send path. Sending reads devices from stored sessions and fetches prekey bundles when
 * there are none. It encrypts once per device and, on 409/410 replies, repairs sessions through
 * RepairDevicesAsync and FetchSessionsAsync before encrypting again. _lifetime ties background
 * work to this object and is cancelled on disposal.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client;

/// <summary>
/// 一个账号的客户端（SignalCpfApp.Client）：注册与关联、连接、会话、收发消息与界面事件。
/// 收消息由 <see cref="MessageSocketHandler"/> 做；发消息（加密到对方每台设备、自己其它设备的同步副本、409/410 重试）在这里。
/// </summary>
public sealed partial class SignalClient : IAccountCommands, IConversationCommands, ISidecarEvents, IAsyncDisposable
{
    /// <summary>
    /// Upper bound for the send loop's attempt counter: a 409 or 410 on attempt 4 is no longer
    /// repaired and reaches the caller. A 401 retry also uses up an attempt.
    /// </summary>
    private const int MaxSendAttempts = 4;

    private readonly SignalServerOptions _options;
    private readonly IMessageStore _store;
    private readonly ICredentialStore _credentials;
    private readonly ClientState _state;
    private readonly SignalRestClient _rest;
    private readonly MessageSocketHandler _socket;
    /// <summary>
    /// Guards the one-time initialisation in EnsureReadyAsync, so concurrent first callers open the
    /// store only once.
    /// </summary>
    private readonly SemaphoreSlim _readyLock = new(1, 1);
    /// <summary>
    /// Held across device lookup, encryption and the HTTP send, so sends to every destination run
    /// one at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync. The socket and the expiry sweep run on this token rather than on
    /// a caller's token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _ready;

    internal SignalClient(
        SignalServerOptions options,
        IMessageStore store,
        ICredentialStore credentials,
        ClientState state,
        SignalRestClient rest,
        MessageSocketHandler socket)
    {
        _options = options;
        _store = store;
        _credentials = credentials;
        _state = state;
        _rest = rest;
        _socket = socket;
    }

    /// <summary>第一次用时打开存储并载入已存的账号。</summary>
    private async Task EnsureReadyAsync(CancellationToken ct)
    {
        // Fast path without the lock. The check is repeated inside because another caller may have
        // finished initialising while this one waited.
        if (_ready) return;
        await _readyLock.WaitAsync(ct);
        try
        {
            if (_ready) return;
            await _store.InitializeAsync(ct);
            var account = await _credentials.LoadAsync(ct);
            // With no saved account, ClientState stays empty while _ready is still set, so
            // RequireAccountAsync throws until ClientState holds an account.
            if (account is not null)
                _state.SetAccountAndProtocol(account, SignalProtocolFactory.Create(_store, account));
            _ready = true;
            // Started without awaiting and on the lifetime token, so only disposal stops it, not
            // the caller's token.
            _ = SweepExpiredAsync(_lifetime.Token);
        }
        finally
        {
            _readyLock.Release();
        }
    }

    private async Task<(AccountCredentials Account, ISignalProtocolService Protocol)> RequireAccountAsync(CancellationToken ct)
    {
        await EnsureReadyAsync(ct);
        // Account and protocol come back as one pair, and both must be non-null to continue.
        var (account, protocol) = _state.Snapshot();
        if (account is null || protocol is null)
            throw new InvalidOperationException("尚未注册或关联 Signal 账号。");
        return (account, protocol);
    }

    // ---------- ISidecarEvents ----------

    public async IAsyncEnumerable<SidecarEvent> SubscribeEventsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reads the shared event channel; when several subscribers read at once, each event goes
        // to only one of them.
        await foreach (var ev in _state.Events.Reader.ReadAllAsync(cancellationToken))
            yield return ev;
    }

    // ---------- 连接与状态 ----------

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        var (account, _) = _state.Snapshot();
        // Status is emitted even when no account exists, so subscribers also see the signed-out
        // state.
        await _state.EmitAsync(new SidecarEvent.AccountStatusChanged(ToStatus(account)), cancellationToken);
        // The socket gets the lifetime token, so it keeps running after this call's token is
        // cancelled.
        if (account is not null)
            await _socket.StartAsync(_lifetime.Token);
    }

    public Task ReconnectMessagingAsync(CancellationToken cancellationToken = default) => ConnectAsync(cancellationToken);

    public async Task<bool> HealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await RequireAccountAsync(cancellationToken);
            // An authenticated REST call used as a probe. Any failure other than cancellation is
            // reported as false, while cancellation still propagates.
            await _rest.GetPreKeyCountAsync(false, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    public async Task<AccountStatus> GetAccountStatusAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return ToStatus(_state.Snapshot().Account);
    }

    private AccountStatus ToStatus(AccountCredentials? account) =>
        account is null ? new AccountStatus(false) : _credentials.ToAccountStatus(account);

    /// <summary>解绑本机：断开消息连接，清掉本地凭据与会话，回到未登录。</summary>
    public async Task UnlinkLocalDeviceAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // The socket is shut first, then credentials and sessions are cleared. Only after that is
        // the state emptied and the signed-out status emitted.
        await _socket.DisposeAsync();
        await _credentials.ClearAsync(cancellationToken);
        await _store.ClearSessionsAsync(cancellationToken);
        _state.ClearAccountAndProtocol();
        await _state.EmitAsync(new SidecarEvent.AccountStatusChanged(new AccountStatus(false)), cancellationToken);
    }

    // ---------- 发送管线 ----------

    /// <summary>MessageSocketHandler 的 SendEncryptedContent：回执、输入状态等。</summary>
    internal Task SendEncryptedContentAsync(string destinationServiceId, byte[] content, bool urgent, bool online, CancellationToken ct) =>
        SendContentAsync(destinationServiceId, content, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), urgent, online, ct);

    /// <summary>
    /// 把一条 Content 加密给对方的每台设备并发出。自己的号码时发给自己其它设备（不含本机）。
    /// 有发送者证书时用密封发送者。409 补上缺的设备、删掉多的设备，410 重建过期设备的会话，再发。
    /// 给了 seal 时每台设备的载荷由它做（群的发送者密钥消息）。
    /// </summary>
    private async Task SendContentAsync(string destination, byte[] content, long timestamp, bool urgent, bool online, CancellationToken ct,
        Func<int, Task<EncryptedPayload>>? seal = null, bool story = false)
    {
        // Throws when no account is loaded, before any padding, store reads or locking.
        var (account, protocol) = await RequireAccountAsync(ct);
        // A send to the account's own ACI targets its other linked devices; the comparison ignores
        // case.
        var isSelf = string.Equals(destination, account.Aci, StringComparison.OrdinalIgnoreCase);
        // Padded once here. The seal callback, when given, receives only the device id and builds
        // its payloads without this buffer.
        var padded = MessagePadding.Pad(content);
        // Self sends get no sender certificate, so they use plain encryption and account
        // authentication.
        var certificate = isSelf ? null : await _store.LoadSenderCertificateAsync(ct);
        // 密封发送：知道对方的资料密钥时用它的 Unidentified-Access-Key 发，服务器不知道发送者；不认时退回账号认证
        var accessKey = certificate is { Length: > 0 } && (await _store.GetContactAsync(destination, ct))?.ProfileKey is { Length: 32 } profileKey
            ? ProfileKeyNative.TryDeriveAccessKey(profileKey)
            : null;

        // The lock is taken after the store reads above, so only device lookup, encryption and the
        // send are serialized.
        await _sendLock.WaitAsync(ct);
        try
        {
            var devices = await SessionDevicesAsync(destination, isSelf, account, ct);
            // With no stored sessions for another user, bundles for all their devices (device id
            // null) are fetched and the list is read again.
            if (devices.Count == 0 && !isSelf)
            {
                await FetchSessionsAsync(protocol, destination, null, ct);
                devices = await SessionDevicesAsync(destination, isSelf, account, ct);
            }

            // Each pass rebuilds the request from the current device list and encrypts every
            // device again, because repairs change which sessions exist.
            for (var attempt = 1; ; attempt++)
            {
                var request = new OutgoingMessageRequest { Timestamp = timestamp, Urgent = urgent, Online = online };
                foreach (var device in devices)
                {
                    // Chosen per device: the seal callback first, then sealed-sender encryption
                    // when a non-empty certificate exists, otherwise plain encryption.
                    var payload = seal is not null ? await seal(device)
                        : certificate is { Length: > 0 }
                        ? await protocol.EncryptAsync(destination, device, padded, certificate, ct)
                        : await protocol.EncryptAsync(destination, device, padded, ct);
                    request.Messages.Add(new OutgoingMessage
                    {
                        Type = payload.Type,
                        DestinationDeviceId = device,
                        DestinationRegistrationId = payload.RegistrationId,
                        Content = Convert.ToBase64String(payload.Ciphertext),
                    });
                }

                try
                {
                    // When present, the access key is sent in place of account authentication;
                    // story is passed through unchanged.
                    await _rest.SendMessagesAsync(destination, request, accessKey, ct, story);
                    return;
                }
                catch (SignalApiException ex) when (ex.StatusCode == 401 && accessKey is not null)
                {
                    // A 401 while using an access key clears the key and loops, so the next
                    // attempt encrypts again and sends with account authentication; a later 401
                    // propagates.
                    accessKey = null;
                }
                catch (SignalApiException ex) when (ex.StatusCode is 409 or 410 && attempt < MaxSendAttempts)
                {
                    // Repairs sessions from the response body and re-reads devices. Example: 409,
                    // 410 and 409 on attempts 1–3 are each repaired, and a fourth 409 is thrown.
                    await RepairDevicesAsync(protocol, destination, ex.StatusCode, ex.ResponseBody, ct);
                    devices = await SessionDevicesAsync(destination, isSelf, account, ct);
                }
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task<List<int>> SessionDevicesAsync(string serviceId, bool isSelf, AccountCredentials account, CancellationToken ct)
    {
        var ids = await _store.ListSessionDeviceIdsAsync(serviceId, ct);
        // The own device id is dropped only for self sends, so the sender never encrypts to
        // itself.
        return ids.Where(id => !(isSelf && id == account.DeviceId)).ToList();
    }

    /// <summary>409：{"missingDevices":[..],"extraDevices":[..]}；410：{"staleDevices":[..]}。</summary>
    private async Task RepairDevicesAsync(ISignalProtocolService protocol, string destination, int status, string? body, CancellationToken ct)
    {
        // An empty or blank body parses as {}, so every list below is empty and no session
        // changes.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        if (status == 409)
        {
            // Session keys take the form serviceId + "." + deviceId; for example destination "X"
            // and device 2 give "X.2".
            foreach (var device in DeviceList(root, "extraDevices"))
                await _store.DeleteSessionAsync(destination + "." + device, ct);
            // Extra devices are deleted before missing ones are fetched, and each missing device
            // is fetched on its own.
            foreach (var device in DeviceList(root, "missingDevices"))
                await FetchSessionsAsync(protocol, destination, device, ct);
        }
        else
        {
            // For each stale device, the old session is deleted before a new one is built from a
            // fresh bundle.
            foreach (var device in DeviceList(root, "staleDevices"))
            {
                await _store.DeleteSessionAsync(destination + "." + device, ct);
                await FetchSessionsAsync(protocol, destination, device, ct);
            }
        }
    }

    /// <summary>
    /// A missing property or a non-array value yields no devices; a non-integer entry makes
    /// GetInt32 throw.
    /// </summary>
    private static IEnumerable<int> DeviceList(JsonElement root, string name) =>
        root.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(e => e.GetInt32()).ToList()
            : Enumerable.Empty<int>();

    /// <summary>取对方（一台或全部设备）的预密钥包，建会话。</summary>
    private async Task FetchSessionsAsync(ISignalProtocolService protocol, string serviceId, int? deviceId, CancellationToken ct)
    {
        // A null deviceId requests every device of serviceId. The single identity key in the
        // response is used in every device's bundle, and a null key becomes an empty array.
        var response = await _rest.GetPreKeyBundleAsync(serviceId, deviceId, null, ct);
        var identity = Convert.FromBase64String(response.IdentityKey ?? "");
        foreach (var device in response.Devices ?? [])
        {
            // Devices without a signed prekey are skipped, so no session is built for them.
            if (device.SignedPreKey is null) continue;
            var bundle = new RemotePreKeyBundle(
                device.RegistrationId,
                identity,
                device.SignedPreKey.KeyId,
                Convert.FromBase64String(device.SignedPreKey.PublicKey),
                Convert.FromBase64String(device.SignedPreKey.Signature),
                device.PreKey?.KeyId,
                device.PreKey is null ? null : Convert.FromBase64String(device.PreKey.PublicKey),
                device.PqPreKey?.KeyId,
                device.PqPreKey is null ? null : Convert.FromBase64String(device.PqPreKey.PublicKey),
                device.PqPreKey is null ? null : Convert.FromBase64String(device.PqPreKey.Signature));
            await protocol.ProcessPreKeyBundleAsync(serviceId, device.DeviceId, bundle, ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels the lifetime token first, so the socket and the sweep see cancellation, and
        // disposes the source only after CancelProvisioningAsync returns.
        _lifetime.Cancel();
        await CancelProvisioningAsync();
        _lifetime.Dispose();
    }
}
