/*
 * Produces and checks 64-byte XEdDSA signatures for Curve25519 keys. Sign clamps the private key,
 * derives the Edwards public key and nonce point with affine point arithmetic over BigInteger, and
 * packs R, s and the public key's sign bit into the signature. Verify turns the Montgomery u
 * coordinate into an Edwards y, restores the sign bit from the signature, clears it, and hands the
 * rest to BouncyCastle's Ed25519 verifier.
 */
using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.LibSignal;

/// <summary>
/// 基于 Curve25519 私钥的签名辅助（XEdDSA）：签名在托管代码里算，核验走 BouncyCastle 的 Ed25519。
/// </summary>
public static class XEd25519
{
    /// <summary>XEdDSA：直接以 Curve25519 私钥（钳位后的标量 a）签 message，签名可由对应的 Curve25519 公钥经 <see cref="Verify"/> 核验。
    /// Edwards 公钥 A = aB 的符号位放在签名最后一字节的最高位（Verify 从那里取回）。</summary>
    public static byte[] Sign(ReadOnlySpan<byte> curve25519PrivateKey, ReadOnlySpan<byte> message)
    {
        // Copying leaves the caller's key untouched; clamping clears the low three bits (a
        // multiple of 8), clears bit 255 and sets bit 254.
        var k = curve25519PrivateKey.ToArray();
        k[0] &= 248;
        k[31] &= 127;
        k[31] |= 64;
        var a = Scalar(k);
        var publicKey = Encode(Multiply(a));
        // r = hash1(k|M|Z) mod L（群的阶），hash1 的前缀是 2^256 - 2（小端），Z 为 64 字节随机数
        var prefix = Enumerable.Repeat((byte)0xFF, 32).ToArray();
        prefix[0] = 0xFE;
        // The 64 fresh random bytes make r, and so R and the signature, differ on each call for
        // the same key and message.
        var r = Scalar(SHA512.HashData(
            [.. prefix, .. k, .. message, .. RandomNumberGenerator.GetBytes(64)]));
        var R = Encode(Multiply(r));
        var h = Scalar(SHA512.HashData([.. R, .. publicKey, .. message]));
        var signature = new byte[64];
        R.CopyTo(signature, 0);
        ((r + h * a) % L).TryWriteBytes(signature.AsSpan(32), out _, isUnsigned: true, isBigEndian: false);
        signature[63] |= (byte)(publicKey[31] & 0x80);
        return signature;
    }

    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L =
        BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// d = -121665/121666 mod P, the curve constant used by Add.
    /// </summary>
    private static readonly BigInteger EdD = (P - 121665) * Inverse(121666) % P;
    private static readonly (BigInteger X, BigInteger Y) BasePoint =
        (BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202"), 4 * Inverse(5) % P);

    /// <summary>
    /// Fermat inversion: x^(P-2) mod P, valid because P is prime and x is non-zero mod P.
    /// </summary>
    private static BigInteger Inverse(BigInteger x) => BigInteger.ModPow(x, P - 2, P);

    /// <summary>
    /// Bytes are read as unsigned little-endian; 64-byte hashes are reduced mod L here as well.
    /// </summary>
    private static BigInteger Scalar(byte[] littleEndian) =>
        new BigInteger(littleEndian, isUnsigned: true, isBigEndian: false) % L;

    /// <summary>扭曲 Edwards 曲线 -x²+y²=1+dx²y² 上的（完备）加法。</summary>
    private static (BigInteger X, BigInteger Y) Add(
        (BigInteger X, BigInteger Y) p, (BigInteger X, BigInteger Y) q)
    {
        // t = d·x1·x2·y1·y2; both denominators, 1+t and 1−t, are inverted together with a single
        // ModPow.
        var t = EdD * p.X % P * q.X % P * p.Y % P * q.Y % P;
        var xDen = (1 + t) % P;
        // Adding P keeps the value non-negative, since BigInteger % keeps the sign of the
        // dividend.
        var yDen = (1 - t + P) % P;
        var inv = Inverse(xDen * yDen % P);
        return ((p.X * q.Y + p.Y * q.X) % P * yDen % P * inv % P, (p.Y * q.Y + p.X * q.X) % P * xDen % P * inv % P);
    }

    /// <summary>nB（B 为基点）。</summary>
    private static (BigInteger X, BigInteger Y) Multiply(BigInteger n)
    {
        (BigInteger X, BigInteger Y) result = (0, 1), addend = BasePoint;
        // Double-and-add from the low bit, starting at the identity (0,1). For n = 5 (binary 101):
        // result = B, addend becomes 2B, the zero bit is skipped, addend becomes 4B, result = B +
        // 4B = 5B. For n = 0 the identity is returned.
        for (; n > 0; n >>= 1, addend = Add(addend, addend))
            if (!n.IsEven)
                result = Add(result, addend);
        return result;
    }

    /// <summary>点的 32 字节编码：y（小端），最高位为 x 的奇偶。</summary>
    private static byte[] Encode((BigInteger X, BigInteger Y) point)
    {
        var bytes = new byte[32];
        // Y is below P < 2^255, so bit 255 is free for the parity of x.
        point.Y.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
        if (!point.X.IsEven)
            bytes[31] |= 0x80;
        return bytes;
    }

    public static bool Verify(ReadOnlySpan<byte> curve25519PublicKeyRaw,
                              ReadOnlySpan<byte> message,
                              ReadOnlySpan<byte> signature)
    {
        // Any exception from parsing or from BouncyCastle yields false instead of propagating.
        try
        {
            if (signature.Length != 64) return false;
            // X25519 公钥 32/33 bytes 兼容
            if (curve25519PublicKeyRaw.Length is not 32 and not 33) return false;
            // A 33-byte key is treated as carrying a leading type byte, which is dropped.
            var montgomery = curve25519PublicKeyRaw.Length == 33 ? curve25519PublicKeyRaw[1..] : curve25519PublicKeyRaw;
            var edPublic = MontgomeryToEdwards(montgomery);
            if (edPublic is null) return false;
            // XEdDSA：Edwards 公钥符号位取自签名最后一字节的最高位
            edPublic[31] |= (byte)(signature[63] & 0x80);
            var sig = signature.ToArray();
            // The carried sign bit is not part of s, so it is cleared before verification.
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
        // The top bit of u is ignored before reducing mod p.
        uBytes[31] &= 0x7F;
        var x = new System.Numerics.BigInteger(uBytes, isUnsigned: true, isBigEndian: false) % p;
        var denom = (x + 1) % p;
        // u = p − 1 makes u + 1 zero mod p, which has no inverse, so the key is rejected.
        if (denom.IsZero) return null;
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
        // Verifiers must pass these same stripped bytes as the message for Verify to succeed.
        var publicMinusType = Curve25519KeyPair.StripTypeByte(signedPreKeyPublicSerialized);
        return Sign(identityPrivate, publicMinusType);
    }
}
