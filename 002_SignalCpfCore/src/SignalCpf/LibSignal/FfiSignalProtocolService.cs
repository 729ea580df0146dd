/*
 * Implements one-to-one sessions, sealed-sender wrapping and group sender-key encryption by
 * calling signal_ffi directly, with every key and session record kept in an IMessageStore. Each
 * public operation runs through Locked, so calls take turns on a worker thread. Native calls that
 * need state get store vtables from WithStores or WithSenderKeyStore. Their callbacks block on the
 * asynchronous store and pass records back and forth as serialized bytes. Native objects are
 * wrapped in Owned so that each handle is destroyed when its using scope ends, and helpers turn
 * library errors into exceptions through LibSignalInterop.Check.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SignalCpf.LibSignal.Native;
using SignalCpf.LibSignal.Stores;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.LibSignal;

/// <summary>
/// 经 signal_ffi 的协议实现：会话、身份、预密钥、签名预密钥、Kyber 与发送者密钥状态都经 LibSignal/Native/SignalFfiTypes.cs 的存储回调
/// （SignalFfi*Store）读写 IMessageStore。记录格式与 ManagedSignalProtocol 相同。
/// </summary>
public sealed class FfiSignalProtocolService : ISignalProtocolService, IGroupSenderKeyProtocol
{
    /// <summary>
    /// Every DllImport below binds to this library name, so all native entry points resolve from
    /// the same module.
    /// </summary>
    private const string Lib = LibSignalInterop.LibraryName;
    /// <summary>
    /// PreKeyBundleNew receives this when a bundle has no one-time or Kyber pre-key id, since those
    /// ids are nullable in RemotePreKeyBundle.
    /// </summary>
    private const uint NoId = uint.MaxValue;

    /// <summary>
    /// Holds every persistent record: sessions, identities, the three pre-key kinds and sender
    /// keys. Records go in and come out only as serialized byte arrays.
    /// </summary>
    private readonly IMessageStore _store;
    /// <summary>
    /// Supplies the local identity private key and registration id to the identity callbacks, and
    /// the Aci and DeviceId used as the sender address in group operations.
    /// </summary>
    private readonly AccountCredentials _credentials;
    /// <summary>
    /// Has a single permit, so at most one body passed to Locked runs at a time. Native calls and
    /// their store callbacks never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Both dependencies are stored as given and used later; the constructor does no work.
    /// </summary>
    public FfiSignalProtocolService(IMessageStore store, AccountCredentials credentials)
    {
        _store = store;
        _credentials = credentials;
    }

    /// <summary>
    /// Always true for this implementation, since every operation goes through signal_ffi.
    /// </summary>
    public bool UsesNativeFfi => true;

    /// <summary>
    /// GetInt32 excludes its upper bound, so the id falls in 1..16380.
    /// </summary>
    public int GenerateRegistrationId() => RandomNumberGenerator.GetInt32(1, 16381);

    /// <summary>
    /// Writes the identity keys and a new registration id into the credentials argument, which need
    /// not be the instance held in _credentials. The signed pre-key, the optional Kyber pre-key and
    /// 100 one-time pre-keys are saved to the store before their public parts are returned.
    /// </summary>
    public Task<GeneratedDeviceKeys> GenerateDeviceKeysAsync(AccountCredentials credentials, bool enablePq, CancellationToken ct = default)
        => Locked(() =>
        {
            // 关联的设备沿用账号的身份密钥（凭据里已有时）
            var identityPrivate = credentials.AciIdentityPrivateKey is { Length: 32 } kept ? kept : GeneratePrivate();
            // The public key is always derived from the private key that is kept, so the pair
            // stays consistent even when only the private half was stored.
            var identity = PublicOf(identityPrivate);
            credentials.AciIdentityPrivateKey = identityPrivate;
            credentials.AciIdentityPublicKey = identity;
            // A new registration id is drawn on every call, even when an existing identity key is
            // reused.
            credentials.RegistrationId = GenerateRegistrationId();

            // One millisecond timestamp is shared by the signed and Kyber records built in this
            // call.
            var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Key ids come from 1..0xFFFFFE because GetInt32's upper bound is exclusive. The
            // record is saved to the store inside SignedRecord before the entity comes back.
            var signed = SignedRecord(identityPrivate, (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF), now,
                SignedPreKeyRecordNew, SignedPreKeyRecordSerialize, SignedPreKeyRecordDestroy, _store.SaveSignedPreKeyAsync, ct);
            // When enablePq is false, no Kyber record is stored and the result carries null for
            // it.
            var kyber = enablePq
                ? SignedRecord(identityPrivate, (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF), now,
                    KyberPreKeyRecordNew, KyberPreKeyRecordSerialize, KyberPreKeyRecordDestroy, _store.SaveKyberPreKeyAsync, ct)
                : null;

            var preKeys = new List<PreKeyEntity>();
            // The start is capped so the 100 consecutive ids stay below 0xFFFFFF. For example, the
            // largest possible start, 0xFFFFFF - 101, ends at 0xFFFFFE.
            var firstId = (uint)RandomNumberGenerator.GetInt32(1, 0xFFFFFF - 100);
            for (var id = firstId; id < firstId + 100; id++)
            {
                // Each key makes a round trip through bytes: generated, serialized and then
                // deserialized into a handle that the record constructor can use.
                using var priv = new Owned(PrivateKeyDeserialize, GeneratePrivate(), LibSignalNative.PrivateKeyDestroy);
                // Arguments are evaluated left to right, so p has been set by the native call
                // before it is passed as the handle. Owned checks the returned error before it
                // takes ownership.
                using var pub = new Owned(LibSignalNative.PrivateKeyGetPublicKey(out var p, priv.Const), p, LibSignalNative.PublicKeyDestroy);
                using var record = new Owned(PreKeyRecordNew(out var r, id, pub.Const, priv.Const), r, PreKeyRecordDestroy);
                // Each record is saved synchronously inside the lock, so a failing save stops the
                // loop with the ids before it already stored.
                _store.SavePreKeyAsync(id, Serialize(PreKeyRecordSerialize, record.Const), ct).GetAwaiter().GetResult();
                preKeys.Add(new PreKeyEntity { KeyId = id, PublicKey = Convert.ToBase64String(LibSignalInterop.SerializePublicKey(pub.Const)) });
            }

            return new GeneratedDeviceKeys(
                identity,
                credentials.RegistrationId,
                new SignedPreKeyEntity { KeyId = signed.KeyId, PublicKey = signed.PublicKey, Signature = signed.Signature },
                kyber is null ? null : new KyberPreKeyEntity { KeyId = kyber.KeyId, PublicKey = kyber.PublicKey, Signature = kyber.Signature },
                preKeys);
        }, ct);

    /// <summary>
    /// Generates a new key pair, signs its serialized public key with the identity private key, and
    /// builds a record through the given constructor. It saves the record under id and returns id,
    /// public key and signature as Base64. The signed and Kyber pre-keys share it by passing
    /// matching new, serialize and destroy functions and store method.
    /// </summary>
    private SignedPreKeyEntity SignedRecord(byte[] identityPrivate, uint id, ulong now, SignedRecordNewFn create,
        SerializeFn serialize, DestroyFn destroy, Func<uint, byte[], CancellationToken, Task> save, CancellationToken ct)
    {
        using var identity = new Owned(PrivateKeyDeserialize, identityPrivate, LibSignalNative.PrivateKeyDestroy);
        using var priv = new Owned(PrivateKeyDeserialize, GeneratePrivate(), LibSignalNative.PrivateKeyDestroy);
        using var pub = new Owned(LibSignalNative.PrivateKeyGetPublicKey(out var p, priv.Const), p, LibSignalNative.PublicKeyDestroy);
        var pubBytes = LibSignalInterop.SerializePublicKey(pub.Const);
        var signature = LibSignalInterop.Sign(identity.Const, pubBytes);
        SignalMutPointer r = default;
        // The constructor runs inside the callback because the signature buffer is only borrowed
        // for that call. r is captured and written there, then read after the call returns.
        LibSignalInterop.WithBorrowedBuffer(signature, sig => LibSignalInterop.Check(create(out r, id, now, pub.Const, priv.Const, sig)));
        // IntPtr.Zero is passed because the constructor's error was already checked inside the
        // callback.
        using var record = new Owned(IntPtr.Zero, r, destroy);
        save(id, Serialize(serialize, record.Const), ct).GetAwaiter().GetResult();
        return new SignedPreKeyEntity { KeyId = id, PublicKey = Convert.ToBase64String(pubBytes), Signature = Convert.ToBase64String(signature) };
    }

    /// <summary>
    /// Builds a native pre-key bundle from the remote keys and lets signal_ffi process it against
    /// the session and identity stores. Any resulting session is written back through the
    /// StoreSession callback.
    /// </summary>
    public unsafe Task ProcessPreKeyBundleAsync(string recipientServiceId, int deviceId, RemotePreKeyBundle bundle, CancellationToken ct = default)
        => Locked(() =>
        {
            using var identity = PublicKey(bundle.IdentityKey);
            using var signedKey = PublicKey(bundle.SignedPreKeyPublic);
            // An absent one-time pre-key gives a null Owned. The using statement accepts null, and
            // PreKeyBundleNew then receives a default handle for it.
            using var preKey = bundle.PreKeyPublic is null ? null : PublicKey(bundle.PreKeyPublic);
            using var kyberKey = bundle.KyberPreKeyPublic is null ? null : PublicKey(bundle.KyberPreKeyPublic);
            SignalMutPointer b = default;
            // The signature arrays are pinned only while PreKeyBundleNew runs. A null Kyber
            // signature pins as a null pointer, and its length is given as 0.
            fixed (byte* signedSig = bundle.SignedPreKeySignature)
            fixed (byte* kyberSig = bundle.KyberPreKeySignature)
            {
                LibSignalInterop.Check(PreKeyBundleNew(out b, (uint)bundle.RegistrationId, (uint)deviceId,
                    bundle.PreKeyId ?? NoId, preKey?.Const ?? default, bundle.SignedPreKeyId, signedKey.Const,
                    SignalBorrowedBuffer.From(signedSig, bundle.SignedPreKeySignature.Length), identity.Const,
                    bundle.KyberPreKeyId ?? NoId, kyberKey?.Const ?? default, SignalBorrowedBuffer.From(kyberSig, bundle.KyberPreKeySignature?.Length ?? 0)));
            }

            // The bundle handle is taken after the pinned block closes; PreKeyBundleNew's error
            // was already checked, so IntPtr.Zero is passed.
            using var handle = new Owned(IntPtr.Zero, b, PreKeyBundleDestroy);
            using var address = Address(recipientServiceId, deviceId);
            WithStores((ids, sessions, _, _, _) =>
                LibSignalInterop.Check(ProcessPreKeyBundle(handle.Const, address.Const, sessions, ids, NowMs())));
            // Locked needs a result type, so this void-style operation returns a placeholder 0.
            return 0;
        }, ct);

    /// <summary>
    /// A PreKey ciphertext type, which signal_ffi yields while the session is still unacknowledged,
    /// becomes a PreKeyBundle envelope. Every other type is sent as a plain Ciphertext envelope.
    /// </summary>
    public Task<EncryptedPayload> EncryptAsync(string recipientServiceId, int deviceId, byte[] plaintext, CancellationToken ct = default)
        => Locked(() =>
        {
            var (type, body, reg) = EncryptMessage(recipientServiceId, deviceId, plaintext);
            return new EncryptedPayload(type == SignalCiphertextMessageType.PreKey ? SignalEnvelopeType.PreKeyBundle : SignalEnvelopeType.Ciphertext, body, reg);
        }, ct);

    /// <summary>
    /// Encrypts for the session first, then wraps the result in sealed sender with the given
    /// certificate and no group id. The envelope is therefore always UnidentifiedSender.
    /// </summary>
    public Task<EncryptedPayload> EncryptAsync(string recipientServiceId, int deviceId, byte[] plaintext, byte[] senderCertificate,
        CancellationToken ct = default)
        => Locked(() =>
        {
            var (type, body, reg) = EncryptMessage(recipientServiceId, deviceId, plaintext);
            return new EncryptedPayload(SignalEnvelopeType.UnidentifiedSender,
                Seal(recipientServiceId, deviceId, senderCertificate, type, body, []), reg);
        }, ct);

    /// <summary>
    /// Encrypts through the session and identity callbacks, then reads the message type and
    /// serialized body. It also returns the recipient's registration id, read from the session
    /// record the encryption just stored.
    /// </summary>
    private (int Type, byte[] Body, int Reg) EncryptMessage(string serviceId, int deviceId, byte[] plaintext)
    {
        using var address = Address(serviceId, deviceId);
        SignalMutPointer message = default;
        // The plaintext is borrowed only for the duration of the native call. message is captured
        // by the lambda and read afterwards.
        WithStores((ids, sessions, _, _, _) => LibSignalInterop.WithBorrowedBuffer(plaintext, buf =>
            LibSignalInterop.Check(EncryptMessageNative(out message, buf, address.Const, sessions, ids, NowMs()))));
        using var handle = new Owned(IntPtr.Zero, message, CiphertextMessageDestroy);
        LibSignalInterop.Check(CiphertextMessageType(out var type, handle.Const));
        // RemoteRegistrationId runs after encryption, outside WithStores, so it sees the session
        // saved by the StoreSession callback.
        return (type, Serialize(CiphertextMessageSerialize, handle.Const), RemoteRegistrationId(serviceId, deviceId));
    }

    private int RemoteRegistrationId(string serviceId, int deviceId)
    {
        // Builds the same name.device key that AddressOf produces for the session callbacks, so
        // both read and write one record. For example, service id "x" with device 3 gives "x.3".
        var record = _store.LoadSessionAsync(serviceId + "." + deviceId).GetAwaiter().GetResult();
        // A missing or empty record yields 0 rather than an error.
        if (record is not { Length: > 0 })
            return 0;
        using var handle = new Owned(SessionRecordDeserialize, record, SessionRecordDestroy);
        LibSignalInterop.Check(SessionRecordGetRemoteRegistrationId(out var reg, handle.Const));
        return (int)reg;
    }

    /// <summary>
    /// Chooses the native decrypt path from envelopeType. Sealed-sender envelopes carry their own
    /// sender, so the caller-supplied sender id and device are used only for the other types.
    /// </summary>
    public Task<DecryptResult> DecryptAsync(string senderServiceId, int senderDeviceId, int envelopeType, byte[] ciphertext,
        CancellationToken ct = default)
        => Locked(() =>
        {
            // This branch runs before any address is built, since the sender identity comes from
            // the unsealed content.
            if (envelopeType == SignalEnvelopeType.UnidentifiedSender)
                return Unseal(ciphertext);

            using var address = Address(senderServiceId, senderDeviceId);
            SignalOwnedBuffer plaintext = default;
            // Each case runs inside the borrowed-buffer callback, so the ciphertext stays pinned
            // for the whole native call. plaintext is captured and filled there.
            LibSignalInterop.WithBorrowedBuffer(ciphertext, buf =>
            {
                switch (envelopeType)
                {
                    case SignalEnvelopeType.Ciphertext:
                        WithStores((ids, sessions, _, _, _) =>
                            LibSignalInterop.Check(DecryptMessage(out plaintext, buf, address.Const, sessions, ids)));
                        break;
                    case SignalEnvelopeType.PreKeyBundle:
                        // Pre-key messages may set up a new session, so this path also exposes the
                        // one-time, signed and Kyber pre-key stores. A one-time pre-key the
                        // library removes is deleted through RemovePreKey.
                        WithStores((ids, sessions, preKeys, signedPreKeys, kyber) =>
                            LibSignalInterop.Check(DecryptPreKeyMessage(out plaintext, buf, address.Const, sessions, ids, preKeys,
                                signedPreKeys, kyber)));
                        break;
                    case SignalEnvelopeType.SenderKey:
                        // Group messages need only the sender key store, keyed by the sender
                        // address.
                        WithSenderKeyStore(senderKeys =>
                            LibSignalInterop.Check(GroupDecryptMessage(out plaintext, address.Const, buf, senderKeys)));
                        break;
                    default:
                        throw new NotSupportedException("envelope type " + envelopeType);
                }
            });
            // The native buffer is taken only after the switch, so an unsupported type throws
            // before any buffer exists.
            return new DecryptResult(LibSignalInterop.TakeBuffer(ref plaintext), senderServiceId, senderDeviceId);
        }, ct);

    /// <summary>
    /// Wraps an already encrypted message for sealed-sender delivery, using only the identity
    /// store. type is narrowed to a byte because the native call takes the message type that way.
    /// </summary>
    private unsafe byte[] Seal(string serviceId, int deviceId, byte[] certificate, int type, byte[] message, byte[] groupId)
    {
        using var address = Address(serviceId, deviceId);
        SignalOwnedBuffer result = default;
        // An empty array, such as the [] groupId passed for one-to-one messages, pins as a null
        // pointer, and its length is given as 0.
        fixed (byte* c = certificate)
        fixed (byte* m = message)
        fixed (byte* g = groupId)
        {
            var cert = SignalBorrowedBuffer.From(c, certificate.Length);
            var msg = SignalBorrowedBuffer.From(m, message.Length);
            var group = SignalBorrowedBuffer.From(g, groupId.Length);
            WithStores((ids, _, _, _, _) =>
                LibSignalInterop.Check(SealedSenderEncrypt(out result, address.Const, cert, (byte)type, msg, group, ids)));
        }

        return LibSignalInterop.TakeBuffer(ref result);
    }

    /// <summary>
    /// Decrypts a sealed-sender envelope with every store nested, since the inner message may be a
    /// session, pre-key or sender-key message.
    /// </summary>
    private DecryptResult Unseal(byte[] ciphertext)
    {
        SignalOwnedBuffer plaintext = default;
        nint sender = 0;
        uint device = 0;
        LibSignalInterop.WithBorrowedBuffer(ciphertext, buf =>
            WithSenderKeyStore(senderKeys => WithStores((ids, sessions, preKeys, signedPreKeys, kyber) =>
                LibSignalInterop.Check(SealedSenderDecrypt(out plaintext, out sender, out device, buf, NowMs(),
                    ids, sessions, preKeys, signedPreKeys, kyber, senderKeys)))));
        // The native sender string is copied to managed memory before FreeString releases it;
        // swapping the two lines would read freed memory.
        var name = Marshal.PtrToStringUTF8(sender);
        LibSignalNative.FreeString(sender);
        return new DecryptResult(LibSignalInterop.TakeBuffer(ref plaintext), name, (int)device);
    }

    // ---- 发送者密钥（群） ----------------------------------------------------------

    public Task<byte[]> CreateDistributionMessageAsync(byte[] distributionId, CancellationToken ct = default)
        => Locked(() =>
        {
            // The local account address is the sender; its sender key for this distribution id is
            // created or reused through the store callbacks.
            using var self = Address(_credentials.Aci, _credentials.DeviceId);
            SignalOwnedBuffer skdm = default;
            // SignalUuid.FromBytes converts the distribution id bytes into the struct passed by
            // value to the native call.
            WithSenderKeyStore(senderKeys => LibSignalInterop.Check(
                SenderKeyDistributionMessageCreate(out skdm, self.Const, SignalUuid.FromBytes(distributionId), senderKeys)));
            return LibSignalInterop.TakeBuffer(ref skdm);
        }, ct);

    /// <summary>
    /// Records a sender's distribution message so later group messages from that address and
    /// distribution id can be decrypted.
    /// </summary>
    public Task ProcessDistributionMessageAsync(string senderServiceId, int senderDeviceId, byte[] serializedSkdm,
        CancellationToken ct = default)
        => Locked(() =>
        {
            using var sender = Address(senderServiceId, senderDeviceId);
            LibSignalInterop.WithBorrowedBuffer(serializedSkdm, buf => WithSenderKeyStore(senderKeys =>
                LibSignalInterop.Check(ProcessSenderKeyDistributionMessage(sender.Const, buf, senderKeys))));
            // Locked needs a result type; 0 is a placeholder.
            return 0;
        }, ct);

    /// <summary>
    /// Encrypts one group message with this device's sender key for the distribution id. The sender
    /// key record is saved back as the chain advances.
    /// </summary>
    public Task<byte[]> EncryptGroupMessageAsync(byte[] distributionId, byte[] plaintext, CancellationToken ct = default)
        => Locked(() =>
        {
            using var self = Address(_credentials.Aci, _credentials.DeviceId);
            SignalOwnedBuffer message = default;
            LibSignalInterop.WithBorrowedBuffer(plaintext, buf => WithSenderKeyStore(senderKeys => LibSignalInterop.Check(
                GroupEncryptMessage(out message, self.Const, SignalUuid.FromBytes(distributionId), buf, senderKeys))));
            return LibSignalInterop.TakeBuffer(ref message);
        }, ct);

    /// <summary>
    /// Seals an already encrypted sender-key message for one recipient; a null groupId becomes an
    /// empty array. The registration id comes from the stored session and is 0 if none exists.
    /// </summary>
    public Task<EncryptedPayload> SealSenderKeyAsync(string recipientServiceId, int deviceId, byte[] senderKeyMessage,
        byte[] senderCertificate, byte[]? groupId = null, CancellationToken ct = default)
        => Locked(() => new EncryptedPayload(SignalEnvelopeType.UnidentifiedSender,
            Seal(recipientServiceId, deviceId, senderCertificate, SignalCiphertextMessageType.SenderKey, senderKeyMessage, groupId ?? []),
            RemoteRegistrationId(recipientServiceId, deviceId)), ct);

    /// <summary>多收件人密封消息，格式同 ManagedSignalProtocol：0|count u32|每人 nameLen u16|name|device u32|reg u32|len u32|密封消息。</summary>
    public async Task<byte[]> EncryptMultiRecipientSenderKeyAsync(IReadOnlyList<(string ServiceId, int DeviceId)> recipients,
        byte[] senderKeyMessage, byte[] senderCertificate, byte[]? groupId = null, CancellationToken ct = default)
    {
        // The container is built in memory and returned whole; all integers are written
        // big-endian.
        using var stream = new MemoryStream();
        // Writes the most significant byte first; for example, device 2 is written as 00 00 00 02.
        void U32(uint v) => stream.Write([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
        stream.WriteByte(0);
        U32((uint)recipients.Count);
        foreach (var (serviceId, deviceId) in recipients)
        {
            // This method does not take the lock itself. Each recipient is sealed under its own
            // lock acquisition, one after another, so other operations can run between recipients.
            var payload = await SealSenderKeyAsync(serviceId, deviceId, senderKeyMessage, senderCertificate, groupId, ct);
            var name = Encoding.UTF8.GetBytes(serviceId);
            // The name length is written as two bytes, high byte first, matching the u16 field in
            // the format above.
            stream.Write([(byte)(name.Length >> 8), (byte)name.Length]);
            stream.Write(name);
            U32((uint)deviceId);
            U32((uint)payload.RegistrationId);
            U32((uint)payload.Ciphertext.Length);
            stream.Write(payload.Ciphertext);
        }

        return stream.ToArray();
    }

    // ---- 存储回调（SignalFfiTypes.cs 的 SignalFfi*Store） ---------------------------------------

    private unsafe void WithStores(StorePointersAction action)
    {
        // keep holds the delegates behind each function pointer so they cannot be collected while
        // native code may call them. memory holds the unmanaged vtable copies freed in finally.
        var keep = new List<Delegate>();
        var memory = new List<nint>();
        try
        {
            // Callbacks pass native handles by writing through out-pointers supplied by
            // signal_ffi, so each lambda dereferences pointers and the method is unsafe.
            var identity = new SignalFfiIdentityKeyStore
            {
                GetLocalIdentityKeyPair = Fn<IdentityGetLocalKeyPairFn>(keep, (_, outPair) => Callback(() =>
                {
                    // A missing private key throws, which Callback turns into a non-zero result.
                    var priv = _credentials.AciIdentityPrivateKey ?? throw new InvalidOperationException("no local identity key pair");
                    // The private key is deserialized from its stored bytes, and the public half
                    // is derived from that handle. Both handles are returned to signal_ffi through
                    // the pair.
                    outPair->First = Deserialize(PrivateKeyDeserialize, priv);
                    LibSignalInterop.Check(LibSignalNative.PrivateKeyGetPublicKey(out outPair->Second, SignalConstPointer.From(outPair->First)));
                })),
                GetLocalRegistrationId = Fn<IdentityGetLocalRegistrationIdFn>(keep, (_, outId) => Callback(() =>
                    *outId = (uint)_credentials.RegistrationId)),
                GetIdentityKey = Fn<IdentityGetKeyFn>(keep, (_, outKey, address) => Callback(() =>
                {
                    // Identities are keyed by name only, so all devices of one service id share a
                    // single stored identity.
                    var key = Wait(_store.LoadIdentityAsync(AddressOf(address).Name));
                    *outKey = key is { Length: 33 } ? LibSignalInterop.DeserializePublicKey(key) : default;
                })),
                SaveIdentityKey = Fn<IdentitySaveKeyFn>(keep, (_, outChange, address, publicKey) => Callback(() =>
                {
                    var name = AddressOf(address).Name;
                    var key = LibSignalInterop.SerializePublicKey(SignalConstPointer.From(publicKey));
                    // The change flag is 1 only when an earlier key exists and differs. A first
                    // save, with nothing stored, reports 0, and saving the same key again also
                    // reports 0.
                    var old = Wait(_store.LoadIdentityAsync(name));
                    *outChange = (byte)(old is { Length: > 0 } && !old.AsSpan().SequenceEqual(key) ? 1 : 0);
                    // The new key is saved in either case, after the comparison with the old
                    // value.
                    Wait(_store.SaveIdentityAsync(name, key));
                })),
                // 首次使用即信任；身份变化由安全码核对处理
                IsTrustedIdentity = Fn<IdentityIsTrustedFn>(keep, (_, outTrusted, _, _, _) => Callback(() => *outTrusted = 1)),
            };
            // Sessions are keyed per device by name.device. A missing record deserializes to a
            // null handle for signal_ffi.
            var session = new SignalFfiSessionStore
            {
                LoadSession = Fn<SessionLoadFn>(keep, (_, outRecord, address) => Callback(() =>
                    *outRecord = Deserialize(SessionRecordDeserialize, Wait(_store.LoadSessionAsync(AddressOf(address).Key))))),
                StoreSession = Fn<SessionStoreFn>(keep, (_, address, record) => Callback(() =>
                    Wait(_store.SaveSessionAsync(AddressOf(address).Key, Serialize(SessionRecordSerialize, SignalConstPointer.From(record)))))),
            };
            // One-time pre-keys are loaded, stored and removed by numeric id.
            var preKey = new SignalFfiPreKeyStore
            {
                LoadPreKey = Fn<PreKeyLoadFn>(keep, (_, outRecord, id) => Callback(() =>
                    *outRecord = Deserialize(PreKeyRecordDeserialize, Wait(_store.LoadPreKeyAsync(id))))),
                StorePreKey = Fn<PreKeyStoreFn>(keep, (_, id, record) => Callback(() =>
                    Wait(_store.SavePreKeyAsync(id, Serialize(PreKeyRecordSerialize, SignalConstPointer.From(record)))))),
                RemovePreKey = Fn<PreKeyRemoveFn>(keep, (_, id) => Callback(() => Wait(_store.RemovePreKeyAsync(id)))),
            };
            // Signed pre-keys offer only load and store; there is no remove callback here.
            var signedPreKey = new SignalFfiSignedPreKeyStore
            {
                LoadSignedPreKey = Fn<SignedPreKeyLoadFn>(keep, (_, outRecord, id) => Callback(() =>
                    *outRecord = Deserialize(SignedPreKeyRecordDeserialize, Wait(_store.LoadSignedPreKeyAsync(id))))),
                StoreSignedPreKey = Fn<SignedPreKeyStoreFn>(keep, (_, id, record) => Callback(() =>
                    Wait(_store.SaveSignedPreKeyAsync(id, Serialize(SignedPreKeyRecordSerialize, SignalConstPointer.From(record)))))),
            };
            // Kyber records are loaded and stored by id like the other pre-kinds.
            var kyber = new SignalFfiKyberPreKeyStore
            {
                LoadKyberPreKey = Fn<KyberLoadFn>(keep, (_, outRecord, id) => Callback(() =>
                    *outRecord = Deserialize(KyberPreKeyRecordDeserialize, Wait(_store.LoadKyberPreKeyAsync(id))))),
                StoreKyberPreKey = Fn<KyberStoreFn>(keep, (_, id, record) => Callback(() =>
                    Wait(_store.SaveKyberPreKeyAsync(id, Serialize(KyberPreKeyRecordSerialize, SignalConstPointer.From(record)))))),
                // 只有最后手段的那一把 Kyber 预密钥：用过后留着
                MarkKyberPreKeyUsed = Fn<KyberMarkUsedFn>(keep, (_, _, _, _) => LibSignalInterop.NoError),
            };
            // The vtables are copied to unmanaged memory only now, after every delegate has been
            // added to keep. The pointers stay valid only until action returns, so native code
            // must not keep them.
            action(Pin(memory, identity), Pin(memory, session), Pin(memory, preKey), Pin(memory, signedPreKey), Pin(memory, kyber));
        }
        finally
        {
            // Frees every vtable copy, even when action or one of the Pin calls throws.
            memory.ForEach(Marshal.FreeHGlobal);
            // Keeps the delegate list reachable until after the native calls have finished.
            GC.KeepAlive(keep);
        }
    }

    /// <summary>
    /// Same lifetime scheme as WithStores, with one vtable for sender keys, whose records are keyed
    /// by name.device plus the 16 distribution id bytes.
    /// </summary>
    private unsafe void WithSenderKeyStore(SenderKeyStoreAction action)
    {
        var keep = new List<Delegate>();
        var memory = new List<nint>();
        try
        {
            var senderKey = new SignalFfiSenderKeyStore
            {
                LoadSenderKey = Fn<SenderKeyLoadFn>(keep, (_, outRecord, address, distributionId) => Callback(() =>
                    *outRecord = Deserialize(SenderKeyRecordDeserialize,
                        Wait(_store.LoadSenderKeyAsync(AddressOf(address).Key, UuidBytes(distributionId)))))),
                StoreSenderKey = Fn<SenderKeyStoreFn>(keep, (_, address, distributionId, record) => Callback(() =>
                    Wait(_store.SaveSenderKeyAsync(AddressOf(address).Key, UuidBytes(distributionId),
                        Serialize(SenderKeyRecordSerialize, SignalConstPointer.From(record)))))),
            };
            action(Pin(memory, senderKey));
        }
        finally
        {
            memory.ForEach(Marshal.FreeHGlobal);
            GC.KeepAlive(keep);
        }
    }

    /// <summary>
    /// Records the delegate in keep before converting it, so the function pointer's target stays
    /// reachable.
    /// </summary>
    private static nint Fn<T>(List<Delegate> keep, T callback) where T : Delegate
    {
        keep.Add(callback);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    /// <summary>
    /// Copies a vtable struct into a new unmanaged block, which the caller must free through the
    /// memory list.
    /// </summary>
    private static SignalConstPointerStore Pin<T>(List<nint> memory, T vtable) where T : struct
    {
        // The size comes from the struct's marshalled layout, which may differ from its managed
        // size.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        // false because the block is newly allocated and has no earlier contents to release.
        Marshal.StructureToPtr(vtable, ptr, false);
        memory.Add(ptr);
        return new SignalConstPointerStore { Raw = ptr };
    }

    // 回调里的异常不能穿过 native 栈：化作非零返回，signal_ffi 报“store callback failed”
    private static int Callback(Action body)
    {
        // Returns NoError when the body completes. Any exception, including a failed store task,
        // becomes 1.
        try
        {
            body();
            return LibSignalInterop.NoError;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Copies the 16 UUID bytes into a managed array for use as a store key.
    /// </summary>
    private static unsafe byte[] UuidBytes(SignalUuid uuid) => new Span<byte>(uuid.Bytes, 16).ToArray();

    /// <summary>
    /// Blocks on the store task, since native callbacks must return synchronously; this runs on the
    /// worker thread that Locked started.
    /// </summary>
    private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private static void Wait(Task task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// Reads the name and device id from a native address. It returns both together with the
    /// name.device string used as the key for sessions and sender keys.
    /// </summary>
    private static (string Name, uint Device, string Key) AddressOf(SignalMutPointer address)
    {
        var handle = SignalConstPointer.From(address);
        LibSignalInterop.Check(AddressGetName(out var text, handle));
        // A null name pointer becomes an empty string, so the key still has the form ".device".
        var name = Marshal.PtrToStringUTF8(text) ?? "";
        // The native string is freed right after it is copied; the device id read afterwards does
        // not depend on it.
        LibSignalNative.FreeString(text);
        LibSignalInterop.Check(AddressGetDeviceId(out var device, handle));
        return (name, device, name + "." + device);
    }

    // ---- 句柄与缓冲区 --------------------------------------------------------------

    private Task<T> Locked<T>(Func<T> body, CancellationToken ct) => Task.Run(async () =>
    {
        // Waiting honors ct, so a canceled caller never takes the lock. The finally block releases
        // the lock only after a successful wait.
        await _lock.WaitAsync(ct);
        try
        {
            return body();
        }
        finally
        {
            _lock.Release();
        }
    }, ct);

    /// <summary>
    /// Unix milliseconds, the same clock used for pre-key timestamps, passed to native calls that
    /// take the current time.
    /// </summary>
    private static ulong NowMs() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Checks the serializer's error, then copies the native buffer into a managed array through
    /// TakeBuffer.
    /// </summary>
    private static byte[] Serialize(SerializeFn serialize, SignalConstPointer handle)
    {
        LibSignalInterop.Check(serialize(out var buffer, handle));
        return LibSignalInterop.TakeBuffer(ref buffer);
    }

    /// <summary>
    /// Shared by store callbacks and Owned. It turns stored bytes into a new native handle that the
    /// caller then owns.
    /// </summary>
    private static SignalMutPointer Deserialize(DeserializeFn deserialize, byte[]? data)
    {
        // A null or empty array yields a default (null) handle instead of an error. This is how a
        // missing record is passed to signal_ffi.
        if (data is not { Length: > 0 })
            return default;
        SignalMutPointer result = default;
        LibSignalInterop.WithBorrowedBuffer(data, buf => LibSignalInterop.Check(deserialize(out result, buf)));
        return result;
    }

    /// <summary>
    /// Produces a new private key as serialized bytes; the temporary native handle is destroyed
    /// before returning.
    /// </summary>
    private static byte[] GeneratePrivate()
    {
        LibSignalInterop.Check(PrivateKeyGenerate(out var key));
        using var owned = new Owned(IntPtr.Zero, key, LibSignalNative.PrivateKeyDestroy);
        return Serialize(PrivateKeySerialize, owned.Const);
    }

    /// <summary>
    /// Derives the serialized public key for stored private key bytes.
    /// </summary>
    private static byte[] PublicOf(byte[] priv)
    {
        using var key = new Owned(PrivateKeyDeserialize, priv, LibSignalNative.PrivateKeyDestroy);
        using var pub = new Owned(LibSignalNative.PrivateKeyGetPublicKey(out var p, key.Const), p, LibSignalNative.PublicKeyDestroy);
        return LibSignalInterop.SerializePublicKey(pub.Const);
    }

    /// <summary>
    /// DeserializePublicKey returns the handle directly, so no separate error is passed and
    /// IntPtr.Zero is used.
    /// </summary>
    private static Owned PublicKey(byte[] key)
        => new(IntPtr.Zero, LibSignalInterop.DeserializePublicKey(key), LibSignalNative.PublicKeyDestroy);

    /// <summary>
    /// Creates a native protocol address for the service id and device; the device id is narrowed
    /// to uint.
    /// </summary>
    private static Owned Address(string serviceId, int deviceId)
        => new(AddressNew(out var address, serviceId, (uint)deviceId), address, AddressDestroy);

    /// <summary>signal_ffi 交出的句柄，用完销毁。</summary>
    private sealed class Owned : IDisposable
    {
        /// <summary>
        /// The matching native destructor for the handle type that was wrapped.
        /// </summary>
        private readonly DestroyFn _destroy;
        /// <summary>
        /// Mutable so that Dispose can clear it and later Dispose calls do nothing.
        /// </summary>
        private SignalMutPointer _handle;

        /// <summary>
        /// Checks the error from the call that produced the handle before taking ownership.
        /// IntPtr.Zero counts as success.
        /// </summary>
        public Owned(nint error, SignalMutPointer handle, DestroyFn destroy)
        {
            LibSignalInterop.Check(error);
            _handle = handle;
            _destroy = destroy;
        }

        /// <summary>
        /// Wraps a handle deserialized from bytes; empty data gives a null handle, and nothing is
        /// destroyed for it.
        /// </summary>
        public Owned(DeserializeFn deserialize, byte[] data, DestroyFn destroy)
            : this(IntPtr.Zero, Deserialize(deserialize, data), destroy)
        {
        }

        /// <summary>
        /// Gives a read-only view of the handle for native calls, without transferring ownership.
        /// </summary>
        public SignalConstPointer Const => SignalConstPointer.From(_handle);

        /// <summary>
        /// Null handles are skipped, and the field is reset so a second Dispose does not destroy
        /// the same object twice.
        /// </summary>
        public void Dispose()
        {
            if (_handle.Raw != IntPtr.Zero)
                _destroy(_handle);
            _handle = default;
        }
    }

    /// <summary>
    /// Shared shapes of the native serialize, deserialize and destroy functions, so DllImport
    /// methods can be passed as method groups to the generic helpers.
    /// </summary>
    private delegate nint SerializeFn(out SignalOwnedBuffer data, SignalConstPointer handle);
    private delegate nint DeserializeFn(out SignalMutPointer handle, SignalBorrowedBuffer data);
    private delegate nint DestroyFn(SignalMutPointer handle);
    /// <summary>
    /// Matches both the signed pre-key and Kyber record constructors, which lets SignedRecord build
    /// either one.
    /// </summary>
    private delegate nint SignedRecordNewFn(out SignalMutPointer record, uint id, ulong timestamp, SignalConstPointer pub,
        SignalConstPointer priv, SignalBorrowedBuffer signature);

    // ---- signal_ffi 入口（会话、加解密、密封发送者、发送者密钥、密钥生成） ------------------------

    [DllImport(Lib, EntryPoint = "signal_privatekey_generate", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PrivateKeyGenerate(out SignalMutPointer key);

    /// <summary>
    /// Each import returns a native error pointer; the helpers here treat zero as success and pass
    /// anything else to LibSignalInterop.Check.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_privatekey_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PrivateKeyDeserialize(out SignalMutPointer key, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_privatekey_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PrivateKeySerialize(out SignalOwnedBuffer data, SignalConstPointer key);

    /// <summary>
    /// The name is marshalled as a NUL-terminated UTF-8 string.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_address_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AddressNew(out SignalMutPointer address,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint deviceId);

    /// <summary>
    /// Returns a native string that the caller must free with LibSignalNative.FreeString, as
    /// AddressOf does.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_address_get_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AddressGetName(out nint name, SignalConstPointer address);

    [DllImport(Lib, EntryPoint = "signal_address_get_device_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AddressGetDeviceId(out uint deviceId, SignalConstPointer address);

    [DllImport(Lib, EntryPoint = "signal_address_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AddressDestroy(SignalMutPointer address);

    [DllImport(Lib, EntryPoint = "signal_session_record_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SessionRecordDeserialize(out SignalMutPointer record, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_session_record_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SessionRecordSerialize(out SignalOwnedBuffer data, SignalConstPointer record);

    [DllImport(Lib, EntryPoint = "signal_session_record_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SessionRecordDestroy(SignalMutPointer record);

    [DllImport(Lib, EntryPoint = "signal_session_record_get_remote_registration_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SessionRecordGetRemoteRegistrationId(out uint registrationId, SignalConstPointer record);

    [DllImport(Lib, EntryPoint = "signal_pre_key_record_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyRecordNew(out SignalMutPointer record, uint id, SignalConstPointer pub, SignalConstPointer priv);

    [DllImport(Lib, EntryPoint = "signal_pre_key_record_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyRecordDeserialize(out SignalMutPointer record, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_pre_key_record_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyRecordSerialize(out SignalOwnedBuffer data, SignalConstPointer record);

    [DllImport(Lib, EntryPoint = "signal_pre_key_record_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyRecordDestroy(SignalMutPointer record);

    [DllImport(Lib, EntryPoint = "signal_signed_pre_key_record_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SignedPreKeyRecordNew(out SignalMutPointer record, uint id, ulong timestamp,
        SignalConstPointer pub, SignalConstPointer priv, SignalBorrowedBuffer signature);

    [DllImport(Lib, EntryPoint = "signal_signed_pre_key_record_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SignedPreKeyRecordDeserialize(out SignalMutPointer record, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_signed_pre_key_record_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SignedPreKeyRecordSerialize(out SignalOwnedBuffer data, SignalConstPointer record);

    [DllImport(Lib, EntryPoint = "signal_signed_pre_key_record_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SignedPreKeyRecordDestroy(SignalMutPointer record);

    [DllImport(Lib, EntryPoint = "signal_kyber_pre_key_record_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint KyberPreKeyRecordNew(out SignalMutPointer record, uint id, ulong timestamp,
        SignalConstPointer pub, SignalConstPointer priv, SignalBorrowedBuffer signature);

    [DllImport(Lib, EntryPoint = "signal_kyber_pre_key_record_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint KyberPreKeyRecordDeserialize(out SignalMutPointer record, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_kyber_pre_key_record_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint KyberPreKeyRecordSerialize(out SignalOwnedBuffer data, SignalConstPointer record);

    [DllImport(Lib, EntryPoint = "signal_kyber_pre_key_record_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint KyberPreKeyRecordDestroy(SignalMutPointer record);

    [DllImport(Lib, EntryPoint = "signal_sender_key_record_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SenderKeyRecordDeserialize(out SignalMutPointer record, SignalBorrowedBuffer data);

    [DllImport(Lib, EntryPoint = "signal_sender_key_record_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SenderKeyRecordSerialize(out SignalOwnedBuffer data, SignalConstPointer record);

    /// <summary>
    /// Absent pre-keys are passed as NoId with a null key handle, and an absent signature as an
    /// empty borrowed buffer.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_pre_key_bundle_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyBundleNew(out SignalMutPointer bundle, uint registrationId, uint deviceId,
        uint preKeyId, SignalConstPointer preKey, uint signedPreKeyId, SignalConstPointer signedPreKey,
        SignalBorrowedBuffer signedPreKeySignature, SignalConstPointer identityKey,
        uint kyberPreKeyId, SignalConstPointer kyberPreKey, SignalBorrowedBuffer kyberPreKeySignature);

    [DllImport(Lib, EntryPoint = "signal_pre_key_bundle_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PreKeyBundleDestroy(SignalMutPointer bundle);

    [DllImport(Lib, EntryPoint = "signal_process_prekey_bundle", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ProcessPreKeyBundle(SignalConstPointer bundle, SignalConstPointer address,
        SignalConstPointerStore sessionStore, SignalConstPointerStore identityStore, ulong now);

    [DllImport(Lib, EntryPoint = "signal_encrypt_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint EncryptMessageNative(out SignalMutPointer message, SignalBorrowedBuffer plaintext,
        SignalConstPointer address, SignalConstPointerStore sessionStore, SignalConstPointerStore identityStore, ulong now);

    /// <summary>
    /// Yields the byte that EncryptAsync compares with SignalCiphertextMessageType.PreKey.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_ciphertext_message_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CiphertextMessageType(out byte type, SignalConstPointer message);

    [DllImport(Lib, EntryPoint = "signal_ciphertext_message_serialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CiphertextMessageSerialize(out SignalOwnedBuffer data, SignalConstPointer message);

    [DllImport(Lib, EntryPoint = "signal_ciphertext_message_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CiphertextMessageDestroy(SignalMutPointer message);

    [DllImport(Lib, EntryPoint = "signal_decrypt_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DecryptMessage(out SignalOwnedBuffer plaintext, SignalBorrowedBuffer message,
        SignalConstPointer address, SignalConstPointerStore sessionStore, SignalConstPointerStore identityStore);

    [DllImport(Lib, EntryPoint = "signal_decrypt_pre_key_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DecryptPreKeyMessage(out SignalOwnedBuffer plaintext, SignalBorrowedBuffer message,
        SignalConstPointer address, SignalConstPointerStore sessionStore, SignalConstPointerStore identityStore,
        SignalConstPointerStore preKeyStore, SignalConstPointerStore signedPreKeyStore, SignalConstPointerStore kyberPreKeyStore);

    /// <summary>
    /// messageType is the ciphertext type of the inner message, such as the sender-key type used by
    /// SealSenderKeyAsync.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_sealed_sender_encrypt", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SealedSenderEncrypt(out SignalOwnedBuffer result, SignalConstPointer destination,
        SignalBorrowedBuffer senderCertificate, byte messageType, SignalBorrowedBuffer message, SignalBorrowedBuffer groupId,
        SignalConstPointerStore identityStore);

    /// <summary>
    /// Returns the sender service id as a native string, which Unseal copies and then frees.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_sealed_sender_decrypt", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SealedSenderDecrypt(out SignalOwnedBuffer plaintext, out nint senderServiceId, out uint senderDeviceId,
        SignalBorrowedBuffer ciphertext, ulong now, SignalConstPointerStore identityStore, SignalConstPointerStore sessionStore,
        SignalConstPointerStore preKeyStore, SignalConstPointerStore signedPreKeyStore, SignalConstPointerStore kyberPreKeyStore,
        SignalConstPointerStore senderKeyStore);

    /// <summary>
    /// The distribution id is passed by value as a SignalUuid struct, built by
    /// SignalUuid.FromBytes.
    /// </summary>
    [DllImport(Lib, EntryPoint = "signal_sender_key_distribution_message_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SenderKeyDistributionMessageCreate(out SignalOwnedBuffer skdm, SignalConstPointer sender,
        SignalUuid distributionId, SignalConstPointerStore senderKeyStore);

    [DllImport(Lib, EntryPoint = "signal_process_sender_key_distribution_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ProcessSenderKeyDistributionMessage(SignalConstPointer sender, SignalBorrowedBuffer skdm,
        SignalConstPointerStore senderKeyStore);

    [DllImport(Lib, EntryPoint = "signal_group_encrypt_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint GroupEncryptMessage(out SignalOwnedBuffer message, SignalConstPointer sender,
        SignalUuid distributionId, SignalBorrowedBuffer plaintext, SignalConstPointerStore senderKeyStore);

    [DllImport(Lib, EntryPoint = "signal_group_decrypt_message", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint GroupDecryptMessage(out SignalOwnedBuffer plaintext, SignalConstPointer sender,
        SignalBorrowedBuffer message, SignalConstPointerStore senderKeyStore);
}
