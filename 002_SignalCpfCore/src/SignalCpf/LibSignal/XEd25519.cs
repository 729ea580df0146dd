/*
 * Produces and checks signatures keyed by Curve25519 keys. Sign hashes the private key with
 * SHA-512, uses the first 32 bytes as an Ed25519 seed, and signs with NSec when its probe succeeds
 * or with BouncyCastle otherwise. Verify always uses BouncyCastle: it converts the Montgomery
 * public key to an Edwards y coordinate, takes the sign bit from the top bit of the signature's
 * last byte, and clears that bit before checking. SignPreKey signs a serialized public key after
 * stripping its type byte.
 */
using NSec.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.LibSignal;

/// <summary>
/// 基于 Curve25519 私钥的签名辅助：NSec 可用时走原生实现，否则回落到 BouncyCastle。
/// </summary>
public static class XEd25519
{
    /// <summary>用 Ed25519 对 32-byte 私钥 seed 管理态签名 message。</summary>
    public static byte[] Sign(ReadOnlySpan<byte> curve25519PrivateKey, ReadOnlySpan<byte> message)
    {
        // 标准 Curve25519 -> Ed25519 种子：SHA-512(sk)[0..32]
        var seed = System.Security.Cryptography.SHA512.HashData(curve25519PrivateKey)[..32];
        // The choice of Ed25519 signer depends on the X25519 probe result; the probe's output
        // value is discarded.
        if (!NSecAvailability.TryX25519(out _))
            return SignManaged(seed, message);

        using var key = Key.Import(SignatureAlgorithm.Ed25519, seed, KeyBlobFormat.RawPrivateKey,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return SignatureAlgorithm.Ed25519.Sign(key, message);
    }

    private static byte[] SignManaged(byte[] seed, ReadOnlySpan<byte> message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(message.ToArray(), 0, message.Length);
        return signer.GenerateSignature();
    }


    public static bool Verify(ReadOnlySpan<byte> curve25519PublicKeyRaw,
                              ReadOnlySpan<byte> message,
                              ReadOnlySpan<byte> signature)
    {
        try
        {
            if (signature.Length != 64) return false;
            // X25519 公钥 32/33 bytes 兼容
            if (curve25519PublicKeyRaw.Length is not 32 and not 33) return false;
            // A 33-byte key is read as a type byte followed by the 32-byte coordinate, so only the
            // last 32 bytes are converted.
            var montgomery = curve25519PublicKeyRaw.Length == 33 ? curve25519PublicKeyRaw[1..] : curve25519PublicKeyRaw;
            var edPublic = MontgomeryToEdwards(montgomery);
            if (edPublic is null) return false;
            // XEdDSA：Edwards 公钥符号位取自签名最后一字节的最高位
            edPublic[31] |= (byte)(signature[63] & 0x80);
            var sig = signature.ToArray();
            sig[63] &= 0x7F;

            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(edPublic, 0));
            verifier.BlockUpdate(message.ToArray(), 0, message.Length);
            return verifier.VerifySignature(sig);
        }
        catch { return false; }
    }

    /// <summary>Montgomery u -> Edwards y = (u - 1) / (u + 1) mod p。</summary>
    private static byte[]? MontgomeryToEdwards(ReadOnlySpan<byte> u)
    {
        var p = System.Numerics.BigInteger.Pow(2, 255) - 19;
        var uBytes = u.ToArray();
        uBytes[31] &= 0x7F;
        var x = new System.Numerics.BigInteger(uBytes, isUnsigned: true, isBigEndian: false) % p;
        var denom = (x + 1) % p;
        // When u = p - 1, u + 1 is zero mod p and has no inverse, so the key is rejected.
        if (denom.IsZero) return null;
        // Division is done by multiplying with the Fermat inverse denom^(p-2) mod p; for example,
        // u = 0 gives y = (0 - 1) * 1 = p - 1.
        var y = (x - 1 + p) % p * System.Numerics.BigInteger.ModPow(denom, p - 2, p) % p;
        var result = new byte[32];
        y.TryWriteBytes(result, out _, isUnsigned: true, isBigEndian: false);
        return result;
    }

    /// <summary>
    /// 以 identity 私钥签 signedPreKey 公钥（去掉类型字节）。
    /// </summary>
    public static byte[] SignPreKey(ReadOnlySpan<byte> identityPrivate, ReadOnlySpan<byte> signedPreKeyPublicSerialized)
    {
        var publicMinusType = Curve25519KeyPair.StripTypeByte(signedPreKeyPublicSerialized);
        return Sign(identityPrivate, publicMinusType);
    }
}
