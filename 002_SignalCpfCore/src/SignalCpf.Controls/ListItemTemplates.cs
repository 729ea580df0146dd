/*
 * Defines the callbacks that list-item templates bind to for conversation rows, media gallery
 * items and message items. Properties expose state or ready-made delegates, and methods forward a
 * user action to the owner.
 */
namespace SignalCpf.Controls;

public enum CardFrame
{
    Border,
    None,
}

public interface IConversationListItemActions
{
    bool HasUsernameLine { get; }

    /// <summary>
    /// These two delegates are nullable, so callers must check for null before invoking them.
    /// </summary>
    System.Action? CopyUsernameFromSettings { get; }

    global::System.Func<global::System.Threading.Tasks.Task>? UnblockFromSettings { get; }

    void RequestListMenu();
}

public interface IMediaGalleryItemActions
{
    System.Action CopySenderUsername { get; }

    void Open();

    void ShowInFolder();
}

public interface IMessageItemActions
{
    bool IsSelectionMode { get; }

    bool HasQuote { get; }

    string ReactEmoji1 { get; }

    string ReactEmoji2 { get; }

    string ReactEmoji3 { get; }

    System.Action CopySenderUsername { get; }

    System.Action CopyQuoteAuthorUsername { get; }

    System.Action CopyAdminDeleteUsername { get; }

    System.Action CopyReactionAuthorUsername { get; }

    System.Action CopyPollVoterUsername { get; }

    System.Action CopySharedContactUsername { get; }

    /// <summary>
    /// This takes an int index, the same way OpenMentionChip does, to choose which mention chip is
    /// acted on.
    /// </summary>
    System.Action<int> CopyMentionChipUsername { get; }

    void RequestContextMenu();

    void RequestToggleSelection();

    void RequestJumpToQuote();

    void RequestOpenStory();

    void OpenAttachment();

    void RequestViewOnce();

    void OpenBodyLink();

    void OpenLinkPreview();

    void RequestReply();

    void RequestForward();

    void RequestCopy();

    void RequestSave();

    void RequestEdit();

    void RequestDelete();

    void RequestReact(string emoji);

    /// <summary>
    /// The int index chooses which poll option the vote goes to.
    /// </summary>
    void RequestPollVote(int index);

    void RequestPollEnd();

    void RequestOpenSharedContact();

    void OpenMentionChip(int index);
}
