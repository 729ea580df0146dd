/*
 * Implements one-to-one sessions, sealed-sender envelopes and group sender keys over X25519,
 * HKDF-SHA256, AES-256-CTR and HMAC. Each session, pre-key and sender-key record is a fixed-layout
 * big-endian byte array kept in an IMessageStore. Key generation writes pre-key records that the
 * pre-key decrypt path later reads back at fixed offsets. Processing a remote bundle creates a
 * pending initiator session, and EncryptMessageAsync prefixes each message with a pre-key header
 * until a reply has been decrypted. Sealing wraps an already encrypted message under the
 * recipient's stored identity key, and unsealing hands the inner message back to the whisper,
 * pre-key or sender-key decryptor. Most public entry points go through one non-reentrant
 * semaphore, so private helpers called from inside a locked body must not lock again.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc7748;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.LibSignal;

/// <summary>
/// signal_ffi 加载不了时的协议实现：与 stubs/libsignal 的会话 / 密封发送者 / 发送者密钥构造逐字节相同
/// （X25519 + HKDF-SHA256 + AES-256-CTR + HMAC，格式见 signal_ffi.c 顶部），状态存在同一 IMessageStore 里，
/// 所以两边互相解得开对方的消息。
/// </summary>
public sealed class ManagedSignalProtocol : ISignalProtocolService, IGroupSenderKeyProtocol
{
    /// <summary>
    /// Marks an absent one-time or Kyber pre-key in session records and in pre-key message headers,
    /// where it appears as four 0xFF bytes.
    /// </summary>
    private const uint NoId = uint.MaxValue;
    /// <summary>
    /// HKDF salt used by every derivation in Kdf; a peer deriving with a different salt gets
    /// different chains, sealing keys and sender-key message keys.
    /// </summary>
    private static readonly byte[] Salt = "signal_ffi stand-in"u8.ToArray();

    private readonly IMessageStore _store;
    private readonly AccountCredentials _credentials;
    /// <summary>
    /// One permit and not reentrant: a locked body that awaited another LockedAsync call would wait
    /// on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ManagedSignalProtocol(IMessageStore store, AccountCredentials credentials)
    {
        _store = store;
        _credentials = credentials;
    }

    public bool UsesNativeFfi => false;

    /// <summary>
    /// The upper bound is exclusive, so ids fall in 1..16380.
    /// </summary>
    public int GenerateRegistrationId() => RandomNumberGenerator.GetInt32(1, 16381);

    public async Task<GeneratedDeviceKeys> GenerateDeviceKeysAsync(AccountCredentials credentials, bool enablePq, CancellationToken ct = default)
    {
        // 关联的设备沿用账号的身份密钥（凭据里已有时）
        var identityPrivate = credentials.AciIdentityPrivateKey is { Length: 32 } kept ? kept : RandomNumberGenerator.GetBytes(32);
        var identity = PublicOf(identityPrivate);
        // Writes into the credentials argument; LocalPrivate and LocalPublic later read the key
        // from the constructor's _credentials, not from this parameter.
        credentials.AciIdentityPrivateKey = identityPrivate;
        credentials.AciIdentityPublicKey = identity;
        credentials.RegistrationId = GenerateRegistrationId();

        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Signed pre-key ids are drawn from 1..0xFFFFFE; the timestamp is milliseconds since the
        // Unix epoch.
        var signed = await SaveSignedKeyAsync(identity, (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF), now, _store.SaveSignedPreKeyAsync, ct);
        // With PQ enabled, the Kyber pre-key is an X25519 key stored in the signed pre-key layout,
        // so DecryptPreKeyAsync reads its private half at the same offset, 46.
        var kyber = enablePq
            ? await SaveSignedKeyAsync(identity, (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF), now, _store.SaveKyberPreKeyAsync, ct)
            : null;

        var preKeys = new List<PreKeyEntity>();
        // The bound leaves room for 100 consecutive ids below 0xFFFFFF; for example, firstId 500
        // yields ids 500 through 599.
        var firstId = (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF - 100);
        for (uint id = firstId; id < firstId + 100; id++)
        {
            var priv = RandomNumberGenerator.GetBytes(32);
            var pub = PublicOf(priv);
            // Layout is 0|id|pub33|priv32, which puts the private key at offset 1+4+33 = 38, the
            // offset DecryptPreKeyAsync passes to PrivateOf.
            await _store.SavePreKeyAsync(id, new Writer().U8(0).U32(id).Bytes(pub).Bytes(priv).ToArray(), ct);
            preKeys.Add(new PreKeyEntity { KeyId = id, PublicKey = Convert.ToBase64String(pub) });
        }

        // Only public keys and signatures leave this method; the private halves stay in the stored
        // records.
        return new GeneratedDeviceKeys(
            identity,
            credentials.RegistrationId,
            new SignedPreKeyEntity { KeyId = signed.KeyId, PublicKey = signed.PublicKey, Signature = signed.Signature },
            kyber is null ? null : new KyberPreKeyEntity { KeyId = kyber.KeyId, PublicKey = kyber.PublicKey, Signature = kyber.Signature },
            preKeys);
    }

    // SignedPreKeyRecord / KyberPreKeyRecord = 0|id|timestamp u64|pub33|priv32|签名64
    private static async Task<SignedPreKeyEntity> SaveSignedKeyAsync(byte[] identity, uint id, ulong now,
        Func<uint, byte[], CancellationToken, Task> save, CancellationToken ct)
    {
        var priv = RandomNumberGenerator.GetBytes(32);
        var pub = PublicOf(priv);
        // Signed under the identity public key through Sign; the peer's Verify recomputes it from
        // the bundle's identity key.
        var signature = Sign(identity, pub);
        // The private key starts at 1+4+8+33 = 46, the offset used when signed and Kyber pre-keys
        // are loaded.
        await save(id, new Writer().U8(0).U32(id).U64(now).Bytes(pub).Bytes(priv).Bytes(signature).ToArray(), ct);
        return new SignedPreKeyEntity { KeyId = id, PublicKey = Convert.ToBase64String(pub), Signature = Convert.ToBase64String(signature) };
    }

    public Task ProcessPreKeyBundleAsync(string recipientServiceId, int deviceId, RemotePreKeyBundle bundle, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            var identity = bundle.IdentityKey;
            // Both signatures are checked before anything is stored, so a rejected bundle leaves
            // no identity or session behind.
            if (!Verify(identity, bundle.SignedPreKeyPublic, bundle.SignedPreKeySignature))
                throw new CryptographicException("signed pre-key signature invalid");
            // The Kyber checks run only when the bundle carries a Kyber id; its public key and
            // signature are then assumed non-null.
            if (bundle.KyberPreKeyId is not null && !Verify(identity, bundle.KyberPreKeyPublic!, bundle.KyberPreKeySignature!))
                throw new CryptographicException("kyber pre-key signature invalid");

            // A fresh ephemeral base key; only its public half is kept in the session, and it is
            // repeated in every pre-key message header.
            var e = RandomNumberGenerator.GetBytes(32);
            var session = new Session
            {
                Reg = (uint)bundle.RegistrationId, Identity = identity, Base = PublicOf(e), Pending = true,
                Pre = bundle.PreKeyId ?? NoId, Spk = bundle.SignedPreKeyId, Kyber = bundle.KyberPreKeyId ?? NoId,
            };
            // The DH order is local identity with signed pre-key, base with peer identity, base
            // with signed pre-key, then the optional one-time and Kyber terms. DecryptPreKeyAsync
            // computes the same values in the same order from the other private halves, and any
            // reordering or dropped term gives the two sides different chains.
            var secret = new Writer().Bytes(Dh(LocalPrivate(), bundle.SignedPreKeyPublic)).Bytes(Dh(e, identity)).Bytes(Dh(e, bundle.SignedPreKeyPublic));
            if (bundle.PreKeyId is not null) secret.Bytes(Dh(e, bundle.PreKeyPublic!));
            if (bundle.KyberPreKeyId is not null) secret.Bytes(Dh(e, bundle.KyberPreKeyPublic!));
            // The initiator takes the first 32 derived bytes as its sending chain.
            session.DeriveChains(secret.ToArray(), initiator: true);

            // The stored peer identity is what SealAsync later loads as the recipient key.
            await _store.SaveIdentityAsync(recipientServiceId, identity, ct);
            await _store.SaveSessionAsync(Address(recipientServiceId, deviceId), session.ToArray(), ct);
            // The return value exists only to fit LockedAsync's generic signature.
            return 0;
        }, ct);

    public async Task<EncryptedPayload> EncryptAsync(string recipientServiceId, int deviceId, byte[] plaintext, CancellationToken ct = default)
    {
        // Type 3 (pre-key) maps to a pre-key bundle envelope; any other type maps to a plain
        // ciphertext envelope.
        var (type, body, reg) = await LockedAsync(() => EncryptMessageAsync(recipientServiceId, deviceId, plaintext, ct), ct);
        return new EncryptedPayload(type == SignalCiphertextMessageType.PreKey ? SignalEnvelopeType.PreKeyBundle : SignalEnvelopeType.Ciphertext, body, reg);
    }

    public Task<EncryptedPayload> EncryptAsync(string recipientServiceId, int deviceId, byte[] plaintext, byte[] senderCertificate,
        CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            // Calls the unlocked helper directly, because this body already holds the semaphore.
            var (type, body, reg) = await EncryptMessageAsync(recipientServiceId, deviceId, plaintext, ct);
            var sealedBody = await SealAsync(recipientServiceId, senderCertificate, type, body, [], ct);
            return new EncryptedPayload(SignalEnvelopeType.UnidentifiedSender, sealedBody, reg);
        }, ct);

    // 返回 CiphertextMessageType（2 Whisper、3 PreKey）、消息字节与对方注册号
    private async Task<(int Type, byte[] Body, int Reg)> EncryptMessageAsync(string serviceId, int deviceId, byte[] plaintext, CancellationToken ct)
    {
        var address = Address(serviceId, deviceId);
        var session = Session.Read(await _store.LoadSessionAsync(address, ct))
            ?? throw new InvalidOperationException("no session for " + address);
        var w = new Writer();
        var localPub = LocalPublic();
        // While the session is pending, each outgoing message repeats the 17-byte id header plus
        // the base key and local identity (83 bytes in all), so the responder can build the
        // session from whichever message arrives first.
        if (session.Pending)
        {
            w.U8(0).U32((uint)_credentials.RegistrationId).U32(session.Pre).U32(session.Spk).U32(session.Kyber)
                .Bytes(session.Base).Bytes(localPub);
        }

        // EncryptWhisper advances the counter, so the session is saved after every send; otherwise
        // the next message would derive the same keys.
        w.Bytes(session.EncryptWhisper(localPub, plaintext));
        await _store.SaveSessionAsync(address, session.ToArray(), ct);
        return (session.Pending ? SignalCiphertextMessageType.PreKey : SignalCiphertextMessageType.Whisper, w.ToArray(), (int)session.Reg);
    }

    /// <summary>
    /// Sealed-sender envelopes ignore the sender arguments and report the sender named in the
    /// certificate.
    /// </summary>
    public Task<DecryptResult> DecryptAsync(string senderServiceId, int senderDeviceId, int envelopeType, byte[] ciphertext,
        CancellationToken ct = default)
        => LockedAsync(async () => envelopeType switch
        {
            SignalEnvelopeType.Ciphertext => new DecryptResult(await DecryptWhisperAsync(senderServiceId, senderDeviceId, ciphertext, ct), senderServiceId, senderDeviceId),
            SignalEnvelopeType.PreKeyBundle => new DecryptResult(await DecryptPreKeyAsync(senderServiceId, senderDeviceId, ciphertext, ct), senderServiceId, senderDeviceId),
            SignalEnvelopeType.UnidentifiedSender => await UnsealAsync(ciphertext, ct),
            SignalEnvelopeType.SenderKey => new DecryptResult(await GroupDecryptAsync(senderServiceId, senderDeviceId, ciphertext, ct), senderServiceId, senderDeviceId),
            _ => throw new NotSupportedException("envelope type " + envelopeType),
        }, ct);

    private async Task<byte[]> DecryptWhisperAsync(string serviceId, int deviceId, byte[] message, CancellationToken ct)
    {
        var address = Address(serviceId, deviceId);
        var session = Session.Read(await _store.LoadSessionAsync(address, ct))
            ?? throw new InvalidOperationException("no session for " + address);
        // A decrypted reply shows the peer has built the session, so the initiator stops sending
        // pre-key headers. The session is saved only on that transition, because decryption alone
        // does not change the record.
        var plaintext = session.DecryptWhisper(LocalPublic(), message);
        if (session.Pending)
        {
            session.Pending = false;
            await _store.SaveSessionAsync(address, session.ToArray(), ct);
        }

        return plaintext;
    }

    // PreKey 消息 = 0|reg|preId|spkId|kyberId|baseKey33|identity33|whisper
    private async Task<byte[]> DecryptPreKeyAsync(string serviceId, int deviceId, byte[] message, CancellationToken ct)
    {
        // 83 bytes cover the version byte, four u32 fields and two 33-byte keys; the whisper body
        // follows them.
        if (message.Length < 83 || message[0] != 0)
            throw new CryptographicException("bad pre-key message");
        var reg = BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(1));
        var preId = BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(5));
        var spkId = BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(9));
        var kyberId = BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(13));
        var baseKey = message[17..50];
        var identity = message[50..83];
        var whisper = message[83..];

        var address = Address(serviceId, deviceId);
        var existing = Session.Read(await _store.LoadSessionAsync(address, ct));
        // A repeated pre-key message with the same base key and identity reuses the stored
        // session. The one-time pre-key was removed after the first message, so deriving again
        // would fail with "pre-key not found".
        if (existing is not null && existing.Base.AsSpan().SequenceEqual(baseKey) && existing.Identity.AsSpan().SequenceEqual(identity))
            return existing.DecryptWhisper(LocalPublic(), whisper);

        // Offsets 46 and 38 match the signed and one-time pre-key layouts written during key
        // generation.
        var spk = PrivateOf(await _store.LoadSignedPreKeyAsync(spkId, ct), 46);
        // These are the initiator's DH values from ProcessPreKeyBundleAsync, computed here with
        // the other side's private keys in the same order.
        var secret = new Writer().Bytes(Dh(spk, identity)).Bytes(Dh(LocalPrivate(), baseKey)).Bytes(Dh(spk, baseKey));
        if (preId != NoId) secret.Bytes(Dh(PrivateOf(await _store.LoadPreKeyAsync(preId, ct), 38), baseKey));
        if (kyberId != NoId) secret.Bytes(Dh(PrivateOf(await _store.LoadKyberPreKeyAsync(kyberId, ct), 46), baseKey));
        // The responder session is never pending and carries no pre-key ids, so its replies go out
        // as plain whisper messages.
        var session = new Session { Reg = reg, Identity = identity, Base = baseKey, Pre = NoId, Spk = NoId, Kyber = NoId };
        session.DeriveChains(secret.ToArray(), initiator: false);

        // Decryption runs before any store write, so a message that fails authentication leaves
        // the identity, session and pre-keys unchanged.
        var plaintext = session.DecryptWhisper(LocalPublic(), whisper);
        await _store.SaveIdentityAsync(serviceId, identity, ct);
        await _store.SaveSessionAsync(address, session.ToArray(), ct);
        // The one-time pre-key is deleted only after a successful decrypt.
        if (preId != NoId)
            await _store.RemovePreKeyAsync(preId, ct);
        // Kyber 预密钥只有最后手段那一把：用过后留着（同 signal_ffi 的 mark_used 回调）
        return plaintext;
    }

    /// <summary>
    /// Returns the 32 bytes starting at offset; a missing, empty or too short record throws.
    /// </summary>
    private static byte[] PrivateOf(byte[]? record, int offset)
        => record is { Length: > 0 } && record.Length >= offset + 32
            ? record[offset..(offset + 32)]
            : throw new CryptographicException("pre-key not found");

    // ---- 密封发送者 ------------------------------------------------------------

    private async Task<byte[]> SealAsync(string recipientServiceId, byte[] certificate, int type, byte[] message, byte[] groupId,
        CancellationToken ct)
    {
        // Requires the identity saved during session setup; without it, sealing fails.
        var recipient = await _store.LoadIdentityAsync(recipientServiceId, ct);
        if (recipient is not { Length: 33 })
            throw new CryptographicException("no identity key for the recipient");
        var eph = RandomNumberGenerator.GetBytes(32);
        var ephPub = PublicOf(eph);
        // Inner layout is certLen u32|cert|type u8|groupLen u16|group|msgLen u32|msg, followed by
        // a 32-byte static MAC.
        var inner = new Writer().U32((uint)certificate.Length).Bytes(certificate).U8((byte)type)
            .U16((ushort)groupId.Length).Bytes(groupId).U32((uint)message.Length).Bytes(message).ToArray();
        // Keyed by a DH between the sender and recipient identities and bound to this ephemeral
        // key, so the recipient can check that the sender holds the certificate's identity private
        // key.
        var staticKey = Kdf(Dh(LocalPrivate(), recipient), "SealedSenderStatic", ephPub, 32);
        inner = [.. inner, .. HMACSHA256.HashData(staticKey, inner)];

        // The 80 bytes split into an AES key [0,32), a MAC key [32,64) and a 16-byte counter IV
        // [64,80).
        var k = Kdf(Dh(eph, recipient), "SealedSender", [.. ephPub, .. recipient], 80);
        // Outer layout is 0|ephemeral public 33|ciphertext|HMAC32; the MAC also covers the version
        // byte and the ephemeral key.
        var body = new Writer().U8(0).Bytes(ephPub).Bytes(AesCtr(k[..32], k[64..], inner)).ToArray();
        return [.. body, .. HMACSHA256.HashData(k[32..64], body)];
    }

    private async Task<DecryptResult> UnsealAsync(byte[] ciphertext, CancellationToken ct)
    {
        // 66 bytes is the version byte, the 33-byte ephemeral key and the 32-byte MAC, which is
        // the size of an empty ciphertext.
        if (ciphertext.Length < 66 || ciphertext[0] != 0)
            throw new CryptographicException("bad sealed sender message");
        var priv = LocalPrivate();
        var ephPub = ciphertext[1..34];
        var k = Kdf(Dh(priv, ephPub), "SealedSender", [.. ephPub, .. LocalPublic()], 80);
        // The outer MAC is checked over everything except its own last 32 bytes, before any
        // decryption.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(k[32..64], ciphertext.AsSpan(0, ciphertext.Length - 32)),
                ciphertext.AsSpan(ciphertext.Length - 32)))
            throw new CryptographicException("sealed sender authentication failed");
        var inner = AesCtr(k[..32], k[64..], ciphertext.AsSpan(34, ciphertext.Length - 66));

        var r = new Reader(inner);
        var certificate = r.Bytes((int)r.U32());
        var type = r.U8();
        // Reads the group id only to skip past it; the value is discarded.
        r.Bytes(r.U16());
        var message = r.Bytes((int)r.U32());
        // The static MAC covers every inner byte before it, which is what SealAsync hashed.
        var signedLength = r.Position;
        var staticMac = r.Bytes(32);
        r.End();

        // The certificate's signature and expiry are checked before its identity key is used.
        var (name, device, identity) = ReadCertificate(certificate);
        var staticKey = Kdf(Dh(priv, identity), "SealedSenderStatic", ephPub, 32);
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(staticKey, inner.AsSpan(0, signedLength)), staticMac))
            throw new CryptographicException("sender does not hold the certificate's identity key");

        // The inner message is decrypted with the session or sender key stored under the
        // certificate's name and device.
        var plaintext = type switch
        {
            SignalCiphertextMessageType.Whisper => await DecryptWhisperAsync(name, device, message, ct),
            SignalCiphertextMessageType.PreKey => await DecryptPreKeyAsync(name, device, message, ct),
            SignalCiphertextMessageType.SenderKey => await GroupDecryptAsync(name, device, message, ct),
            _ => throw new CryptographicException("unknown sealed message type"),
        };
        return new DecryptResult(plaintext, name, device);
    }

    // SenderCertificate = 0|expires u64(ms)|device u32|identity33|nameLen u16|name|signer33|签名64
    private static (string Name, int Device, byte[] Identity) ReadCertificate(byte[] certificate)
    {
        var r = new Reader(certificate);
        if (r.U8() != 0)
            throw new CryptographicException("bad sender certificate");
        var expires = r.U64();
        var device = r.U32();
        var identity = r.Bytes(33);
        var name = Encoding.UTF8.GetString(r.Bytes(r.U16()));
        var signer = r.Bytes(33);
        var signedLength = r.Position;
        var signature = r.Bytes(64);
        r.End();
        // The signature covers every certificate byte up to and including the signer key.
        if (!Verify(signer, certificate[..signedLength], signature))
            throw new CryptographicException("sender certificate signature invalid");
        // Expiry is in Unix milliseconds; a certificate whose expiry equals the current time
        // already counts as expired.
        if (expires <= (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new CryptographicException("sender certificate expired");
        return (name, (int)device, identity);
    }

    // ---- 发送者密钥（群） ----------------------------------------------------------
    // SenderKeyRecord = 0|chainId|iteration|chainKey32|signingKey33；SKDM = 0|distId16|chainId|iteration|chainKey32|signingKey33

    public Task<byte[]> CreateDistributionMessageAsync(byte[] distributionId, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            // This account's own sender key is stored under its own address.
            var address = Address(_credentials.Aci, _credentials.DeviceId);
            var record = await _store.LoadSenderKeyAsync(address, distributionId, ct);
            // If the record is missing or has the wrong size, a new one is created: a random
            // 4-byte chain id, iteration 0, a random chain key, and a signing key derived from a
            // discarded random private key. An existing record is reused, so repeated calls hand
            // out the same chain.
            if (record is not { Length: 74 })
            {
                record = new Writer().U8(0).Bytes(RandomNumberGenerator.GetBytes(4)).U32(0)
                    .Bytes(RandomNumberGenerator.GetBytes(32)).Bytes(PublicOf(RandomNumberGenerator.GetBytes(32))).ToArray();
                await _store.SaveSenderKeyAsync(address, distributionId, record, ct);
            }

            // 1 + 16 + 73 = 90 bytes, the only size ProcessDistributionMessageAsync accepts.
            return new Writer().U8(0).Bytes(distributionId).Bytes(record[1..]).ToArray();
        }, ct);

    public Task ProcessDistributionMessageAsync(string senderServiceId, int senderDeviceId, byte[] serializedSkdm, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            if (serializedSkdm.Length != 90 || serializedSkdm[0] != 0)
                throw new CryptographicException("bad sender key distribution message");
            // Stored under the sender's address and the 16-byte distribution id; the leading 0
            // rebuilds the 74-byte record layout.
            await _store.SaveSenderKeyAsync(Address(senderServiceId, senderDeviceId), serializedSkdm[1..17],
                [0, .. serializedSkdm[17..]], ct);
            return 0;
        }, ct);

    // SenderKeyMessage = 0|distId16|chainId|iteration|AES-CTR 密文|签名64；aes|iv = kdf(chainKey, "SenderKeyMessage"|iteration, 48)
    public Task<byte[]> EncryptGroupMessageAsync(byte[] distributionId, byte[] plaintext, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            var address = Address(_credentials.Aci, _credentials.DeviceId);
            var record = await _store.LoadSenderKeyAsync(address, distributionId, ct);
            if (record is not { Length: 74 })
                throw new InvalidOperationException("no sender key for this distribution");
            // Message keys come from the fixed chain key plus the current iteration bytes [5..9];
            // only the iteration ever changes.
            var k = Kdf(record[9..41], "SenderKeyMessage", record[5..9], 48);
            var message = new Writer().U8(0).Bytes(distributionId).Bytes(record[1..9]).Bytes(AesCtr(k[..32], k[32..], plaintext)).ToArray();
            // The signature covers the header and the ciphertext.
            message = [.. message, .. Sign(record[41..74], message)];
            // Raises the stored iteration by one after each message, for example from 7 to 8, so
            // the next message derives different keys.
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(5), BinaryPrimitives.ReadUInt32BigEndian(record.AsSpan(5)) + 1);
            await _store.SaveSenderKeyAsync(address, distributionId, record, ct);
            return message;
        }, ct);

    private async Task<byte[]> GroupDecryptAsync(string serviceId, int deviceId, byte[] message, CancellationToken ct)
    {
        // 89 bytes is the version byte, the 16-byte distribution id, the chain id, the iteration
        // and the 64-byte signature.
        if (message.Length < 89 || message[0] != 0)
            throw new CryptographicException("bad sender key message");
        var record = await _store.LoadSenderKeyAsync(Address(serviceId, deviceId), message[1..17], ct);
        if (record is not { Length: 74 })
            throw new InvalidOperationException("no sender key for this distribution");
        // The chain id must match the stored record, so a sender that regenerated its key must
        // send a new distribution message first.
        if (!record.AsSpan(1, 4).SequenceEqual(message.AsSpan(17, 4)))
            throw new CryptographicException("unknown sender key chain");
        if (!Verify(record[41..74], message[..^64], message[^64..]))
            throw new CryptographicException("sender key message signature invalid");
        // The iteration is taken from the message itself, so messages decrypt in any order of
        // arrival.
        var k = Kdf(record[9..41], "SenderKeyMessage", message[21..25], 48);
        // The ciphertext lies between the 25-byte header and the 64-byte signature.
        return AesCtr(k[..32], k[32..], message.AsSpan(25, message.Length - 89));
    }

    public Task<EncryptedPayload> SealSenderKeyAsync(string recipientServiceId, int deviceId, byte[] senderKeyMessage,
        byte[] senderCertificate, byte[]? groupId = null, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            // The session supplies only the registration id, which is 0 when there is none;
            // sealing itself depends on the stored identity.
            var session = Session.Read(await _store.LoadSessionAsync(Address(recipientServiceId, deviceId), ct));
            var body = await SealAsync(recipientServiceId, senderCertificate, SignalCiphertextMessageType.SenderKey, senderKeyMessage, groupId ?? [], ct);
            return new EncryptedPayload(SignalEnvelopeType.UnidentifiedSender, body, (int)(session?.Reg ?? 0));
        }, ct);

    /// <summary>多收件人密封消息 = 0|count u32|每人 nameLen u16|name|device u32|reg u32|len u32|密封消息。</summary>
    public async Task<byte[]> EncryptMultiRecipientSenderKeyAsync(IReadOnlyList<(string ServiceId, int DeviceId)> recipients,
        byte[] senderKeyMessage, byte[] senderCertificate, byte[]? groupId = null, CancellationToken ct = default)
    {
        // Each recipient is sealed through a separately locked call; this method holds no lock
        // between recipients.
        var w = new Writer().U8(0).U32((uint)recipients.Count);
        foreach (var (serviceId, deviceId) in recipients)
        {
            var payload = await SealSenderKeyAsync(serviceId, deviceId, senderKeyMessage, senderCertificate, groupId, ct);
            var name = Encoding.UTF8.GetBytes(serviceId);
            w.U16((ushort)name.Length).Bytes(name).U32((uint)deviceId).U32((uint)payload.RegistrationId)
                .U32((uint)payload.Ciphertext.Length).Bytes(payload.Ciphertext);
        }

        return w.ToArray();
    }

    // ---- 公共部分 ----------------------------------------------------------------

    private async Task<T> LockedAsync<T>(Func<Task<T>> body, CancellationToken ct)
    {
        // The wait honours cancellation; a cancelled wait throws before the try block, so Release
        // runs only after a successful wait.
        await _lock.WaitAsync(ct);
        try
        {
            return await body();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// For example, "abc" with device 2 gives "abc.2"; sessions and sender keys are keyed by this
    /// string.
    /// </summary>
    private static string Address(string serviceId, int deviceId) => serviceId + "." + deviceId;

    /// <summary>
    /// Every DH and whisper MAC depends on the account identity key, so protocol calls made before
    /// it exists throw.
    /// </summary>
    private byte[] LocalPrivate() => _credentials.AciIdentityPrivateKey is { Length: 32 } key
        ? key
        : throw new InvalidOperationException("no local identity key pair");

    private byte[] LocalPublic() => PublicOf(LocalPrivate());

    private static byte[] PublicOf(byte[] priv)
    {
        // Public keys are 33 bytes: a type byte followed by the 32-byte X25519 point. Dh rejects
        // any other form.
        var pub = new byte[33];
        pub[0] = Curve25519KeyPair.DjbType;
        X25519.ScalarMultBase(priv, 0, pub, 1);
        return pub;
    }

    private static byte[] Dh(byte[] priv, byte[] pub)
    {
        var shared = new byte[32];
        // Throws on a wrong length, a wrong type byte or a false result from the agreement.
        if (pub.Length != 33 || pub[0] != Curve25519KeyPair.DjbType || !X25519.CalculateAgreement(priv, 0, pub, 1, shared, 0))
            throw new CryptographicException("key agreement failed");
        return shared;
    }

    // 替身签名：HMAC-SHA512(公钥33, "signal_ffi stand-in signature"|消息)
    private static byte[] Sign(byte[] pub, byte[] message)
        => HMACSHA512.HashData(pub, (byte[])[.. "signal_ffi stand-in signature"u8, .. message]);

    /// <summary>
    /// The length check comes first, so FixedTimeEquals only compares spans of equal length.
    /// </summary>
    private static bool Verify(byte[] pub, byte[] message, byte[] signature)
        => signature.Length == 64 && CryptographicOperations.FixedTimeEquals(Sign(pub, message), signature);

    /// <summary>
    /// The info field is the ASCII label followed by extra; whisper keys, for example, use
    /// "MessageKeys" plus the 4-byte big-endian counter.
    /// </summary>
    private static byte[] Kdf(byte[] ikm, string label, byte[] extra, int length)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, Salt, [.. Encoding.ASCII.GetBytes(label), .. extra]);

    // AES-256-CTR，16 字节计数器整体按大端递增（同 OpenSSL）
    private static byte[] AesCtr(byte[] key, byte[] iv, ReadOnlySpan<byte> input)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // Cloned because the counter bytes are mutated in place.
        var counter = (byte[])iv.Clone();
        var block = new byte[16];
        var output = new byte[input.Length];
        for (var i = 0; i < input.Length; i += 16)
        {
            // Encrypting the counter block produces the keystream, so the same function both
            // encrypts and decrypts.
            aes.EncryptEcb(counter, block, PaddingMode.None);
            // The last block may be partial; a 20-byte input uses 16 keystream bytes, then 4.
            for (var j = 0; j < 16 && i + j < input.Length; j++)
                output[i + j] = (byte)(input[i + j] ^ block[j]);
            // Adds one starting at the last byte and carries leftward, so …00 FF becomes …01 00.
            for (var j = 15; j >= 0 && ++counter[j] == 0; j--)
            {
            }
        }

        return output;
    }

    /// <summary>SessionRecord(152) = 0|reg|identity33|baseKey33|pending u8|preId|spkId|kyberId|sendChain32|recvChain32|counter。</summary>
    private sealed class Session
    {
        public uint Reg;
        public byte[] Identity = [];
        public byte[] Base = [];
        public bool Pending;
        public uint Pre, Spk, Kyber, Counter;
        public byte[] Send = [], Recv = [];

        /// <summary>
        /// A null or empty record means there is no session; a record that is too short throws
        /// "truncated message".
        /// </summary>
        public static Session? Read(byte[]? record)
        {
            if (record is not { Length: > 0 })
                return null;
            var r = new Reader(record);
            if (r.U8() != 0)
                throw new CryptographicException("bad session record");
            return new Session
            {
                Reg = r.U32(), Identity = r.Bytes(33), Base = r.Bytes(33), Pending = r.U8() != 0,
                Pre = r.U32(), Spk = r.U32(), Kyber = r.U32(), Send = r.Bytes(32), Recv = r.Bytes(32), Counter = r.U32(),
            };
        }

        /// <summary>
        /// Field order must match Read exactly: 1+4+33+33+1+12+32+32+4 = 152 bytes.
        /// </summary>
        public byte[] ToArray() => new Writer().U8(0).U32(Reg).Bytes(Identity).Bytes(Base).U8((byte)(Pending ? 1 : 0))
            .U32(Pre).U32(Spk).U32(Kyber).Bytes(Send).Bytes(Recv).U32(Counter).ToArray();

        // 两条链 = kdf(各 DH 串接, "Session"|baseKey33, 64)：前 32 字节发起方→应答方
        public void DeriveChains(byte[] secret, bool initiator)
        {
            // Both sides know Base, so they derive the same 64 bytes; the roles swap the halves so
            // that each side's send chain is the other's receive chain.
            var c = Kdf(secret, "Session", Base, 64);
            Send = initiator ? c[..32] : c[32..];
            Recv = initiator ? c[32..] : c[..32];
        }

        // Whisper = 0|counter|AES-CTR 密文|HMAC(mac, 发方身份|收方身份|前面各字节)；aes|mac|iv = kdf(链, "MessageKeys"|counter, 80)
        public byte[] EncryptWhisper(byte[] localPub, byte[] plaintext)
        {
            // The counter is post-incremented, so the first message uses 0.
            var counter = new Writer().U32(Counter++).ToArray();
            var k = Kdf(Send, "MessageKeys", counter, 80);
            var body = new Writer().U8(0).Bytes(counter).Bytes(AesCtr(k[..32], k[64..], plaintext)).ToArray();
            // The MAC input puts the sender identity before the recipient identity; DecryptWhisper
            // rebuilds it as remote identity followed by local identity.
            return [.. body, .. HMACSHA256.HashData(k[32..64], (byte[])[.. localPub, .. Identity, .. body])];
        }

        public byte[] DecryptWhisper(byte[] localPub, byte[] message)
        {
            // 37 bytes is the version byte, the 4-byte counter and the 32-byte MAC.
            if (message.Length < 37 || message[0] != 0)
                throw new CryptographicException("bad whisper message");
            // The counter is read from the message and receive state is left unchanged, so any
            // counter value decrypts.
            var k = Kdf(Recv, "MessageKeys", message[1..5], 80);
            var expected = HMACSHA256.HashData(k[32..64], (byte[])[.. Identity, .. localPub, .. message[..^32]]);
            if (!CryptographicOperations.FixedTimeEquals(expected, message.AsSpan(message.Length - 32)))
                throw new CryptographicException("message authentication failed");
            return AesCtr(k[..32], k[64..], message.AsSpan(5, message.Length - 37));
        }
    }

    /// <summary>
    /// Appends big-endian fields to a growing buffer; each record and message layout built in this
    /// class goes through it.
    /// </summary>
    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();

        public Writer U8(byte value)
        {
            _stream.WriteByte(value);
            return this;
        }

        /// <summary>
        /// Writes the high byte first, so 0x0102 becomes 01 02.
        /// </summary>
        public Writer U16(ushort value) => Bytes([(byte)(value >> 8), (byte)value]);

        public Writer U32(uint value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, value);
            _stream.Write(b);
            return this;
        }

        public Writer U64(ulong value)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(b, value);
            _stream.Write(b);
            return this;
        }

        public Writer Bytes(byte[] value)
        {
            _stream.Write(value);
            return this;
        }

        public byte[] ToArray() => _stream.ToArray();
    }

    /// <summary>
    /// Reads fields in sequence from a fixed array; each read is bounds-checked and throws
    /// CryptographicException instead of reading past the end.
    /// </summary>
    private sealed class Reader(byte[] data)
    {
        public int Position { get; private set; }

        public byte[] Bytes(int count)
        {
            // Negative counts are rejected as well as reads past the end.
            if (count < 0 || Position + count > data.Length)
                throw new CryptographicException("truncated message");
            var result = data[Position..(Position + count)];
            Position += count;
            return result;
        }

        public byte U8() => Bytes(1)[0];

        public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));

        public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));

        public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Bytes(8));

        /// <summary>
        /// Used after the last expected field, so that extra bytes make the whole input invalid.
        /// </summary>
        public void End()
        {
            if (Position != data.Length)
                throw new CryptographicException("trailing bytes");
        }
    }
}
