/*
 * Declares story operations: listing, fetching and opening stories, their viewers, send states and
 * replies, distribution list upkeep, publishing text or file stories, and replying, reacting and
 * deleting. Stories are addressed by the pair of author service id and long timestampMs, while
 * distribution lists use a string id.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Abstractions;

public interface IStoryCommands
{
    Task<IReadOnlyList<StoryItem>> ListStoriesAsync(int limit = 50, CancellationToken cancellationToken = default);

    Task<StoryItem> GetStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default);

    Task<StoryView> OpenStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoryDistributionList>> ListStoryDistributionListsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoryViewer>> ListStoryViewersAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StorySendState>> ListStorySendStatesAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatMessage>> ListStoryRepliesAsync(string authorServiceId, long timestampMs, int limit = 50, CancellationToken cancellationToken = default);

    Task<StoryDistributionList> GetStoryDistributionListAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Members arrive as one membersText string; isBlockList is a separate flag from allowsReplies,
    /// and the saved list is returned.
    /// </summary>
    Task<StoryDistributionList> SaveStoryDistributionListAsync(string id, string name, string membersText, bool allowsReplies, bool isBlockList, CancellationToken cancellationToken = default);

    Task DeleteStoryDistributionListAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The token is the second parameter, so groupConversationId, distributionListId, textStyle,
    /// background and textBackground must follow it positionally or be named; textStyle defaults to
    /// Regular rather than the zero member Default.
    /// </summary>
    Task<int> PublishTextStoryAsync(
        string text,
        CancellationToken cancellationToken = default,
        string? groupConversationId = null,
        string? distributionListId = null,
        StoryTextStyle textStyle = StoryTextStyle.Regular,
        int background = 0,
        StoryTextBackground textBackground = StoryTextBackground.None);

    Task<int> PublishFileStoryAsync(string filePath, CancellationToken cancellationToken = default, string? groupConversationId = null, string? distributionListId = null, string? caption = null);

    Task<ChatMessage> ReplyToStoryAsync(string authorServiceId, long timestampMs, string body, CancellationToken cancellationToken = default);

    Task DeleteStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default);

    Task ReactToStoryAsync(string authorServiceId, long timestampMs, string emoji, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reply deletion takes a conversationId and messageId, not the author and timestamp pair.
    /// </summary>
    Task DeleteStoryReplyAsync(string conversationId, string messageId, CancellationToken cancellationToken = default);
}
