/*
 * Holds raw X25519 keys. StripTypeByte removes the first byte only from a 33-byte input that
 * starts with 0x05. Any other input, including a raw 32-byte key, passes through unchanged.
 */
namespace SignalCpf.Protocol.Crypto;

/// <summary>X25519 密钥对；序列化公钥为类型字节 0x05 ‖ 32 字节。</summary>
public sealed record Curve25519KeyPair(byte[] PrivateKey, byte[] PublicKeyRaw)
{
    public const byte DjbType = 0x05;

    /// <summary>去掉序列化公钥的类型字节（33 字节且以 0x05 开头时）。</summary>
    public static ReadOnlySpan<byte> StripTypeByte(ReadOnlySpan<byte> serializedPublicKey) =>
        serializedPublicKey.Length == 33 && serializedPublicKey[0] == DjbType ? serializedPublicKey[1..] : serializedPublicKey;
}
