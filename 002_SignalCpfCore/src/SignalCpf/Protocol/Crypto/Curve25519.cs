/*
 * Generates X25519 keys and computes shared secrets with BouncyCastle's RFC 7748 code. Keys are
 * raw 32-byte values. Agreement accepts the peer key with or without its 0x05 type prefix.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace SignalCpf.Protocol.Crypto;

/// <summary>X25519 生成密钥对与密钥协商（BouncyCastle）。</summary>
public static class Curve25519
{
    public static Curve25519KeyPair GenerateKeyPair()
    {
        var priv = RandomNumberGenerator.GetBytes(32);
        // Clamping sets the scalar bits X25519 requires before the public key is derived.
        X25519.ClampPrivateKey(priv);
        var pub = new byte[32];
        X25519.ScalarMultBase(priv, 0, pub, 0);
        return new Curve25519KeyPair(priv, pub);
    }

    /// <summary>共享密钥；对方公钥可带类型字节。</summary>
    public static byte[] CalculateAgreement(ReadOnlySpan<byte> remotePublicKey, ReadOnlySpan<byte> localPrivateKey)
    {
        var shared = new byte[32];
        // A failed agreement becomes a CryptographicException instead of returning an unusable
        // secret.
        if (!X25519.CalculateAgreement(localPrivateKey.ToArray(), 0, Curve25519KeyPair.StripTypeByte(remotePublicKey).ToArray(), 0, shared, 0))
            throw new CryptographicException("X25519 agreement failed");
        return shared;
    }
}
