/*
 * An immutable search result for one message. Its snippet comes from SearchSnippet over the body,
 * query and text styles, and its time label from the shared chat-time formatter. The caller fills
 * in the username line and copy action after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class GlobalSearchHitViewModel : IUsernameCopyActions
{
    public GlobalSearchHitViewModel(ChatMessage message, string conversationTitle, string query)
    {
        ConversationId = message.ConversationId;
        MessageId = message.Id;
        ConversationTitle = conversationTitle;
        // A null query is stored as empty, while SearchSnippet.Format receives the query as
        // passed.
        Query = query ?? "";
        Snippet = SearchSnippet.Format(message.Body, query, message.TextStyles);
        TimeLabel = ConversationItemViewModel.FormatChatTime(message.SentAtMs);
    }

    public string ConversationId { get; }
    public string MessageId { get; }
    public string ConversationTitle { get; }
    public string Query { get; }
    public string Snippet { get; }
    public string TimeLabel { get; }
    public string UsernameLine { get; set; } = "";
    public bool HasUsernameLine => !string.IsNullOrWhiteSpace(UsernameLine);
    public Action? CopyUsername { get; set; }
}
