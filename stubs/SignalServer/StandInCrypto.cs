// 替身（stand-in）：服务器替身用到的 signal_ffi 替身约定（stubs/libsignal/signal_ffi.c 顶部）：
//   公钥 = 0x05|X25519 公钥；签名(64) = HMAC-SHA512(公钥33, "signal_ffi stand-in signature"|消息)
//   发送者证书 = 0|expires u64(毫秒)|device u32|身份33|nameLen u16|name(UTF-8 service id)|signer33|签名64
//   （signer = 服务器密钥的公钥，签名覆盖前面各字节；整数大端）
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace SignalServer;

public static class StandInCrypto
{
    private static readonly byte[] SignatureLabel = "signal_ffi stand-in signature"u8.ToArray();

    public static byte[] PublicOf(byte[] privateKey)
    {
        var pub = new byte[33];
        pub[0] = 0x05;
        X25519.ScalarMultBase(privateKey, 0, pub, 1);
        return pub;
    }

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
}
