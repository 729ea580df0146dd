// 替身（stand-in）：服务器替身用到的 signal_ffi 替身约定（stubs/libsignal/signal_ffi.c 顶部）：
//   公钥 = 0x05|X25519 公钥；签名(64) = HMAC-SHA512(公钥33, "signal_ffi stand-in signature"|消息)
//   发送者证书 = 0|expires u64(毫秒)|device u32|身份33|nameLen u16|name(UTF-8 service id)|signer33|签名64
//   （signer = 服务器密钥的公钥，签名覆盖前面各字节；整数大端）
//   K_srv = HMAC-SHA256("signal_ffi stand-in server", 服务器公开参数)，公开参数是 002 所用的官方参数
//   （与客户端同读 SIGNAL_SERVER_PROFILE：staging 时用 staging 的）；kdf(ikm, label, n) = HKDF-SHA256(salt "signal_ffi stand-in", ikm, info label)
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc7748;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public static class StandInCrypto
{
    private static readonly byte[] SignatureLabel = "signal_ffi stand-in signature"u8.ToArray();

    public static byte[] PublicOf(byte[] privateKey)
    {
        var pub = new byte[33];
        pub[0] = Curve25519KeyPair.DjbType;
        X25519.ScalarMultBase(privateKey, 0, pub, 1);
        return pub;
    }

    /// <summary>
    /// libsignal signs with XEdDSA using the private key and verifies with the public key; this
    /// stub's signature is instead an HMAC-SHA512 keyed by the 33-byte public key alone.
    /// </summary>
    public static byte[] Sign(byte[] publicKey, byte[] message) => HMACSHA512.HashData(publicKey, (byte[])[.. SignatureLabel, .. message]);

    public static bool Verify(string? publicKeyBase64, string? messageBase64, string? signatureBase64)
    {
        try
        {
            var sig = Convert.FromBase64String(signatureBase64 ?? "");
            return sig.Length == 64 && CryptographicOperations.FixedTimeEquals(
                Sign(Convert.FromBase64String(publicKeyBase64 ?? ""), Convert.FromBase64String(messageBase64 ?? "")), sig);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>给一台设备签发一天有效的发送者证书。</summary>
    public static byte[] SenderCertificate(string aci, int device, byte[] identityKey, byte[] serverPublicKey)
    {
        var name = Encoding.UTF8.GetBytes(aci);
        var cert = new byte[1 + 8 + 4 + 33 + 2 + name.Length + 33];
        var expires = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        BinaryPrimitives.WriteUInt64BigEndian(cert.AsSpan(1), (ulong)expires);
        BinaryPrimitives.WriteUInt32BigEndian(cert.AsSpan(9), (uint)device);
        identityKey.CopyTo(cert, 13);
        BinaryPrimitives.WriteUInt16BigEndian(cert.AsSpan(46), (ushort)name.Length);
        name.CopyTo(cert, 48);
        serverPublicKey.CopyTo(cert, 48 + name.Length);
        return [.. cert, .. Sign(serverPublicKey, cert)];
    }

    public static byte[] ServerKey()
    {
        var staging = (Environment.GetEnvironmentVariable("SIGNAL_SERVER_PROFILE") ?? "").Trim().Equals("staging", StringComparison.OrdinalIgnoreCase);
        return HMACSHA256.HashData("signal_ffi stand-in server"u8.ToArray(), GroupV2AuthNative.OfficialServerPublicParams(staging));
    }

    public static byte[] Kdf(byte[] ikm, string label, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, "signal_ffi stand-in"u8.ToArray(), Encoding.ASCII.GetBytes(label));

    /// <summary>HMAC-SHA256(key, label|各段)。</summary>
    public static byte[] Mac(byte[] key, string label, params byte[][] parts) =>
        HMACSHA256.HashData(key, (byte[])[.. Encoding.ASCII.GetBytes(label), .. parts.SelectMany(p => p)]);

    /// <summary>17 字节的 service id：种类（0 ACI，1 PNI）|uuid 大端。</summary>
    public static byte[] ServiceIdBytes(string uuid, bool pni)
    {
        var bytes = new byte[17];
        bytes[0] = pni ? (byte)1 : (byte)0;
        Guid.Parse(uuid).TryWriteBytes(bytes.AsSpan(1), bigEndian: true, out _);
        return bytes;
    }

    /// <summary>
    /// 到期的 ProfileKey 凭证的回应(497) = 0|uid17|commitment97|exp8|mac32|kdf(mac,"resp",342)，
    /// mac = HMAC(K_srv,"ExpiringProfileKeyCredential"|uid|commitment|exp)；exp = 今天零点（UTC 秒）+ 7 天。
    /// </summary>
    public static byte[] ExpiringProfileKeyCredential(byte[] uid17, byte[] commitment97)
    {
        var exp = new byte[8];
        var today = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400 * 86400;
        BinaryPrimitives.WriteUInt64BigEndian(exp, (ulong)(today + 7 * 86400));
        var mac = Mac(ServerKey(), "ExpiringProfileKeyCredential", uid17, commitment97, exp);
        return [0, .. uid17, .. commitment97, .. exp, .. mac, .. Kdf(mac, "resp", 342)];
    }
}
