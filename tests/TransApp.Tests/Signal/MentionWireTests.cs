/*
 * Checks how mentions and text styles cross between the protobuf wire messages and the app's
 * models. One test serializes a received Content and reads mentions, styles, quote and display
 * text back from it. The other encodes outgoing text where a mention was typed as "@" plus an ACI.
 * Mentions can arrive as a text ACI or as 16 big-endian binary bytes, and both must come out as
 * the same ACI string.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using Xunit;

namespace TransApp.Tests.Signal;

public class MentionWireTests
{
    /// <summary>
    /// Fixed ACI strings act as the member identities, so expected mentions can be compared as
    /// plain values.
    /// </summary>
    private const string Alice = "6f1c2a4e-9a51-4b0e-8d3c-2b7f0e5d9a11";
    private const string Bob = "0b3a7f52-1c2d-4e5f-8a9b-0c1d2e3f4a5b";

    // 收到的消息：Content 经线上往返后，mention（文本与二进制 ACI）与样式照原样读出，越界的范围丢掉
    [Fact]
    public void ContentWithQuoteAndMentions_RoundTrips()
    {
        var body = "\uFFFC and \uFFFC: look";
        var data = new DataMessage
        {
            Body = body,
            Timestamp = 1_700_000_000_000,
            Quote = new DataMessage.Types.Quote { Id = 1_699_999_999_000, AuthorAci = Bob, Text = "earlier" },
        };
        data.BodyRanges.Add(new BodyRange { Start = 0, Length = 1, MentionAci = Alice });
        data.BodyRanges.Add(new BodyRange
        {
            Start = 6, Length = 1,
            MentionAciBinary = ByteString.CopyFrom(Guid.Parse(Bob).ToByteArray(bigEndian: true)),
        });
        data.BodyRanges.Add(new BodyRange { Start = 9, Length = 4, Style = BodyRange.Types.Style.Bold });
        // This italic range runs from 10 to 50, past the 13-character body, so ParseStyles drops
        // it and only the bold range is expected.
        data.BodyRanges.Add(new BodyRange { Start = 10, Length = 40, Style = BodyRange.Types.Style.Italic });

        // Serializing and reparsing makes the test read only what survives the wire format.
        var received = Content.Parser.ParseFrom(new Content { DataMessage = data }.ToByteArray()).DataMessage;

        Assert.Equal(new[] { new MessageMention(0, 1, Alice), new MessageMention(6, 1, Bob) }, MentionWire.Parse(received));
        Assert.Equal(new[] { new MessageTextStyle(9, 4, MessageTextStyleKind.Bold) }, MentionWire.ParseStyles(received));
        Assert.Equal(Bob, received.Quote.AuthorAci);
        Assert.Equal("earlier", received.Quote.Text);
        var names = new Dictionary<string, string> { [Alice] = "Alice", [Bob] = "Bob" };
        // Each placeholder is replaced by "@" plus the name the resolver returns for its mention's
        // ACI.
        Assert.Equal("@Alice and @Bob: look",
            MentionCodec.FormatForDisplay(received.Body, MentionWire.Parse(received), aci => names[aci]));
    }

    // 发出的消息：@ 后面打的是成员的 ACI 而不是名字时，整段 ACI 换成一个占位符，后面的字照留
    [Fact]
    public void MentionTypedAsAci_BecomesOnePlaceholder()
    {
        // "@" plus the 36-character ACI collapses to one placeholder at offset 0, and " hi " fills
        // offsets 1 to 4, so "@Bob" becomes the placeholder at offset 5.
        var (wire, mentions) = MentionCodec.Encode("@" + Alice + " hi @Bob", [(Alice, "Alice"), (Bob, "Bob")]);
        Assert.Equal("\uFFFC hi \uFFFC", wire);
        Assert.Equal(new[] { new MessageMention(0, 1, Alice), new MessageMention(5, 1, Bob) }, mentions);
    }
}
