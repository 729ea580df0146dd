/*
 * Builds and reads the DeviceToDevice protobuf messages exchanged between members of a group call.
 * MediaKey and Leaving pass through Opaque, which wraps the serialized bytes with an urgency in a
 * Content's CallMessage.Opaque for one-to-one delivery. LeavingRtp, Heartbeat and TryReaction
 * return the bare message for the caller to send. TryGroupId turns a conversation id into the
 * group id placed in those messages, and TryParse decodes incoming bytes.
 */
using Belvevio;
using Google.Protobuf;
using Ringrtc.GroupCall;

namespace SignalCpf.Core.Util;

/// <summary>
/// 群通话成员间的 <see cref="DeviceToDevice"/> 消息：经 SFU（RTP 数据）或经 Signal 消息
/// （<c>CallMessage.Opaque</c>）发送的媒体密钥、离开、心跳与表情回应。
/// </summary>
public static class GroupCallOpaqueWire
{
    public const string GroupConversationPrefix = "group:";
    /// <summary>
    /// Group ids are 32 bytes, so the hex part of a conversation id must be exactly 64 characters.
    /// </summary>
    public const int GroupIdLength = 32;
    public const int MaxReactionLength = 64;

    /// <summary>群会话 id（<c>group:</c> + 32 字节群 id 的十六进制）→ 群 id；不是这种会话返回 <c>null</c>。</summary>
    public static byte[]? TryGroupId(string? conversationId)
    {
        // The prefix match ignores case, so "GROUP:" followed by 64 hex digits is accepted too.
        if (string.IsNullOrWhiteSpace(conversationId)
            || !conversationId.StartsWith(GroupConversationPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var hex = conversationId[GroupConversationPrefix.Length..];
        if (hex.Length != GroupIdLength * 2)
        {
            return null;
        }

        try
        {
            // FromHexString accepts upper- or lower-case digits. Any other character throws
            // FormatException, which becomes null here.
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static bool TryParse(byte[]? data, out DeviceToDevice? message)
    {
        message = null;
        // Null and empty arrays are refused before parsing, because an empty buffer would decode
        // into an all-default message.
        if (data is not { Length: > 0 })
        {
            return false;
        }

        try
        {
            // Malformed bytes raise InvalidProtocolBufferException, which yields false and leaves
            // message null.
            message = DeviceToDevice.Parser.ParseFrom(data);
            return true;
        }
        catch (InvalidProtocolBufferException)
        {
            return false;
        }
    }

    /// <summary>本端媒体密钥，经 1:1 Signal 消息发给每个群成员。</summary>
    public static Content MediaKey(byte[] groupId, byte ratchetCounter, byte[] secret, uint demuxId) =>
        Opaque(new DeviceToDevice
        {
            GroupId = ByteString.CopyFrom(groupId),
            MediaKey = new DeviceToDevice.Types.MediaKey
            {
                RatchetCounter = ratchetCounter,
                Secret = ByteString.CopyFrom(secret),
                DemuxId = demuxId,
            },
        }, CallMessage.Types.Opaque.Types.Urgency.HandleImmediately);

    /// <summary>离开通知，经 1:1 Signal 消息发给每个群成员。</summary>
    public static Content Leaving(byte[] groupId, uint demuxId) =>
        Opaque(new DeviceToDevice
        {
            GroupId = ByteString.CopyFrom(groupId),
            Leaving = new DeviceToDevice.Types.Leaving { DemuxId = demuxId },
        }, CallMessage.Types.Opaque.Types.Urgency.Droppable);

    /// <summary>经 SFU 广播的离开（发送方由 demux 标明）。</summary>
    public static DeviceToDevice LeavingRtp() =>
        new() { Leaving = new DeviceToDevice.Types.Leaving() };

    /// <summary>
    /// Presenting is assigned only when the caller passes a value. With null it stays at the new
    /// message's default, while the mute and sharing flags are always written.
    /// </summary>
    public static DeviceToDevice Heartbeat(bool audioMuted, bool videoMuted, bool sharingScreen, bool? presenting)
    {
        var heartbeat = new DeviceToDevice.Types.Heartbeat
        {
            AudioMuted = audioMuted,
            VideoMuted = videoMuted,
            SharingScreen = sharingScreen,
        };
        if (presenting is { } p)
        {
            heartbeat.Presenting = p;
        }

        return new DeviceToDevice { Heartbeat = heartbeat };
    }

    /// <summary>表情回应：去掉首尾空白，空或过长的不发不收。</summary>
    public static DeviceToDevice? TryReaction(string? value)
    {
        var trimmed = value?.Trim();
        // Whitespace-only input trims to empty and is refused. Length counts UTF-16 code units, so
        // emoji made of surrogate pairs use two each toward the limit of 64.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxReactionLength)
        {
            return null;
        }

        return new DeviceToDevice { Reaction = new DeviceToDevice.Types.Reaction { Value = trimmed } };
    }

    /// <summary>
    /// The serialized DeviceToDevice goes into CallMessage.Opaque.Data. MediaKey passes
    /// HandleImmediately, and Leaving passes Droppable.
    /// </summary>
    private static Content Opaque(DeviceToDevice message, CallMessage.Types.Opaque.Types.Urgency urgency) =>
        new()
        {
            CallMessage = new CallMessage
            {
                Opaque = new CallMessage.Types.Opaque
                {
                    Data = message.ToByteString(),
                    Urgency = urgency,
                },
            },
        };
}
