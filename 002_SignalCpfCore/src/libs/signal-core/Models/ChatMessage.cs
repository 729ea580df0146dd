namespace SignalCpf.Core.Models;

/// <summary>一条聊天消息（存储、界面与事件共用的形状）。</summary>
public sealed record ChatMessage(
    string Id,
    string ConversationId,
    string SenderServiceId,
    string Body,
    long SentAtMs,
    long ReceivedAtMs,
    bool IsOutgoing,
    MessageStatus Status,
    IReadOnlyList<AttachmentInfo>? Attachments = null,
    MessageQuote? Quote = null,
    bool IsDeleted = false,
    int ExpireTimerSeconds = 0,
    long? ExpireAtMs = null,
    long? EditedAtMs = null,
    IReadOnlyList<MessageMention>? Mentions = null,
    LinkPreview? LinkPreview = null,
    bool IsViewOnce = false,
    bool IsViewOnceOpened = false,
    PollInfo? Poll = null,
    SharedContactInfo? SharedContact = null,
    bool SealedSenderIndicator = false,
    IReadOnlyList<MessageTextStyle>? TextStyles = null,
    MessageStoryContext? StoryContext = null,
    IReadOnlyList<MessageReaction>? Reactions = null,
    string? DeletedByAdminName = null);
