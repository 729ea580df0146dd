/*
 * Recovers an account's master key from an SVR2 enclave using the user's PIN. RestoreAsync picks
 * the candidate enclave measurements and host for the configured profile. For each candidate it
 * derives keys from the PIN and calls RestoreOnceAsync, stopping at the first success.
 * RestoreOnceAsync opens an authenticated WebSocket, runs the attested handshake through
 * Svr2SgxSession, and sends an encrypted restore request that carries the access key. It then
 * unwraps the returned data with the encryption key. SendBinaryAsync and ReceiveBinaryAsync carry
 * each step as one whole binary message, and the receive/send order shown must be kept.
 */
using System.Net.WebSockets;
using System.Text;
using Google.Protobuf;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Tls;
using SignalCpf.Protobuf.Svr2;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// 恢复 SVR2 里的 master key。
///
/// 对每个候选 MRENCLAVE 依次：
/// 连 <c>wss://host/v1/{mrenclaveHex}</c>，<c>Authorization: Basic base64(username:password)</c> →
/// 收 enclave 的握手开场，建 <c>Svr2SgxSession</c> → 发初始请求、收回应完成握手 →
/// 发加密的 restore 请求 → 收回来解密 → 按状态返回或报错。
///
/// 不在 C# 写 SGX 握手 / 加解密——这些全在 libsignal 的 <c>Svr2SgxSession</c> 里。
/// </summary>
internal static class Svr2RestoreClient
{
    // SVR2 的 MRENCLAVE：生产 / 测试环境各有当前、上一个两个。
    private static readonly byte[] ProdCurrent = Convert.FromHexString("ced8217b26228e4b210c985786999d095c4958a94faf37b14acaf25c4cbb02a4");
    /// <summary>
    /// Each value is a 32-byte measurement parsed from hex. For each environment the current value
    /// is listed first, so it is tried before the previous one.
    /// </summary>
    private static readonly byte[] ProdPrevious = Convert.FromHexString("1240acbd4aa26974184844c8a46b1022d3957ac8a76c1fd8f5b1a15141ee0708");

    private static readonly byte[] StagingCurrent = Convert.FromHexString("c9e8a0c4ead9434c1c66004fed3e186dd184299c216bc33359e46745c0fc7e16");
    private static readonly byte[] StagingPrevious = Convert.FromHexString("3c699f4975aaa3d172c0aad042f94f031b2b03e10b9c19a45116a01693d83302");

    /// <summary>
    /// 用 PIN 恢复 master key。内部：用 <see cref="PinNative.TryHash"/> 派生 <c>encryption_key</c> /
    /// <c>access_key</c>，再走 SVR2 在线恢复，解出 master key。
    /// </summary>
    public static async Task<Svr2RestoreResult> RestoreAsync(
        SignalServerOptions options,
        string pin,
        string username,
        string password,
        CancellationToken ct)
    {
        // PIN hashing and the enclave session both need the native library, so this check fails
        // before any network work starts.
        if (!PinNative.IsSupported)
        {
            throw new InvalidOperationException("解锁 Registration Lock 需要 signal_ffi。");
        }

        // Only staging and production have candidate lists and hosts here. Self-hosted is rejected
        // up front, and any other profile falls through to the production values.
        if (options.Profile == SignalServerProfile.SelfHosted)
        {
            throw new InvalidOperationException("自建服务器没有官方 SVR2，无法用 PIN 解锁。");
        }

        // current 优先、previous 兜底。
        byte[][] candidates = options.Profile == SignalServerProfile.Staging
            ? [StagingCurrent, StagingPrevious]
            : [ProdCurrent, ProdPrevious];
        // This fixed host is used only when options.Svr2Url is not set.
        string host = options.Profile == SignalServerProfile.Staging ? "svr2.staging.signal.org" : "svr2.signal.org";

        // last holds the first successful result. lastError holds the most recent failure.
        // pinMismatch holds the most recent wrong-PIN failure, which takes priority if every
        // candidate fails.
        Svr2RestoreResult? last = null;
        Exception? lastError = null;
        Exception? pinMismatch = null;
        foreach (var mrenclave in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // The measurement is an input to the hash, so the same PIN gives different access and
            // encryption keys for each candidate.
            var keys = PinNative.TryHash(pin, username, mrenclave);
            // This throw is outside the try, so a hashing failure leaves the method at once and
            // later candidates are not tried.
            if (keys is null)
            {
                throw new InvalidOperationException("无法从 PIN 派生 SVR 密钥。");
            }

            try
            {
                var unwrapped = await RestoreOnceAsync(options, host, mrenclave, keys, username, password, ct);
                // The registration lock value is derived from the recovered master key, not from
                // the PIN.
                var lockKey = PinNative.TryDeriveRegistrationLock(unwrapped.MasterKey)
                              ?? throw new InvalidOperationException("无法派生 Registration Lock。");
                last = new Svr2RestoreResult(
                    unwrapped.MasterKey,
                    PinNative.ToLockHex(lockKey),
                    unwrapped.AccountEntropyPool);
                // The first success ends the loop, so the previous measurement is only contacted
                // when the current one fails.
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the catch-all below does not treat it as an ordinary
                // failure and move on to the next candidate.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // This matches the wrong-PIN messages built in RestoreOnceAsync by their shared
                // prefix. Changing that text there silently breaks this check.
                if (ex.Message.StartsWith("PIN 不正确", StringComparison.Ordinal))
                {
                    pinMismatch = ex;
                }
            }
        }

        // Example: the current enclave answers PIN_MISMATCH and the previous one fails with a
        // connection error. pinMismatch wins, so the caller sees the wrong-PIN message rather than
        // the network error.
        return last ?? throw pinMismatch ?? lastError ?? new InvalidOperationException("SVR2 恢复失败。");
    }

    private static async Task<SvrSecret.Unwrapped> RestoreOnceAsync(
        SignalServerOptions options,
        string host,
        byte[] mrenclave,
        PinHashKeys keys,
        string username,
        string password,
        CancellationToken ct)
    {
        // The path segment uses lowercase hex of the same measurement that the session will
        // verify.
        string mrenclaveHex = Convert.ToHexString(mrenclave).ToLowerInvariant();
        // A configured Svr2Url replaces the fixed host, but the path still ends in /v1/ plus the
        // measurement.
        var uri = options.Svr2Url is { } svr2Url ? SignalCpf.Net.Messaging.AuthenticatedMessageSocket.WebSocketUri(svr2Url, "/v1/" + mrenclaveHex) : new Uri($"wss://{host}/v1/{mrenclaveHex}");
        using var socket = new ClientWebSocket();
        // 登录用户名空仍发 "username:password"（冒号保留）。
        socket.Options.SetRequestHeader("User-Agent", options.UserAgent);
        // Headers must be set before ConnectAsync, because ClientWebSocket options cannot be
        // changed once the connection starts.
        socket.Options.SetRequestHeader(
            "Authorization",
            "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        // Certificate validation is only replaced when the options call for the custom authority.
        // Otherwise the default platform check applies.
        if (SignalCertificateAuthority.ShouldUseSignalCa(options))
        {
            socket.Options.RemoteCertificateValidationCallback = SignalCertificateAuthority.CreateCallback();
        }

        await socket.ConnectAsync(uri, ct);
        try
        {
            // 固定顺序。
            // 0) 先收 enclave 的握手开场。
            byte[] handshakeBytes = await ReceiveBinaryAsync(socket, ct);

            // The enclave's opening message is checked against the expected measurement. The
            // current UTC time is passed in whole Unix seconds.
            using var sgx = Svr2SgxSession.Create(mrenclave, handshakeBytes, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            // 1) 发初始请求。
            await SendBinaryAsync(socket, sgx.InitialRequest(), ct);
            // The enclave's reply to the initial request completes the handshake. The encrypted
            // send and receive calls below are only made after this step.
            byte[] attestation = await ReceiveBinaryAsync(socket, ct);
            sgx.CompleteHandshake(attestation);

            // The request carries the PIN-derived access key in its Pin field, not the PIN text
            // itself.
            var restoreRequest = new Request
            {
                Restore = new RestoreRequest { Pin = ByteString.CopyFrom(keys.AccessKey) },
            };
            byte[] encryptedRequest = sgx.EstablishedSend(restoreRequest.ToByteArray());
            await SendBinaryAsync(socket, encryptedRequest, ct);

            byte[] encryptedResponse = await ReceiveBinaryAsync(socket, ct);
            byte[] plain = sgx.EstablishedRecv(encryptedResponse);
            var response = Response.Parser.ParseFrom(plain);
            // Any other message type, or a missing restore body, is an error rather than a silent
            // empty result.
            if (response.InnerCase != Response.InnerOneofCase.Restore || response.Restore is null)
            {
                throw new InvalidOperationException("SVR2 响应缺少 restore。");
            }

            // PIN 错返回 PIN_MISMATCH，视为错误。
            var restore = response.Restore;
            if (restore.Status == RestoreResponse.Types.Status.PinMismatch)
            {
                // Example: Tries = 3 gives "PIN 不正确，还剩 3 次尝试。", and Tries = 0 gives the exhausted
                // message. Both keep the prefix that RestoreAsync looks for.
                throw new InvalidOperationException(restore.Tries > 0
                    ? $"PIN 不正确，还剩 {restore.Tries} 次尝试。"
                    : "PIN 不正确，SVR 尝试次数已用尽。");
            }
            // missing = 服务器上没这账号的记录，换 PIN 没用。
            if (restore.Status == RestoreResponse.Types.Status.Missing)
            {
                throw new InvalidOperationException("SVR 上没有该账号的备份。");
            }
            // Any remaining status other than OK is reported with its enum name.
            if (restore.Status != RestoreResponse.Types.Status.Ok)
            {
                throw new InvalidOperationException("SVR2 恢复失败（" + restore.Status + "）。");
            }
            // The returned data is decrypted with the encryption key derived for this same
            // measurement.
            return SvrSecret.Unwrap(restore.Data.ToByteArray(), keys.EncryptionKey);
        }
        finally
        {
            // The socket is closed only if it is still open. CancellationToken.None lets the close
            // run even after ct is cancelled, and close errors are ignored so they cannot replace
            // the original exception.
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch
                {
                    // best-effort
                }
            }
        }
    }

    private static async Task SendBinaryAsync(ClientWebSocket socket, byte[] data, CancellationToken ct)
    {
        await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, endOfMessage: true, ct);
    }

    private static async Task<byte[]> ReceiveBinaryAsync(ClientWebSocket socket, CancellationToken ct)
    {
        using var ms = new System.IO.MemoryStream();
        // Reads arrive in chunks of up to 64 KiB, and larger messages are assembled in the stream
        // across several reads.
        var buffer = new byte[65536];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), ct);
            // A close frame in the middle of the exchange is turned into an error instead of being
            // returned as an empty message.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new InvalidOperationException("SVR2 websocket 已关闭。");
            }

            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return ms.ToArray();
    }
}

/// <summary>
/// Holds the recovered master key, the hex registration lock derived from it, and the account
/// entropy pool.
/// </summary>
internal sealed record Svr2RestoreResult(byte[] MasterKey, string RegistrationLockHex, string AccountEntropyPool);
