/*
 * Declares message operations for a conversation: paging and searching history, sending text,
 * files, stickers, polls and contacts, plus reactions, edits, deletes, receipts, typing state, GIF
 * search and sticker pack order. Calls that create a message return the resulting ChatMessage,
 * while reactions, deletes, receipts, typing, votes and poll termination return a bare Task.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Abstractions;

public interface IMessageCommands
{
    /// <summary>
    /// limit defaults to 50 here and in both search methods; SearchAllMessagesAsync takes no
    /// conversationId at all.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string conversationId, int limit = 50, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatMessage>> SearchMessagesAsync(string conversationId, string query, int limit = 50, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatMessage>> SearchAllMessagesAsync(string query, int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// cancellationToken comes before quoteMessageId and textStyles, so a caller supplying either
    /// must name them or pass the token positionally first.
    /// </summary>
    Task<ChatMessage> SendTextMessageAsync(string conversationId, string recipientServiceId, string body, CancellationToken cancellationToken = default, string? quoteMessageId = null, IReadOnlyList<MessageTextStyle>? textStyles = null);

    Task SendReactionAsync(string conversationId, string messageId, string emoji, CancellationToken cancellationToken = default);

    Task<ChatMessage> EditMessageAsync(string conversationId, string messageId, string body, CancellationToken cancellationToken = default, IReadOnlyList<MessageTextStyle>? textStyles = null);

    Task DeleteMessageAsync(string conversationId, string messageId, CancellationToken cancellationToken = default);

    Task SendReadReceiptAsync(string conversationId, string messageId, CancellationToken cancellationToken = default);

    Task SendTypingAsync(string conversationId, bool isTyping, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages a file against a messageId and returns its AttachmentInfo, whereas
    /// SendFileMessageAsync takes the file path directly.
    /// </summary>
    Task<AttachmentInfo> StageAttachmentAsync(string messageId, string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// viewOnce, voiceNote and gif are independent flags, each false by default; textStyles follows
    /// the token, so it must be named or come after an explicit token.
    /// </summary>
    Task<ChatMessage> SendFileMessageAsync(
        string conversationId,
        string recipientServiceId,
        string filePath,
        string? caption = null,
        bool viewOnce = false,
        bool voiceNote = false,
        bool gif = false,
        CancellationToken cancellationToken = default,
        IReadOnlyList<MessageTextStyle>? textStyles = null);

    /// <summary>
    /// Keyed by messageId alone, with no conversationId, and yields a string.
    /// </summary>
    Task<string> OpenViewOnceAsync(string messageId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StickerPackInfo>> ListStickerPacksAsync(CancellationToken cancellationToken = default);

    Task MoveStickerPackAsync(string packId, int delta, CancellationToken cancellationToken = default);

    Task<ChatMessage> SendStickerMessageAsync(
        string conversationId,
        string recipientServiceId,
        string packId,
        int stickerId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GifSearchHit>> SearchGifsAsync(string query, CancellationToken cancellationToken = default);

    Task<byte[]> DownloadGifAsync(string url, CancellationToken cancellationToken = default);

    Task RememberRecentGifAsync(GifSearchHit hit, CancellationToken cancellationToken = default);

    Task<ChatMessage> SendPollCreateAsync(
        string conversationId,
        string recipientServiceId,
        string question,
        IReadOnlyList<string> options,
        bool allowMultiple,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// optionIndexes is a list of ints, so one call can carry several choices.
    /// </summary>
    Task SendPollVoteAsync(
        string conversationId,
        string messageId,
        IReadOnlyList<int> optionIndexes,
        CancellationToken cancellationToken = default);

    Task SendPollTerminateAsync(
        string conversationId,
        string messageId,
        CancellationToken cancellationToken = default);

    Task<ChatMessage> SendContactMessageAsync(
        string conversationId,
        string recipientServiceId,
        string contactServiceId,
        CancellationToken cancellationToken = default);
}
