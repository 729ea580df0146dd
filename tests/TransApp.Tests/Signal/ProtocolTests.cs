/*
 * Runs sessions between a party backed by the native FFI layer and a party using the managed
 * implementation, each with its own SQLite store under a per-test temp root. Sessions start from
 * hand-built pre-key bundles. Sealed messages carry a sender certificate built and signed inside
 * the test. The tests cover one-to-one messaging in both directions, sealed sender, group sender
 * keys distributed over the pairwise session, and refusal of altered, expired or mismatched
 * messages.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

// 两方各用自己的存储：一方经 signal_ffi（FfiSignalProtocolService），一方是托管实现（ManagedSignalProtocol）
public class ProtocolTests : IDisposable
{
    /// <summary>
    /// A fresh GUID keeps each test instance's stores in a directory of their own.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "protocol-tests-" + Guid.NewGuid().ToString("N"));

    private readonly List<SqliteMessageStore> _stores = new();

    public void Dispose()
    {
        // Stores are disposed before their directory is deleted; a deletion failure with
        // IOException is ignored.
        _stores.ForEach(s => s.Dispose());
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private sealed record Party(ISignalProtocolService Protocol, AccountCredentials Account, GeneratedDeviceKeys Keys);

    /// <summary>
    /// Each party gets a new store, initialized before the protocol uses it, plus a random ACI on
    /// device 1. Keys are generated with post-quantum prekeys enabled, which BundleOf depends on.
    /// </summary>
    private async Task<Party> NewPartyAsync(bool native)
    {
        var store = new SqliteMessageStore(Path.Combine(_root, Guid.NewGuid().ToString("N")));
        _stores.Add(store);
        await store.InitializeAsync();
        var account = new AccountCredentials { Aci = Guid.NewGuid().ToString(), DeviceId = 1 };
        var protocol = native ? SignalProtocolFactory.Create(store, account) : new ManagedSignalProtocol(store, account);
        return new Party(protocol, account, await protocol.GenerateDeviceKeysAsync(account, enablePq: true));
    }

    // 服务器按上传的密钥给出的预密钥包
    private static RemotePreKeyBundle BundleOf(Party p) => new(
        p.Keys.RegistrationId, p.Keys.IdentityKey,
        p.Keys.SignedPreKey.KeyId, Convert.FromBase64String(p.Keys.SignedPreKey.PublicKey), Convert.FromBase64String(p.Keys.SignedPreKey.Signature),
        p.Keys.PreKeys[0].KeyId, Convert.FromBase64String(p.Keys.PreKeys[0].PublicKey),
        p.Keys.PqLastResortPreKey!.KeyId, Convert.FromBase64String(p.Keys.PqLastResortPreKey.PublicKey),
        Convert.FromBase64String(p.Keys.PqLastResortPreKey.Signature));

    // 服务器签发的发送者证书（格式见 stubs/libsignal/signal_ffi.c）
    private static byte[] CertificateOf(Party p, long expiresMs)
    {
        // The signer key is a type byte followed by 32 random bytes, so every certificate has a
        // fresh signer.
        var signer = new byte[33];
        signer[0] = Curve25519KeyPair.DjbType;
        RandomNumberGenerator.Fill(signer.AsSpan(1));
        var name = Encoding.UTF8.GetBytes(p.Account.Aci);
        // Layout: byte 0 left as is, expiry at 1 to 8, device id at 9 to 12, the 33-byte identity
        // key at 13 to 45, the name length at 46 to 47, then the UTF-8 ACI and the signer key. For
        // a 36-character ACI the body is 117 bytes.
        var body = new byte[1 + 8 + 4 + 33 + 2 + name.Length + 33];
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(1), expiresMs);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(9), (uint)p.Account.DeviceId);
        p.Keys.IdentityKey.CopyTo(body, 13);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(46), (ushort)name.Length);
        name.CopyTo(body, 48);
        signer.CopyTo(body, 48 + name.Length);
        // A 64-byte HMAC-SHA512, keyed with the signer bytes over a fixed label plus the body, is
        // appended; a 117-byte body gives 181 bytes.
        return [.. body, .. HMACSHA512.HashData(signer, (byte[])[.. "signal_ffi stand-in signature"u8, .. body])];
    }

    /// <summary>
    /// Certificates made here expire one day from now.
    /// </summary>
    private static byte[] Certificate(Party p) => CertificateOf(p, DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds());

    /// <summary>
    /// Each side processes the other's bundle, so both have sessions ready before either one sends.
    /// </summary>
    private static async Task<(Party Native, Party Managed)> SessionAsync(ProtocolTests t)
    {
        var native = await t.NewPartyAsync(native: true);
        var managed = await t.NewPartyAsync(native: false);
        await native.Protocol.ProcessPreKeyBundleAsync(managed.Account.Aci, 1, BundleOf(managed));
        await managed.Protocol.ProcessPreKeyBundleAsync(native.Account.Aci, 1, BundleOf(native));
        return (native, managed);
    }

    [Fact]
    public async Task FfiAndManaged_StartFromPreKeyBundles_AndTalkBothWays()
    {
        var alice = await NewPartyAsync(native: true);
        var bob = await NewPartyAsync(native: false);
        Assert.True(alice.Protocol.UsesNativeFfi);
        Assert.False(bob.Protocol.UsesNativeFfi);

        await alice.Protocol.ProcessPreKeyBundleAsync(bob.Account.Aci, 1, BundleOf(bob));
        var first = await alice.Protocol.EncryptAsync(bob.Account.Aci, 1, "你好，Bob"u8.ToArray());
        // Alice's first message is a pre-key message and carries bob's registration id.
        Assert.Equal(SignalEnvelopeType.PreKeyBundle, first.Type);
        Assert.Equal(bob.Keys.RegistrationId, first.RegistrationId);
        var received = await bob.Protocol.DecryptAsync(alice.Account.Aci, 1, first.Type, first.Ciphertext);
        Assert.Equal("你好，Bob", Encoding.UTF8.GetString(received.Plaintext));
        Assert.Equal(alice.Account.Aci, received.SenderServiceId);

        var reply = await bob.Protocol.EncryptAsync(alice.Account.Aci, 1, "hi Alice"u8.ToArray());
        // Bob built his session from alice's pre-key message, so his reply is already an ordinary
        // ciphertext.
        Assert.Equal(SignalEnvelopeType.Ciphertext, reply.Type);
        Assert.Equal(alice.Keys.RegistrationId, reply.RegistrationId);
        Assert.Equal("hi Alice"u8.ToArray(), (await alice.Protocol.DecryptAsync(bob.Account.Aci, 1, reply.Type, reply.Ciphertext)).Plaintext);

        // 收到回复后 Alice 的会话不再待确认：之后发普通消息
        var next = await alice.Protocol.EncryptAsync(bob.Account.Aci, 1, "second"u8.ToArray());
        Assert.Equal(SignalEnvelopeType.Ciphertext, next.Type);
        Assert.Equal("second"u8.ToArray(), (await bob.Protocol.DecryptAsync(alice.Account.Aci, 1, next.Type, next.Ciphertext)).Plaintext);
    }

    [Fact]
    public async Task SealedSender_HidesTheSender_AndNamesItFromTheCertificate()
    {
        var alice = await NewPartyAsync(native: true);
        var bob = await NewPartyAsync(native: false);
        await alice.Protocol.ProcessPreKeyBundleAsync(bob.Account.Aci, 1, BundleOf(bob));

        // Passing a certificate switches encryption to the sealed-sender envelope type.
        var sealedFirst = await alice.Protocol.EncryptAsync(bob.Account.Aci, 1, "sealed hello"u8.ToArray(), Certificate(alice));
        Assert.Equal(SignalEnvelopeType.UnidentifiedSender, sealedFirst.Type);
        // The sender ACI is passed empty; sender and device are taken from the certificate inside
        // the envelope.
        var opened = await bob.Protocol.DecryptAsync("", 1, sealedFirst.Type, sealedFirst.Ciphertext);
        Assert.Equal("sealed hello"u8.ToArray(), opened.Plaintext);
        Assert.Equal(alice.Account.Aci, opened.SenderServiceId);
        Assert.Equal(1, opened.SenderDeviceId);

        var sealedReply = await bob.Protocol.EncryptAsync(alice.Account.Aci, 1, "sealed reply"u8.ToArray(), Certificate(bob));
        var back = await alice.Protocol.DecryptAsync("", 1, sealedReply.Type, sealedReply.Ciphertext);
        Assert.Equal("sealed reply"u8.ToArray(), back.Plaintext);
        Assert.Equal(bob.Account.Aci, back.SenderServiceId);
    }

    [Fact]
    public async Task GroupSenderKey_DistributedThroughTheSession_OpensOnTheOtherSide()
    {
        var (native, managed) = await SessionAsync(this);
        // Each scenario runs in both directions, so each implementation both sends and receives.
        foreach (var (sender, receiver) in new[] { (native, managed), (managed, native) })
        {
            var distributionId = Guid.NewGuid().ToByteArray();
            // The cast assumes the protocol also implements the group sender-key interface.
            var senderKeys = (IGroupSenderKeyProtocol)sender.Protocol;
            // The distribution message travels over the pairwise session and is decrypted there.
            // The receiver must process it before any group message can be opened.
            var skdm = await sender.Protocol.EncryptAsync(receiver.Account.Aci, 1, await senderKeys.CreateDistributionMessageAsync(distributionId));
            var receivedSkdm = await receiver.Protocol.DecryptAsync(sender.Account.Aci, 1, skdm.Type, skdm.Ciphertext);
            await ((IGroupSenderKeyProtocol)receiver.Protocol).ProcessDistributionMessageAsync(sender.Account.Aci, 1, receivedSkdm.Plaintext);

            var groupMessage = await senderKeys.EncryptGroupMessageAsync(distributionId, "to the group"u8.ToArray());
            // The group ciphertext is sealed for this one receiver with the sender's certificate,
            // so it is opened as a sealed message.
            var payload = await senderKeys.SealSenderKeyAsync(receiver.Account.Aci, 1, groupMessage, Certificate(sender));
            var opened = await receiver.Protocol.DecryptAsync("", 1, payload.Type, payload.Ciphertext);
            Assert.Equal("to the group"u8.ToArray(), opened.Plaintext);
            Assert.Equal(sender.Account.Aci, opened.SenderServiceId);
        }
    }

    [Fact]
    public async Task TamperedOrUnprovenMessages_AreRefused()
    {
        var (native, managed) = await SessionAsync(this);
        foreach (var (sender, receiver) in new[] { (native, managed), (managed, native) })
        {
            var message = await sender.Protocol.EncryptAsync(receiver.Account.Aci, 1, "untouched"u8.ToArray());
            var tampered = message.Ciphertext.ToArray();
            tampered[^40] ^= 1;
            // A single flipped bit must make decryption throw.
            await Assert.ThrowsAnyAsync<Exception>(() => receiver.Protocol.DecryptAsync(sender.Account.Aci, 1, message.Type, tampered));
            // The intact copy still decrypts after the failed attempt, so a refused message leaves
            // the session usable.
            Assert.Equal("untouched"u8.ToArray(), (await receiver.Protocol.DecryptAsync(sender.Account.Aci, 1, message.Type, message.Ciphertext)).Plaintext);

            var sealedMessage = await sender.Protocol.EncryptAsync(receiver.Account.Aci, 1, "sealed"u8.ToArray(), Certificate(sender));
            var tamperedSealed = sealedMessage.Ciphertext.ToArray();
            tamperedSealed[40] ^= 1;
            // Altering a byte inside the sealed envelope must also be refused.
            await Assert.ThrowsAnyAsync<Exception>(() => receiver.Protocol.DecryptAsync("", 1, SignalEnvelopeType.UnidentifiedSender, tamperedSealed));

            // This certificate expired a minute ago, so the receiver refuses the message.
            var expired = await sender.Protocol.EncryptAsync(receiver.Account.Aci, 1, "late"u8.ToArray(),
                CertificateOf(sender, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds()));
            await Assert.ThrowsAnyAsync<Exception>(() => receiver.Protocol.DecryptAsync("", 1, SignalEnvelopeType.UnidentifiedSender, expired.Ciphertext));

            // 证书写的是接收方自己的身份，发送方拿不出它的私钥
            var borrowed = await sender.Protocol.EncryptAsync(receiver.Account.Aci, 1, "not me"u8.ToArray(), Certificate(receiver));
            await Assert.ThrowsAnyAsync<Exception>(() => receiver.Protocol.DecryptAsync("", 1, SignalEnvelopeType.UnidentifiedSender, borrowed.Ciphertext));
        }
    }
}
