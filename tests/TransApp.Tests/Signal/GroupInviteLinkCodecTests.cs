/*
 * Tests GroupInviteLinkCodec. A 32-byte master key and a 16-byte password are formatted into an
 * invite URL without "=" padding and parsed back even from surrounding text. Links of another
 * form, with invalid base64 or with too little content are refused, with both outputs left empty.
 */
using SignalCpf.Core.Wire;
using Xunit;

namespace TransApp.Tests.Signal;

public class GroupInviteLinkCodecTests
{
    [Fact]
    public void Format_ThenParse_GivesTheKeyAndPasswordBack()
    {
        // The bytes 0, 7, 14 and so on up to 217 differ at every position, so a swapped or
        // truncated field shows up in the comparison.
        var masterKey = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
        var password = new byte[] { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0, 255, 254, 253, 252, 251, 250 };

        var url = GroupInviteLinkCodec.Format(masterKey, password);

        Assert.StartsWith("https://signal.group/#", url);
        Assert.DoesNotContain('=', url);
        // 粘贴时夹在文字里也认
        Assert.True(GroupInviteLinkCodec.TryParse("加入我们： " + url + " 谢谢", out var key, out var pass));
        Assert.Equal(masterKey, key);
        Assert.Equal(password, pass);
    }

    [Theory]
    [InlineData("https://signal.me/#eu/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("https://example.com/#CjQKIAABAgMEBQYHCAkKCwwNDg8QERITFBUWFxgZGhscHR4fEhAA")]
    [InlineData("https://signal.group/#not*base64")]
    [InlineData("https://signal.group/#CgA")]
    public void TryParse_ForeignOrBrokenLink_IsRefused(string url)
    {
        // On refusal, both out arrays are expected to be empty rather than null.
        Assert.False(GroupInviteLinkCodec.TryParse(url, out var key, out var pass));
        Assert.Empty(key);
        Assert.Empty(pass);
    }
}
