/*
 * Format requires a 32-byte master key and a non-empty password, wraps them in the contents-V1
 * protobuf, and appends its unpadded URL-safe base64 to the prefix. TryParse reverses this after
 * GroupInviteLinkText.TryExtract has located the link. On any bad input it returns false with
 * empty arrays rather than throwing.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Util;

namespace SignalCpf.Core.Wire;

/// <summary>
/// 群邀请链接 <c>https://signal.group/#片段</c>：片段是 <see cref="GroupInviteLink"/>（contentsV1：
/// 群主密钥 32 字节 + 邀请口令）的 URL 安全 Base64。
/// </summary>
public static class GroupInviteLinkCodec
{
    public const string Prefix = "https://signal.group/#";
    public const int MasterKeyLength = 32;

    public static string Format(byte[] masterKey, byte[] password)
    {
        if (masterKey is not { Length: MasterKeyLength })
            throw new ArgumentException("Group master key must be 32 bytes", nameof(masterKey));
        if (password is not { Length: > 0 })
            throw new ArgumentException("Invite link password is empty", nameof(password));

        var link = new GroupInviteLink
        {
            ContentsV1 = new GroupInviteLink.Types.GroupInviteLinkContentsV1
            {
                GroupMasterKey = ByteString.CopyFrom(masterKey),
                InviteLinkPassword = ByteString.CopyFrom(password),
            },
        };
        return Prefix + UsernameLinkUrl.ToWebSafeBase64(link.ToByteArray());
    }

    public static bool TryParse(string? url, out byte[] masterKey, out byte[] password)
    {
        // The outputs start empty, so every false return leaves them as zero-length arrays.
        masterKey = [];
        password = [];
        var link = GroupInviteLinkText.TryExtract(url);
        if (link is null)
            return false;

        GroupInviteLink parsed;
        try
        {
            // The fragment is everything after Prefix.Length characters of the extracted link.
            // Base64 and protobuf errors turn into false.
            parsed = GroupInviteLink.Parser.ParseFrom(UsernameLinkUrl.FromWebSafeBase64(link[Prefix.Length..]));
        }
        catch (Exception ex) when (ex is FormatException or InvalidProtocolBufferException)
        {
            return false;
        }

        // Parsing mirrors the rules of Format: another contents case, a key that is not 32 bytes,
        // or an empty password all fail.
        if (parsed.ContentsCase != GroupInviteLink.ContentsOneofCase.ContentsV1
            || parsed.ContentsV1.GroupMasterKey.Length != MasterKeyLength
            || parsed.ContentsV1.InviteLinkPassword.IsEmpty)
            return false;

        masterKey = parsed.ContentsV1.GroupMasterKey.ToByteArray();
        password = parsed.ContentsV1.InviteLinkPassword.ToByteArray();
        return true;
    }
}
