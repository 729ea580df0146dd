// 替身（stand-in）：关联新设备时主手机的一侧。
//   PUT /v1/provisioning/{address}（账号认证，正文 {"body": base64(ProvisionEnvelope)}）：真主手机的路由，转给等着的新设备。
//   POST /stand-in/provision（替身自己的路由，给运行或测试扮演扫码的主手机）：正文
//     {"link": "sgnl://linkdevice?uuid=...&pub_key=...", "number": "+...", "password": 设备 1 的密码（号码已由客户端注册时）,
//      "aciIdentityKeyPrivate" / "pniIdentityKeyPrivate" / "profileKey": base64, "accountEntropyPool"（号码已由客户端注册时，主手机要交出的密钥）}
//     号码还没注册：替身的主手机注册它（设备 1 由替身扮演，身份密钥、预密钥、资料密钥与 AEP 都由替身生成并保存），
//     之后对这个号码的再次关联沿用这些密钥。回答 {aci, pni, number}。
// 关联消息的加密（新设备用自己的 X25519 私钥解开）：
//   新设备的公钥 P = QR 里 pub_key（base64，0x05|32 字节）；主手机取临时密钥 e，
//   s = X25519(e, P)；k = HKDF-SHA256(ikm s, salt 空, info "TextSecure Provisioning Message", 64 字节)：前 32 = AES 密钥，后 32 = MAC 密钥；
//   body = 0x01|iv16|AES-256-CBC-PKCS7(AES 密钥, iv, ProvisionMessage)|HMAC-SHA256(MAC 密钥, 0x01|iv|密文)；
//   ProvisionEnvelope = {publicKey: 0x05|e 的公钥, body}。私钥一律 32 字节原样，公钥 33 字节（0x05 前缀）。
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Google.Protobuf;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Net.Provisioning;
using SignalCpf.Net.WebSocket;

namespace SignalServer;

public static class ProvisioningRoutes
{
    private static readonly byte[] Info = "TextSecure Provisioning Message"u8.ToArray();

    public static void Map(WebApplication app, SignalStore store, ChatSockets sockets)
    {
        app.MapPut("/v1/provisioning/{address}", async (HttpRequest http, string address, ProvisioningBody req) =>
        {
            lock (store.Gate)
                if (Auth.Device(store, http) is null) return Results.Unauthorized();
            ProvisionEnvelope envelope;
            try { envelope = ProvisionEnvelope.Parser.ParseFrom(Convert.FromBase64String(req.Body ?? "")); }
            catch (Exception ex) when (ex is FormatException or InvalidProtocolBufferException) { return Results.StatusCode(422); }
            return await sockets.ProvisionAsync(address, envelope) ? Results.NoContent() : Results.NotFound();
        });

        app.MapPost("/stand-in/provision", async (StandInProvisionRequest req) =>
        {
            var query = Uri.TryCreate(req.Link, UriKind.Absolute, out var link) ? HttpUtility.ParseQueryString(link.Query) : null;
            var address = query?["uuid"];
            byte[] secondaryKey;
            // 查询串里没编码的 '+' 被读成空格；base64url 也认
            var pubKey = (query?["pub_key"] ?? "").Replace(' ', '+').Replace('-', '+').Replace('_', '/');
            try { secondaryKey = Convert.FromBase64String(pubKey.PadRight((pubKey.Length + 3) / 4 * 4, '=')); }
            catch (FormatException) { return Results.BadRequest("bad pub_key"); }
            if (string.IsNullOrEmpty(address) || secondaryKey.Length != 33) return Results.BadRequest("link needs uuid and pub_key");
            if (string.IsNullOrWhiteSpace(req.Number) || !req.Number.StartsWith('+')) return Results.BadRequest("number");

            ProvisionMessage message;
            lock (store.Gate)
            {
                var account = store.ByNumber(req.Number) ?? RegisterPhone(store, req.Number);
                if (account.Phone is { } phone)
                    message = Message(account, phone.AciIdentityPrivateKey, phone.PniIdentityPrivateKey, phone.ProfileKey, phone.AccountEntropyPool);
                else if (account.Device(1) is { } primary && primary.CheckPassword(req.Password ?? "")
                         && req.AciIdentityKeyPrivate is not null && req.PniIdentityKeyPrivate is not null)
                    message = Message(account, req.AciIdentityKeyPrivate, req.PniIdentityKeyPrivate, req.ProfileKey, req.AccountEntropyPool);
                else
                    return Results.Json(new { error = "this number was registered by a client: give its device 1 password and identity private keys" }, statusCode: 403);
                message.ProvisioningCode = AccountRoutes.NewLinkCode(store, account);
            }
            var envelope = Encrypt(secondaryKey, message.ToByteArray());
            if (!await sockets.ProvisionAsync(address, envelope)) return Results.NotFound();
            return Results.Json(new { aci = message.Aci, pni = message.Pni, number = message.Number });
        });
    }

    public sealed class ProvisioningBody
    {
        public string? Body { get; set; }
    }

    public sealed class StandInProvisionRequest
    {
        public string? Link { get; set; }
        public string Number { get; set; } = "";
        public string? Password { get; set; }
        public string? AciIdentityKeyPrivate { get; set; }
        public string? PniIdentityKeyPrivate { get; set; }
        public string? ProfileKey { get; set; }
        public string? AccountEntropyPool { get; set; }
    }

    private static ProvisionMessage Message(Account account, string aciPrivate, string pniPrivate, string? profileKey, string? aep)
    {
        // The user agent and read-receipt flag are fixed values here, where a real primary phone
        // fills them from its own client and settings.
        var message = new ProvisionMessage
        {
            Aci = account.Aci,
            Pni = account.Pni,
            Number = account.Number,
            AciIdentityKeyPublic = ByteString.FromBase64(account.AciIdentityKey),
            AciIdentityKeyPrivate = ByteString.FromBase64(aciPrivate),
            PniIdentityKeyPublic = ByteString.FromBase64(account.PniIdentityKey),
            PniIdentityKeyPrivate = ByteString.FromBase64(pniPrivate),
            UserAgent = "Signal stand-in phone",
            ReadReceipts = true,
            ProvisioningVersion = 1,
        };
        if (profileKey is not null) message.ProfileKey = ByteString.FromBase64(profileKey);
        if (aep is not null)
        {
            message.AccountEntropyPool = aep;
            message.MasterKey = ByteString.CopyFrom(AccountEntropyPool.DeriveMasterKey(aep));
        }
        return message;
    }

    /// <summary>替身的主手机注册号码：设备 1 的密钥都由替身生成与保存（给它的消息只排队）。调用方持有 store.Gate。</summary>
    private static Account RegisterPhone(SignalStore store, string number)
    {
        var aciPrivate = Curve25519.GenerateKeyPair().PrivateKey;
        var pniPrivate = Curve25519.GenerateKeyPair().PrivateKey;
        var profileKey = RandomNumberGenerator.GetBytes(32);
        var aep = NewAccountEntropyPool();
        var account = new Account
        {
            Number = number,
            Aci = AccountRoutes.NewId(),
            Pni = AccountRoutes.NewId(),
            AciIdentityKey = Convert.ToBase64String(StandInCrypto.PublicOf(aciPrivate)),
            PniIdentityKey = Convert.ToBase64String(StandInCrypto.PublicOf(pniPrivate)),
            UnidentifiedAccessKey = Convert.ToBase64String(HMACSHA256.HashData(profileKey, "AccessKey"u8.ToArray())[..16]),
            Phone = new StandInPhone
            {
                AciIdentityPrivateKey = Convert.ToBase64String(aciPrivate),
                PniIdentityPrivateKey = Convert.ToBase64String(pniPrivate),
                ProfileKey = Convert.ToBase64String(profileKey),
                AccountEntropyPool = aep,
            },
        };
        var device = new Device
        {
            Id = 1,
            Name = "stand-in phone",
            RegistrationId = RandomNumberGenerator.GetInt32(1, 16381),
            PniRegistrationId = RandomNumberGenerator.GetInt32(1, 16381),
            Created = AccountRoutes.Now(),
            LastSeen = AccountRoutes.Now(),
            AciKeys = PhoneKeys(aciPrivate),
            PniKeys = PhoneKeys(pniPrivate),
        };
        device.SetPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)));
        account.Devices.Add(device);
        store.Save(account);
        StorageRoutes.CreateForPhone(store, account, aep);
        return account;
    }

    public static string NewAccountEntropyPool()
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        return new string(Enumerable.Range(0, AccountEntropyPool.Length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    }

    /// <summary>主手机的签名预密钥与最后手段的 Kyber 预密钥（signal_ffi 替身里 Kyber 也是 X25519），身份密钥签名。</summary>
    private static DeviceKeys PhoneKeys(byte[] identityPrivate)
    {
        var identity = StandInCrypto.PublicOf(identityPrivate);
        string Signed(byte[] pub) => Convert.ToBase64String(StandInCrypto.Sign(identity, pub));
        var signed = StandInCrypto.PublicOf(Curve25519.GenerateKeyPair().PrivateKey);
        var kyber = StandInCrypto.PublicOf(Curve25519.GenerateKeyPair().PrivateKey);
        return new DeviceKeys
        {
            SignedPreKey = new SignedPreKeyEntity { KeyId = 1, PublicKey = Convert.ToBase64String(signed), Signature = Signed(signed) },
            PqLastResortPreKey = new KyberPreKeyEntity { KeyId = 2, PublicKey = Convert.ToBase64String(kyber), Signature = Signed(kyber) },
        };
    }

    /// <summary>按文件顶部的构造加密关联消息。</summary>
    public static ProvisionEnvelope Encrypt(byte[] secondaryPublicKey, byte[] plaintext)
    {
        var ephemeral = Curve25519.GenerateKeyPair();
        var shared = Curve25519.CalculateAgreement(secondaryPublicKey, ephemeral.PrivateKey);
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, [], Info);
        using var aes = Aes.Create();
        aes.Key = keys[..32];
        var iv = RandomNumberGenerator.GetBytes(16);
        byte[] body = [0x01, .. iv, .. aes.EncryptCbc(plaintext, iv, PaddingMode.PKCS7)];
        body = [.. body, .. HMACSHA256.HashData(keys[32..], body)];
        return new ProvisionEnvelope
        {
            PublicKey = ByteString.CopyFrom([Curve25519KeyPair.DjbType, .. ephemeral.PublicKeyRaw]),
            Body = ByteString.CopyFrom(body),
        };
    }
}
