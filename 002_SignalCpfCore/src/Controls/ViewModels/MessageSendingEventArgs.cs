using System;
using System.Threading;
using System.Threading.Tasks;

namespace SignalCpf.Controls.ViewModels;

/// <summary>
///     Event data for an outgoing message before encryption.
///     消息加密前的发送事件数据。
/// </summary>
public sealed class MessageSendingEventArgs : EventArgs
{
    /// <summary>
    ///     Stores a replacement translator installed by an extension.
    /// </summary>
    private Func<CancellationToken, Task<string?>>? _asyncBody;

    public MessageSendingEventArgs(string body, string conversationId, string? serviceId, bool isGroup, bool isEdit)
    {
        // A null body or conversation id is stored as an empty string.
        Body = body ?? "";
        ConversationId = conversationId ?? "";
        ServiceId = serviceId;
        IsGroup = isGroup;
        IsEdit = isEdit;
    }

    /// <summary>Gets or sets the plain text. Set null/whitespace to fall back to the original input.</summary>
    public string Body { get; set; }

    /// <summary>Gets the Signal conversation identifier.</summary>
    public string ConversationId { get; }

    /// <summary>Gets the Signal service identifier of the recipient.</summary>
    public string? ServiceId { get; }

    /// <summary>Gets whether the conversation is a group conversation.</summary>
    public bool IsGroup { get; }

    /// <summary>Gets whether this is an edit operation.</summary>
    public bool IsEdit { get; }

    /// <summary>Gets or sets whether this send should be canceled.</summary>
    public bool Cancel { get; set; }

    /// <summary>Gets whether an extension replaced the asynchronous body.</summary>
    internal bool HasAsyncReplacement => _asyncBody != null;

    /// <summary>Installs an asynchronous replacement. The latest call wins.</summary>
    public void ReplaceAsync(Func<CancellationToken, Task<string?>> translator)
    {
        // A null translator throws. Otherwise it replaces any earlier one.
        ArgumentNullException.ThrowIfNull(translator);
        _asyncBody = translator;
    }

    /// <summary>Resolves the body that the native layer will encrypt.</summary>
    internal async Task<string?> ResolveBodyAsync(CancellationToken cancellationToken = default)
    {
        // A null result means nothing is sent. An installed replacement takes precedence over
        // Body, and Cancel is checked again after the await because it can be set meanwhile.
        // Exceptions from the translator propagate.
        if (Cancel) return null;
        if (_asyncBody is { } translator)
        {
            var translated =
                await translator(cancellationToken).ConfigureAwait(false);
            if (Cancel || string.IsNullOrWhiteSpace(translated)) return null;
            return translated.Trim();
        }

        // A blank Body yields null; otherwise the trimmed text is sent.
        return string.IsNullOrWhiteSpace(Body) ? null : Body.Trim();
    }
}
