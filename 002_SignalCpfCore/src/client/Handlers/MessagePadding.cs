/*
 * Pads message bodies to multiples of 160 bytes and reverses it, leaving unpadded input untouched.
 */
namespace SignalCpf.Protocol.Crypto;

/// <summary>
/// 加密前的正文补齐：正文后接结束标记 0x80，再补 0x00 到 160 字节的整数倍；
/// 解密后从尾部去掉 0x00 与结束标记。
/// </summary>
public static class MessagePadding
{
    public const int BlockSize = 160;
    public const byte EndMark = 0x80;

    public static byte[] Pad(ReadOnlySpan<byte> plaintext)
    {
        // One extra byte holds the end mark, then the total rounds up, so a length of 0 or 159
        // gives 160 and 160 gives 320.
        var length = (plaintext.Length + 1 + BlockSize - 1) / BlockSize * BlockSize;
        var padded = new byte[length];
        plaintext.CopyTo(padded);
        padded[plaintext.Length] = EndMark;
        return padded;
    }

    /// <summary>去补齐；尾部不是「0x80 后全 0x00」时原样返回（对方没补齐）。</summary>
    public static byte[] UnpadOrOriginal(byte[] padded)
    {
        for (var i = padded.Length - 1; i >= 0; i--)
        {
            if (padded[i] == 0x00)
                continue;
            // Trailing zeros are skipped and the first nonzero byte must be 0x80. Input that is
            // all zeros or empty comes back unchanged.
            return padded[i] == EndMark ? padded[..i] : padded;
        }

        return padded;
    }
}
