// 替身（stand-in）：SVR2（svr2.signal.org：按 PIN 保管账号主密钥的 enclave），与在它上面设 PIN 的主手机。
//   /v1/{mrenclave}（websocket；SIGNAL_SERVER_URL 设了时 Svr2RestoreClient 连这里）：Basic = 423 回应里的 svr2Credentials
//     （用户名 = ACI 的 16 字节 hex，密码 = hex(HMAC-SHA256(服务器私钥, "Svr2Credentials"|用户名))）。
//     没有 SGX 与证明，会话是 signal_ffi 替身的构造（stubs/libsignal/signal_ffi.c 末尾的 SVR2 一节）：
//     发开场 0|S33 → 收 0|C33 → 发握手回应 → 收加密的 Request → 发加密的 Response。
//   Restore{pin = access key}：access key|encryption key = PBKDF2-HMAC-SHA256(PIN, SHA-256(用户名|mrenclave), 10000 次, 64 字节)
//     （同 signal_pin_hash_from_username_mrenclave）。对：OK，data = iv12|AES-256-GCM(encryption key, AEP)|tag16；
//     错：PIN_MISMATCH 与剩下的次数（每个 mrenclave 各 10 次，用完那份记录就没了）；没有记录：MISSING。
//   POST /stand-in/pin {"number", "pin"}（替身自己的路由，扮演设 PIN 并备份到 SVR2 的主手机）：账号的 AEP
//     （替身扮演的主手机用它已有的，否则新做一个）连同 PIN 记为账号的 SVR2 记录（替身兼做 enclave，所以记着 PIN），
//     账号的注册锁 = hex(HMAC-SHA256(主密钥, "Registration Lock"))（同 signal_svr_key_derive_registration_lock）。
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protobuf.Svr2;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public sealed class Svr2Record
{
    public string Pin { get; set; } = "";
    public string AccountEntropyPool { get; set; } = "";
    /// <summary>每个 mrenclave 剩下的次数（没有 = 还是 MaxTries）。</summary>
    public Dictionary<string, int> Tries { get; set; } = new();
}

public static class Svr2Routes
{
    private const int MaxTries = 10;

    public static void Map(WebApplication app, SignalStore store)
    {
        app.MapPost("/stand-in/pin", (StandInPinRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Pin)) return Results.BadRequest("pin");
            lock (store.Gate)
            {
                if (store.ByNumber(req.Number) is not { } account) return Results.NotFound();
                var aep = account.Phone?.AccountEntropyPool ?? ProvisioningRoutes.NewAccountEntropyPool();
                account.Svr2 = new Svr2Record { Pin = req.Pin, AccountEntropyPool = aep };
                account.RegistrationLock = Convert.ToHexString(
                    HMACSHA256.HashData(AccountEntropyPool.DeriveMasterKey(aep), "Registration Lock"u8.ToArray())).ToLowerInvariant();
                store.Save(account);
                return Results.NoContent();
            }
        });

        app.Map("/v1/{mrenclave:length(64)}", async (HttpContext ctx, string mrenclave) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            Account? account = null;
            var user = "";
            lock (store.Gate)
                if (Auth.Basic(ctx.Request.Headers.Authorization.ToString()) is (var u, var password))
                {
                    user = u;
                    account = store.Accounts.FirstOrDefault(a => Username(a) == u);
                    if (account is not null && !CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(Password(store, u)), Encoding.ASCII.GetBytes(password)))
                        account = null;
                }
            if (account is null) { ctx.Response.StatusCode = 401; return; }
            byte[] mr;
            try { mr = Convert.FromHexString(mrenclave); }
            catch (FormatException) { ctx.Response.StatusCode = 404; return; }

            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try
            {
                var ephemeral = Curve25519.GenerateKeyPair();
                byte[] serverPub = [Curve25519KeyPair.DjbType, .. ephemeral.PublicKeyRaw];
                await SendAsync(ws, [0, .. serverPub], ctx.RequestAborted);
                var hello = await ReceiveAsync(ws, ctx.RequestAborted);
                if (hello.Length != 34 || hello[0] != 0) throw new CryptographicException("bad SVR2 initial request");
                var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, Curve25519.CalculateAgreement(hello.AsSpan(1), ephemeral.PrivateKey), 64,
                    "signal_ffi stand-in"u8.ToArray(), [.. "Svr2Session"u8, .. mr, .. serverPub, .. hello.AsSpan(1)]);
                await SendAsync(ws, [0, .. HMACSHA256.HashData(keys[32..], "Svr2Handshake"u8.ToArray())], ctx.RequestAborted);

                var request = Request.Parser.ParseFrom(Open(keys[..32], await ReceiveAsync(ws, ctx.RequestAborted)));
                var response = new Response
                {
                    Restore = request.InnerCase == Request.InnerOneofCase.Restore
                        ? Restore(store, account, user, mr, request.Restore.Pin.ToByteArray())
                        : new RestoreResponse { Status = RestoreResponse.Types.Status.Unset },
                };
                await SendAsync(ws, Seal(keys[32..], response.ToByteArray()), ctx.RequestAborted);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", ctx.RequestAborted);
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidProtocolBufferException or WebSocketException or OperationCanceledException)
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.ProtocolError, "", CancellationToken.None);
            }
        });
    }

    public sealed class StandInPinRequest
    {
        public string Number { get; set; } = "";
        public string? Pin { get; set; }
    }

    /// <summary>423 回应里给客户端的 SVR2 凭据。调用方持有 store.Gate。</summary>
    public static object Credentials(SignalStore store, Account account)
    {
        var user = Username(account);
        return new { username = user, password = Password(store, user) };
    }

    private static string Username(Account account) => Convert.ToHexString(Guid.Parse(account.Aci).ToByteArray()).ToLowerInvariant();

    private static string Password(SignalStore store, string user) => Convert.ToHexString(HMACSHA256.HashData(
        Convert.FromBase64String(store.Keys.PrivateKey), Encoding.UTF8.GetBytes("Svr2Credentials" + user))).ToLowerInvariant();

    private static RestoreResponse Restore(SignalStore store, Account account, string user, byte[] mrenclave, byte[] accessKey)
    {
        var mr = Convert.ToHexString(mrenclave).ToLowerInvariant();
        lock (store.Gate)
        {
            var record = account.Svr2;
            var left = record?.Tries.GetValueOrDefault(mr, MaxTries) ?? 0;
            if (record is null || left <= 0) return new RestoreResponse { Status = RestoreResponse.Types.Status.Missing };
            // libsignal derives the 64-byte access and encryption keys from the PIN with Argon2id
            // over this same SHA-256(username|mrenclave) salt; this stub uses PBKDF2-HMAC-SHA256
            // with 10000 iterations instead.
            var hash = Rfc2898DeriveBytes.Pbkdf2(PinNative.Normalize(record.Pin),
                SHA256.HashData([.. Encoding.UTF8.GetBytes(user), .. mrenclave]), 10000, HashAlgorithmName.SHA256, 64);
            if (!CryptographicOperations.FixedTimeEquals(hash.AsSpan(0, 32), accessKey))
            {
                record.Tries[mr] = --left;
                store.Save(account);
                return new RestoreResponse { Status = RestoreResponse.Types.Status.PinMismatch, Tries = (uint)left };
            }
            // iv|密文|tag（SvrSecret.Unwrap 用 encryption key 解开）：会话消息去掉开头的 0
            return new RestoreResponse
            {
                Status = RestoreResponse.Types.Status.Ok,
                Data = ByteString.CopyFrom(Seal(hash[32..], Encoding.ASCII.GetBytes(record.AccountEntropyPool)).AsSpan(1)),
                Tries = (uint)left,
            };
        }
    }

    /// <summary>0|nonce12|AES-256-GCM|tag16（signal_ffi 替身的 SVR2 会话消息）。</summary>
    private static byte[] Seal(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        return [0, .. nonce, .. cipher, .. tag];
    }

    private static byte[] Open(byte[] key, byte[] message)
    {
        if (message.Length < 29 || message[0] != 0) throw new CryptographicException("bad SVR2 message");
        var plain = new byte[message.Length - 29];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(message.AsSpan(1, 12), message.AsSpan(13, plain.Length), message.AsSpan(13 + plain.Length), plain);
        return plain;
    }

    private static Task SendAsync(WebSocket ws, byte[] data, CancellationToken ct) =>
        ws.SendAsync(data, WebSocketMessageType.Binary, true, ct);

    private static async Task<byte[]> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        using var frame = new MemoryStream();
        var buffer = new byte[4096];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed");
            frame.Write(buffer, 0, r.Count);
        }
        while (!r.EndOfMessage);
        return frame.ToArray();
    }
}
