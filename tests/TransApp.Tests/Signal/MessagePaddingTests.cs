/*
 * Checks MessagePadding: padding grows a message to a multiple of the block size with an end mark,
 * and unpadding restores it; input whose tail lacks a valid mark is returned as the same array.
 */
using SignalCpf.Protocol.Crypto;
using Xunit;

namespace TransApp.Tests.Signal;

public class MessagePaddingTests
{
    // 补齐到 160 字节的整数倍（至少多一个结束标记），去补齐后还原
    [Theory]
    [InlineData(160, 320)]
    public void Pad_ThenUnpad_GivesTheMessageBack(int length, int paddedLength)
    {
        // Every byte falls between 1 and 251, so the message itself never ends in zeros.
        var message = Enumerable.Range(1, length).Select(i => (byte)(i % 251 + 1)).ToArray();
        var padded = MessagePadding.Pad(message);
        // 160 bytes plus the end mark need 161 bytes, which rounds up to two blocks: 320.
        Assert.Equal(paddedLength, padded.Length);
        Assert.Equal(message, MessagePadding.UnpadOrOriginal(padded));
    }

    // 尾部不是「0x80 后全 0」：对方没补齐，原样返回
    [Fact]
    public void Unpad_WithoutTheEndMark_ReturnsTheInput()
    {
        var badMark = new byte[] { 0x0A, 0x03, 0x41, 0x00, 0x00 };
        Assert.Same(badMark, MessagePadding.UnpadOrOriginal(badMark));
        var allZero = new byte[MessagePadding.BlockSize];
        Assert.Same(allZero, MessagePadding.UnpadOrOriginal(allZero));
    }
}
