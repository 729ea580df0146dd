namespace SignalCpf.Controls.ViewModels;

/// <summary>
///     Stores one message translation request.
///     保存消息翻译请求。
/// </summary>
public sealed record MessageProcessRequest(
    string MessageId,
    string ConversationId,
    string Body,
    bool IsOutgoing,
    bool IsGroup,
    string? UserId);
