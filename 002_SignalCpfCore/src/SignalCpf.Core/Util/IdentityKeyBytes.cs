/*
 * Normalize prefixes a 32-byte key with DjbType. Any other length, including an already prefixed
 * 33-byte key, comes back as an unchanged copy.
 */
namespace SignalCpf.Core.Util;

/// <summary>身份公钥的两种写法（32 字节裸钥 / 33 字节带 0x05 类型前缀）统一成带前缀的序列化形式。</summary>
public static class IdentityKeyBytes
{
    public const byte DjbType = 0x05;

    public static byte[] Normalize(byte[] key)
    {
        if (key.Length == 32)
        {
            var prefixed = new byte[33];
            prefixed[0] = DjbType;
            key.CopyTo(prefixed, 1);
            return prefixed;
        }

        return (byte[])key.Clone();
    }
}
