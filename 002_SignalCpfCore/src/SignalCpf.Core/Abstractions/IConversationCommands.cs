/*
 * Conversation operations: listing with a limit, getting Note to Self, creating groups, deleting
 * or clearing conversations, and per-conversation flags. It also covers timers, drafts, member
 * lists and media lists.
 */
using SignalCpf.Core.Models;
namespace SignalCpf.Core.Abstractions;

public interface IConversationCommands
{
    /// <summary>
    /// At most limit conversations are returned, 50 by default.
    /// </summary>
    Task<IReadOnlyList<Conversation>>
        ListConversationsAsync(int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>返回 Note to Self 会话。</summary>
    Task<Conversation>
        EnsureNoteToSelfAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 建群聊会话，<paramref name="memberServiceIds"/> 是成员的 service id。
    /// </summary>
    Task<Conversation>
        CreateGroupConversationAsync(string title, IReadOnlyList<string> memberServiceIds,
            CancellationToken cancellationToken = default);

    /// <summary>删除会话。</summary>
    Task DeleteConversationAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>清空会话消息，保留会话条目。</summary>
    Task ClearConversationMessagesAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task SetConversationPinnedAsync(string conversationId, bool pinned,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The unread count (an int) is set separately from the marked-unread flag (a bool) in
    /// SetConversationMarkedUnreadAsync.
    /// </summary>
    Task SetConversationUnreadAsync(string conversationId, int unreadCount,
        CancellationToken cancellationToken = default);

    Task SetConversationMarkedUnreadAsync(string conversationId, bool markedUnread,
        CancellationToken cancellationToken = default);

    Task SetConversationDontNotifyMentionsAsync(string conversationId, bool enabled,
        CancellationToken cancellationToken = default);

    Task SetConversationHiddenAsync(string conversationId, bool hidden,
        CancellationToken cancellationToken = default);

    /// <summary>设置 <see cref="Conversation.HideStory"/>。</summary>
    Task SetConversationHideStoryAsync(string conversationId, bool hideStory,
        CancellationToken cancellationToken = default);

    Task SetConversationArchivedAsync(string conversationId, bool archived,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The mute end is a long in milliseconds, as its name says, while the expire timer below is an
    /// int in seconds.
    /// </summary>
    Task SetConversationMutedUntilAsync(string conversationId, long mutedUntilMs,
        CancellationToken cancellationToken = default);

    Task SetConversationBlockedAsync(string conversationId, bool blocked,
        CancellationToken cancellationToken = default);

    /// <summary>设置消息请求状态。</summary>
    Task SetConversationMessageRequestAsync(string conversationId, bool pending,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The expire timer is given in seconds. Mixing it up with the millisecond mute value would be
    /// off by a factor of 1000.
    /// </summary>
    Task SetExpireTimerAsync(string conversationId, int expireTimerSeconds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// textStyles comes after cancellationToken, so callers usually pass it by name.
    /// </summary>
    Task SaveDraftAsync(string conversationId, string? draft,
        CancellationToken cancellationToken = default, IReadOnlyList<MessageTextStyle>? textStyles = null);

    /// <summary>列出某个群会话的成员。</summary>
    Task<IReadOnlyList<ContactInfo>> ListConversationMembersAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 列出某个会话里的附件。
    /// </summary>
    Task<IReadOnlyList<AttachmentInfo>> ListConversationMediaAsync(string conversationId,
        int limit = 80, CancellationToken cancellationToken = default);
}
