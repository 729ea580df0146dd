/*
 * Builds outgoing story protobuf messages, turns received or sent ones into stored `StoryItem`
 * records, and reads them back for display. `TryCreate` files a story under a conversation and
 * keeps the whole serialized message as `Payload`. `TryParse` rebuilds a message from that
 * payload, and `TryView` maps it to a render model. `CreateOutgoingText` and `CreateOutgoingFile`
 * produce a bare message, and `AttachGroup` adds group context to it afterwards. In `TryView` and
 * `Preview`, a text attachment takes precedence over a file attachment.
 */
using System;
using Google.Protobuf;
using Belvevio;
using SignalCpf.LibSignal.Native;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>StoryMessage 协议解码</summary>
public static class StoryMessageWire
{
    public static StoryItem? TryCreate(
        StoryMessage? story,
        string authorServiceId,
        long timestampMs,
        bool isOutgoing,
        string? localAci = null)
    {
        // A blank author or a zero or negative timestamp is rejected, since the expiry time is
        // derived from the timestamp.
        if (story == null || string.IsNullOrWhiteSpace(authorServiceId) || timestampMs <= 0)
        {
            return null;
        }

        // Only stories with a text or a file attachment are kept; any other kind yields null
        // rather than an empty item.
        if (story.TextAttachment == null && story.FileAttachment == null)
        {
            return null;
        }

        var groupConversationId = TryGroupConversationId(story);
        // A valid group master key decides the conversation. Otherwise, outgoing stories go under
        // the local ACI and incoming ones under the author. For example, an outgoing story with a
        // blank `localAci` falls back to `authorServiceId`.
        var conversationId = groupConversationId
                             ?? (isOutgoing
                                 ? (string.IsNullOrWhiteSpace(localAci) ? authorServiceId : localAci!)
                                 : authorServiceId);

        // `Payload` stores the full serialized message so that `TryParse` and `TryView` can
        // rebuild it later. `IsGroup` is true exactly when a group id was derived.
        return new StoryItem(
            authorServiceId.Trim(),
            timestampMs,
            StoryExpire.ExpiresAt(timestampMs),
            isOutgoing,
            IsGroup: groupConversationId != null,
            ConversationId: conversationId,
            Preview: Preview(story),
            AllowsReplies: story.AllowsReplies,
            Payload: story.ToByteArray());
    }

    public static StoryMessage? CreateOutgoingText(
        string? text,
        byte[]? profileKey,
        bool allowsReplies = true,
        StoryTextStyle textStyle = StoryTextStyle.Regular,
        Preview? preview = null,
        int background = 0,
        StoryTextBackground textBackground = StoryTextBackground.None)
    {
        // Text that fails normalization becomes null, but the story is still built when a preview
        // with a non-blank Url is given. This allows a link-only text story.
        var normalized = StorySend.TryNormalizeText(text);
        if (normalized == null
            && (preview == null || string.IsNullOrWhiteSpace(preview.Url)))
        {
            return null;
        }

        // The foreground color is always set to the default, whatever background is chosen.
        var story = new StoryMessage
        {
            AllowsReplies = allowsReplies,
            TextAttachment = new TextAttachment
            {
                TextStyle = StoryTextStyleWire.ToProto(textStyle),
                TextForegroundColor = StorySend.DefaultForeground
            }
        };
        // The background and text-background settings are written onto the same attachment by
        // their helper classes before the text and link preview are added.
        StoryBackgroundWire.Apply(story.TextAttachment, background);
        StoryTextBackgroundWire.Apply(story.TextAttachment, textBackground);
        if (normalized != null)
        {
            story.TextAttachment.Text = normalized;
        }
        StoryLinkPreviewWire.Attach(story, preview);

        // The profile key is copied only when it is exactly 32 bytes; any other length is left out
        // silently instead of failing.
        if (profileKey is { Length: 32 })
        {
            story.ProfileKey = ByteString.CopyFrom(profileKey);
        }

        return story;
    }

    public static StoryMessage? CreateOutgoingFile(
        AttachmentPointer? pointer,
        byte[]? profileKey,
        bool allowsReplies = true,
        string? caption = null)
    {
        // Only pointers whose content type `StorySend` accepts as media are turned into stories.
        if (pointer == null || !StorySend.IsMediaContentType(pointer.ContentType))
        {
            return null;
        }

        // A usable pointer needs a 64-byte key, a non-zero size and a set attachment identifier.
        // Each check returns null on failure.
        if (pointer.Key.Length != 64 || pointer.Size == 0)
        {
            return null;
        }

        if (pointer.AttachmentIdentifierCase == AttachmentPointer.AttachmentIdentifierOneofCase.None)
        {
            return null;
        }

        // The caption is written onto the caller's pointer object itself, which then becomes the
        // story's file attachment.
        StoryCaptionWire.Apply(pointer, caption);

        var story = new StoryMessage
        {
            AllowsReplies = allowsReplies,
            FileAttachment = pointer
        };

        if (profileKey is { Length: 32 })
        {
            story.ProfileKey = ByteString.CopyFrom(profileKey);
        }

        return story;
    }

    /// <summary>附加群组上下文（群 Story 发送）</summary>
    public static StoryMessage? AttachGroup(StoryMessage? story, byte[]? masterKey, uint revision)
    {
        // An invalid master key returns null, not the unchanged story. On success, the passed
        // message is modified in place and the same instance is returned.
        if (story == null || masterKey == null || masterKey.Length != 32)
        {
            return null;
        }

        story.Group = new GroupContextV2
        {
            MasterKey = ByteString.CopyFrom(masterKey),
            Revision = revision
        };
        return story;
    }

    public static StoryView? TryView(StoryMessage? story, string? localPath = null)
    {
        if (story == null)
        {
            return null;
        }

        var text = story.TextAttachment;
        if (text != null)
        {
            // The background is chosen as follows: a set solid color is used as is; a gradient
            // uses its start color from `GradientStart`; anything else, including the Color case
            // with no value, uses the fixed fallback constant.
            var bg = text.BackgroundCase == TextAttachment.BackgroundOneofCase.Color && text.HasColor
                ? text.Color
                : text.BackgroundCase == TextAttachment.BackgroundOneofCase.Gradient
                    ? GradientStart(text.Gradient)
                    : 0xFF1B1B1Bu;
            // A zero foreground counts as unset and is replaced by the default.
            var fg = text.TextForegroundColor != 0 ? text.TextForegroundColor : StorySend.DefaultForeground;
            return new StoryView(
                StoryViewKind.Text,
                text.Text ?? "",
                bg,
                fg,
                LocalPath: null,
                ContentType: null,
                TextStyle: StoryTextStyleWire.FromProto(text.TextStyle),
                PreviewUrl: StoryLinkPreviewWire.HasPreview(text) ? text.Preview.Url : null,
                PreviewTitle: StoryLinkPreviewWire.HasPreview(text) && !string.IsNullOrWhiteSpace(text.Preview.Title)
                    ? text.Preview.Title
                    : null,
                PreviewDescription: StoryLinkPreviewWire.HasPreview(text)
                                    && !string.IsNullOrWhiteSpace(text.Preview.Description)
                    ? text.Preview.Description
                    : null,
                TextBackgroundColor: text.HasTextBackgroundColor ? text.TextBackgroundColor : null);
        }

        var file = story.FileAttachment;
        if (file != null)
        {
            // The kind comes from a case-insensitive MIME prefix: "video/" gives Video, "image/"
            // gives Image, and anything else gives File. File views carry no text and zero colors.
            var mime = file.ContentType ?? "";
            var kind = mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                ? StoryViewKind.Video
                : mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                    ? StoryViewKind.Image
                    : StoryViewKind.File;
            return new StoryView(
                kind,
                "",
                0,
                0,
                LocalPath: localPath,
                ContentType: mime,
                Caption: StoryCaptionWire.Normalize(file.Caption));
        }

        // A story with neither attachment has no view.
        return null;
    }

    public static StoryMessage? TryParse(byte[]? payload)
    {
        // Null or empty payloads and malformed bytes all give null. Only
        // `InvalidProtocolBufferException` is caught; any other exception propagates.
        if (payload is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            return StoryMessage.Parser.ParseFrom(payload);
        }
        catch (InvalidProtocolBufferException)
        {
            return null;
        }
    }

    /// <summary>
    /// The gradient's first color is preferred when it is non-zero, then `StartColor`, then the
    /// fallback. For example, an empty color list with a `StartColor` of 0 gives the fallback.
    /// </summary>
    private static uint GradientStart(TextAttachment.Types.Gradient? gradient)
    {
        if (gradient == null)
        {
            return 0xFF1B1B1Bu;
        }
        if (gradient.Colors.Count > 0 && gradient.Colors[0] != 0)
        {
            return gradient.Colors[0];
        }
        return gradient.StartColor == 0 ? 0xFF1B1B1Bu : gradient.StartColor;
    }

    /// <summary>图片 Story 的本地路径（供引用块复用）</summary>
    public static string? TryQuoteImagePath(StoryItem? item)
    {
        // The local path is returned only when the stored payload parses to an Image view. An
        // unparseable payload gives a null story, `TryView` then returns null, and so does this
        // method.
        if (item == null || string.IsNullOrWhiteSpace(item.LocalPath))
        {
            return null;
        }

        var story = TryParse(item.Payload);
        var view = TryView(story, item.LocalPath);
        return view?.Kind == StoryViewKind.Image ? item.LocalPath : null;
    }

    /// <summary>
    /// Text stories use the link-preview list text. File stories use a fixed video or image label,
    /// or else the trimmed file name. Every other case falls through to the generic story label.
    /// </summary>
    public static string Preview(StoryMessage story)
    {
        var text = story.TextAttachment;
        if (text != null)
        {
            return StoryLinkPreviewWire.ListPreview(text.Text, text.Preview);
        }

        var file = story.FileAttachment;
        if (file != null)
        {
            var mime = file.ContentType ?? "";
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return "视频";
            }
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return "图片";
            }
            if (!string.IsNullOrWhiteSpace(file.FileName))
            {
                return file.FileName.Trim();
            }
        }

        return "动态";
    }

    public static string? TryGroupConversationId(StoryMessage story)
    {
        var group = story.Group;
        // A group id exists only when the master key is exactly 32 bytes; the id itself comes from
        // `GroupV2Native`.
        if (group?.MasterKey is not { Length: 32 })
        {
            return null;
        }

        return GroupV2Native.FromMasterKey(group.MasterKey.ToByteArray());
    }
}
