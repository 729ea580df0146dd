/*
 * Round-trips data through the attachment cipher, the XEd25519 signer and the storage-record
 * cipher, and checks that each one rejects a changed byte, message or key.
 */
using System.Security.Cryptography;
using System.Text;
using SignalCpf.LibSignal;
using SignalCpf.Net.Crypto;
using Xunit;

namespace TransApp.Tests.Signal;

public class CipherTests
{
    [Fact]
    public void Attachment_Decrypts_AndAChangedByteFailsItsDigest()
    {
        var plain = RandomNumberGenerator.GetBytes(1000);
        var enc = AttachmentCipher.Encrypt(plain);

        // The digest handed back is the SHA-256 of the ciphertext, not of the plaintext.
        Assert.Equal(SHA256.HashData(enc.Ciphertext), enc.Digest);
        Assert.True(enc.Ciphertext.Length > plain.Length + 16 + 32); // 补齐到分档长度
        Assert.Equal(plain, AttachmentCipher.Decrypt(enc.Ciphertext, enc.KeyMaterial, enc.PlaintextLength, enc.Digest));

        var changed = (byte[])enc.Ciphertext.Clone();
        // Flipping the lowest bit of byte 40 leaves the length unchanged, so only the integrity
        // checks can catch it.
        changed[40] ^= 1;
        var ex = Assert.Throws<InvalidOperationException>(() =>
            AttachmentCipher.Decrypt(changed, enc.KeyMaterial, enc.PlaintextLength, enc.Digest));
        Assert.Contains("摘要", ex.Message);
        // Without a digest argument the changed copy still throws, so rejection does not rest on
        // the digest check alone.
        Assert.Throws<InvalidOperationException>(() => AttachmentCipher.Decrypt(changed, enc.KeyMaterial, enc.PlaintextLength));
    }

    [Fact]
    public void XEd25519Signature_VerifiesWithTheCurve25519PublicKey_NotForAnotherMessage()
    {
        var privateKey = RandomNumberGenerator.GetBytes(32);
        var publicKey = new byte[32];
        // The public key is the X25519 base-point multiple of the random scalar, so the signature
        // is checked against a Montgomery-form key.
        Org.BouncyCastle.Math.EC.Rfc7748.X25519.ScalarMultBase(privateKey, 0, publicKey, 0);
        var message = Encoding.UTF8.GetBytes("signed pre-key");
        var signature = XEd25519.Sign(privateKey, message);
        Assert.True(XEd25519.Verify(publicKey, message, signature));
        Assert.False(XEd25519.Verify(publicKey, Encoding.UTF8.GetBytes("signed pre-kez"), signature));
    }

    [Fact]
    public void StorageRecord_DecryptsWithTheSameItemKeyOnly()
    {
        var storageKey = StorageCipher.DeriveStorageServiceKey(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        // The two raw identifiers differ only in their last byte, and each is also passed
        // Base64-encoded.
        byte[] rawA = [1, 2, 3, 4], rawB = [1, 2, 3, 5];
        var keyA = StorageCipher.DeriveItemKey(storageKey, [], rawA, Convert.ToBase64String(rawA));
        var keyB = StorageCipher.DeriveItemKey(storageKey, [], rawB, Convert.ToBase64String(rawB));
        var ikm = RandomNumberGenerator.GetBytes(32);
        var keyAIkm = StorageCipher.DeriveItemKey(storageKey, ikm, rawA, Convert.ToBase64String(rawA));
        var record = Encoding.UTF8.GetBytes("contact record");

        var blob = StorageCipher.Encrypt(keyA, record);

        Assert.Equal(record, StorageCipher.Decrypt(keyA, blob));
        // Three wrong keys must fail: one from a neighbouring identifier, one from the same
        // identifier with extra input key material, and a manifest key derived with argument 1.
        Assert.ThrowsAny<CryptographicException>(() => StorageCipher.Decrypt(keyB, blob));
        Assert.ThrowsAny<CryptographicException>(() => StorageCipher.Decrypt(keyAIkm, blob));
        Assert.ThrowsAny<CryptographicException>(() => StorageCipher.Decrypt(StorageCipher.DeriveManifestKey(storageKey, 1), blob));
    }
}
