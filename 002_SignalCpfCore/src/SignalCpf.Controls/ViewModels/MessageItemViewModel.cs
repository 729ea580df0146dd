/*
 * Adapts one ChatMessage to the bindable properties and commands used by a message row in a
 * thread. Nearly every property is recomputed from _message on each read, so Update swaps in the
 * new message and raises a change for all properties. It also clears the translation line when the
 * body or deletion state changed. Names, username lines and most user actions go through the
 * optional MainViewModel owner. With no owner, names fall back to the raw service id and
 * owner-routed actions do nothing, while copying and opening files or links still work.
 * Translation text and style, selection, revealed spoilers and the replied-to story are kept here
 * beside the message, and each raises its own notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CPF.Drawing;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

/// <summary>消息线程里的一条消息（MessageListItem / MessageHistoryDocument 的 DataContext）。</summary>
public sealed class MessageItemViewModel : ObservableObject, IMessageItemActions, IEmojiTextStyleSource, ISpoilerRevealTarget
{
    /// <summary>投票选项按钮的宽（MessageListItem：气泡最宽 400，减去气泡、投票块与按钮各自左右的内边距）。</summary>
    private const float PollOptionWidth = UiMetrics.MessageBubbleMaxWidth - 18 - 16 - 16;

    private readonly MainViewModel? _owner;
    /// <summary>
    /// Holds indices of revealed spoilers. Update does not touch this set, so a revealed spoiler
    /// stays revealed across new versions of the message.
    /// </summary>
    private readonly HashSet<int> _revealedSpoilers = new();
    /// <summary>
    /// Replaced only by Update. Every computed property below reads it afresh.
    /// </summary>
    private ChatMessage _message;
    private string _processedLine = string.Empty;
    private string? _processedForeground;
    private float _processedFontSize = MessageProcessingOverlay.DefaultFontSize;
    private bool _isSelectionMode;
    private bool _isSelected;
    private StoryItem? _story;

    public MessageItemViewModel(ChatMessage message, bool isGroup, string? senderLabel, bool showDayHeader, MainViewModel? owner = null)
    {
        _message = message;
        _owner = owner;
        IsGroup = isGroup;
        // Fixed at construction: only incoming group messages get a label, using the sender's
        // service id when no label is passed. An empty label also hides the sender username line.
        SenderLabel = isGroup && !message.IsOutgoing ? senderLabel ?? message.SenderServiceId : string.Empty;
        HasDayHeader = showDayHeader;
    }

    public ChatMessage Message => _message;
    public string Id => _message.Id;
    public string ConversationId => _message.ConversationId;
    public bool IsOutgoing => _message.IsOutgoing;
    public bool IsGroup { get; }
    public bool IsDeleted => _message.IsDeleted;
    public bool IsViewOnce => _message.IsViewOnce;
    public long SentAtMs => _message.SentAtMs;
    public MessageStatus Status => _message.Status;

    /// <summary>
    /// Precedence: deletion text first, then an empty body for view-once, then the body with
    /// mentions rendered as names.
    /// </summary>
    public string Body => _message.IsDeleted
        ? (_message.DeletedByAdminName is { Length: > 0 } admin ? $"此消息已被管理员 {admin} 删除" : "此消息已删除")
        : _message.IsViewOnce ? string.Empty : MentionCodec.FormatForDisplay(_message.Body ?? string.Empty, _message.Mentions, Name);
    public bool HasVisibleBody => Body.Length > 0;

    /// <summary>正文里的提及换成了名字：样式的位置随之按 <see cref="MentionCodec.WireToDisplayMap"/> 挪。</summary>
    public IReadOnlyList<MessageTextStyle> TextStyles
    {
        get
        {
            IReadOnlyList<MessageTextStyle> styles = _message.TextStyles ?? [];
            string wire = _message.Body ?? string.Empty;
            // Without styles or mention placeholders, wire and display positions coincide, so the
            // styles are returned unchanged.
            if (styles.Count == 0 || !wire.Contains(MentionCodec.Placeholder))
                return styles;
            // map translates a wire index to a display index and must have entries for 0 through
            // wire.Length. For example, a style with Start 4 and Length 2 becomes Start map[4] and
            // Length map[6] - map[4]; ends past the body are clamped to wire.Length first.
            int[] map = MentionCodec.WireToDisplayMap(wire, _message.Mentions, Name);
            return styles.Select(s =>
            {
                int start = map[Math.Clamp(s.Start, 0, wire.Length)];
                return s with { Start = start, Length = map[Math.Clamp(s.Start + s.Length, 0, wire.Length)] - start };
            }).ToList();
        }
    }
    /// <summary>
    /// Joins start, length and kind of every style into one string. RevealSpoiler raises a change
    /// on this property.
    /// </summary>
    public string TextStyleSignature => string.Join(";", TextStyles.Select(s => $"{s.Start},{s.Length},{s.Kind}"));
    public string SearchHighlightQuery { get; set; } = string.Empty;

    public string SenderLabel { get; }
    public bool HasSenderLabel => SenderLabel.Length > 0;
    public string SenderUsernameLine => HasSenderLabel ? UsernameLine(_message.SenderServiceId) : string.Empty;
    public bool HasSenderUsernameLine => SenderUsernameLine.Length > 0;

    public bool HasDayHeader { get; }
    public string DayHeader => ChatDayHeader.Format(_message.SentAtMs, DateTimeOffset.Now);
    public bool HasUnreadDivider { get; set; }
    public string UnreadDividerLabel => "未读消息";

    public string MetaLabel
    {
        get
        {
            // The time is shown in local HH:mm. Only outgoing messages get a status mark, so an
            // edited outgoing message that was read shows as "HH:mm 已编辑 ✓✓ 已读".
            string time = DateTimeOffset.FromUnixTimeMilliseconds(_message.SentAtMs).ToLocalTime().ToString("HH:mm");
            string edited = _message.EditedAtMs is not null ? " 已编辑" : string.Empty;
            if (!_message.IsOutgoing)
                return time + edited;
            string status = _message.Status switch
            {
                MessageStatus.Pending => " ○",
                MessageStatus.Sent => " ✓",
                MessageStatus.Delivered => " ✓✓",
                MessageStatus.Read => " ✓✓ 已读",
                MessageStatus.Failed => " ! 发送失败",
                _ => string.Empty,
            };
            return time + edited + status;
        }
    }

    public string BubbleBackground => _message.IsOutgoing ? AppTheme.BubbleOutgoing : AppTheme.BubbleIncoming;
    public string BubbleForeground => _message.IsOutgoing ? "#FFFFFF" : AppTheme.Text;

    // 附件
    private AttachmentInfo? FirstAttachment => _message.Attachments is { Count: > 0 } list ? list[0] : null;
    /// <summary>
    /// Only the first attachment is considered by every attachment property and action.
    /// </summary>
    public bool HasAttachment => FirstAttachment is not null;
    /// <summary>
    /// The text label appears when there is an attachment but no preview: the attachment is not an
    /// image, or its file is missing.
    /// </summary>
    public bool HasAttachmentLabel => HasAttachment && !HasImagePreview;
    /// <summary>
    /// The size is in KiB with at most one decimal: 1536 bytes gives "1.5 KB" and 2048 gives "2
    /// KB".
    /// </summary>
    public string AttachmentLabel => FirstAttachment is { } a ? $"{a.FileName} ({a.Size / 1024.0:0.#} KB)" : string.Empty;
    /// <summary>
    /// File.Exists is checked on every read. The image getter then loads the file from disk each
    /// time it is read and yields null if loading fails.
    /// </summary>
    public bool HasImagePreview => FirstAttachment is { } a && a.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && File.Exists(a.LocalPath);
    public Image? AttachmentPreviewImage => HasImagePreview ? TryLoad(FirstAttachment!.LocalPath) : null;
    public bool HasVoiceWaveform => FirstAttachment?.IsVoiceMessage == true;
    public string VoicePeaksCsv => string.Empty;

    // 阅后即焚
    public bool HasViewOncePlaceholder => _message.IsViewOnce;
    /// <summary>
    /// Only an incoming view-once message that has not been opened can be revealed. Outgoing ones
    /// always show as viewed.
    /// </summary>
    public bool CanRevealViewOnce => _message.IsViewOnce && !_message.IsViewOnceOpened && !_message.IsOutgoing;
    public string ViewOnceLabel => _message.IsViewOnceOpened || _message.IsOutgoing ? "已查看" : "查看一次的媒体";

    // 引用
    public bool HasQuote => _message.Quote is not null;
    public bool HasQuoteAuthor => HasQuote;
    public string QuoteAuthorLabel => _message.Quote?.AuthorServiceId is { } author ? Name(author) : string.Empty;
    public string QuoteAuthorUsernameLine => _message.Quote?.AuthorServiceId is { } author ? UsernameLine(author) : string.Empty;
    public bool HasQuoteAuthorUsernameLine => QuoteAuthorUsernameLine.Length > 0;
    public string QuoteLabel => QuoteShare.FormatLabel(_message.Quote);
    public bool HasQuoteThumbnail => _message.Quote?.ThumbnailPath is { } p && File.Exists(p);
    public Image? QuoteThumbnail => HasQuoteThumbnail ? TryLoad(_message.Quote!.ThumbnailPath!) : null;

    // 故事回复
    public bool HasStoryReply => _message.StoryContext is not null;
    /// <summary>
    /// _story is null both before SetStory is called and when the story was not found, and
    /// FormatQuoteLabel receives that as its first argument.
    /// </summary>
    public string StoryReplyLabel => HasStoryReply ? StoryReplyWire.FormatQuoteLabel(_story is not null, _story?.Preview) : string.Empty;
    public bool HasStoryReplyThumbnail => StoryMessageWire.TryQuoteImagePath(_story) is { } p && File.Exists(p);
    public Image? StoryReplyThumbnail => HasStoryReplyThumbnail ? TryLoad(_story!.LocalPath!) : null;

    // 链接预览与正文链接
    public bool HasLinkPreview => _message.LinkPreview is not null;
    public string LinkPreviewUrl => _message.LinkPreview?.Url ?? string.Empty;
    public string LinkPreviewTitle => _message.LinkPreview?.Title ?? string.Empty;
    public string LinkPreviewDescription => _message.LinkPreview?.Description ?? string.Empty;
    public bool HasLinkPreviewDescription => LinkPreviewDescription.Length > 0;
    public bool HasLinkPreviewImage => _message.LinkPreview?.ImagePath is { } p && File.Exists(p);
    public Image? LinkPreviewImage => HasLinkPreviewImage ? TryLoad(_message.LinkPreview!.ImagePath!) : null;
    public string BodyLinkUrl => HasLinkPreview ? string.Empty : FindUrl(Body);
    public bool HasBodyLink => BodyLinkUrl.Length > 0;

    // 共享联系人
    public bool HasSharedContact => _message.SharedContact is not null;
    public string SharedContactName => _message.SharedContact?.DisplayName ?? string.Empty;
    public string SharedContactDetail => _message.SharedContact?.Number ?? string.Empty;
    public bool HasSharedContactDetail => SharedContactDetail.Length > 0;
    public string SharedContactUsernameLine => _message.SharedContact?.ServiceId is { Length: > 0 } id ? UsernameLine(id) : string.Empty;
    public bool HasSharedContactUsernameLine => SharedContactUsernameLine.Length > 0;

    // 投票
    public bool HasPoll => _message.Poll is not null;
    public string PollQuestion => _message.Poll?.Question ?? string.Empty;
    public string PollHint => _message.Poll is { } p ? (p.IsTerminated ? "投票已结束" : p.AllowMultiple ? "可多选" : "单选") : string.Empty;
    public bool HasPollVoters => _message.Poll is { } p && PollMath.VoterCount(p) > 0;
    public string PollVotersLabel => _message.Poll is { } p ? $"{PollMath.VoterCount(p)} 人投票" : string.Empty;
    public string PollVoterUsernameLine => string.Empty;
    public bool HasPollVoterUsernameLine => false;
    /// <summary>
    /// Only the sender of a poll that has not ended can end it.
    /// </summary>
    public bool CanEndPoll => _message.Poll is { IsTerminated: false } && _message.IsOutgoing;
    /// <summary>
    /// There are ten fixed slots, so options past index 9 are not shown. A slot is visible only
    /// while its index is below the option count.
    /// </summary>
    public bool ShowPollOption0 => ShowPollOption(0);
    public bool ShowPollOption1 => ShowPollOption(1);
    public bool ShowPollOption2 => ShowPollOption(2);
    public bool ShowPollOption3 => ShowPollOption(3);
    public bool ShowPollOption4 => ShowPollOption(4);
    public bool ShowPollOption5 => ShowPollOption(5);
    public bool ShowPollOption6 => ShowPollOption(6);
    public bool ShowPollOption7 => ShowPollOption(7);
    public bool ShowPollOption8 => ShowPollOption(8);
    public bool ShowPollOption9 => ShowPollOption(9);
    public string PollOption0 => PollOption(0);
    public string PollOption1 => PollOption(1);
    public string PollOption2 => PollOption(2);
    public string PollOption3 => PollOption(3);
    public string PollOption4 => PollOption(4);
    public string PollOption5 => PollOption(5);
    public string PollOption6 => PollOption(6);
    public string PollOption7 => PollOption(7);
    public string PollOption8 => PollOption(8);
    public string PollOption9 => PollOption(9);
    public float PollBar0 => PollBar(0);
    public float PollBar1 => PollBar(1);
    public float PollBar2 => PollBar(2);
    public float PollBar3 => PollBar(3);
    public float PollBar4 => PollBar(4);
    public float PollBar5 => PollBar(5);
    public float PollBar6 => PollBar(6);
    public float PollBar7 => PollBar(7);
    public float PollBar8 => PollBar(8);
    public float PollBar9 => PollBar(9);

    private bool ShowPollOption(int index) => _message.Poll is { } p && index < p.Options.Count;
    private string PollOption(int index) => ShowPollOption(index) ? $"{_message.Poll!.Options[index]}  {PollMath.Tally(_message.Poll, index)}" : string.Empty;
    /// <summary>
    /// Scales PollMath.Bar's value by the button width. With the 400 bubble width, PollOptionWidth
    /// is 350, so a value of 0.5 draws a 175-wide bar; hidden slots get 0.
    /// </summary>
    private float PollBar(int index) => ShowPollOption(index) ? PollMath.Bar(_message.Poll!, index) * PollOptionWidth : 0f;

    // 表情回应
    public bool HasReactions => _message.Reactions is { Count: > 0 };
    /// <summary>
    /// Reactions are grouped by emoji, and the count is shown only above one: two hearts and one
    /// thumbs-up give "❤️2 👍".
    /// </summary>
    public string ReactionsLabel => HasReactions
        ? string.Join(" ", _message.Reactions!.GroupBy(r => r.Emoji).Select(g => g.Count() > 1 ? $"{g.Key}{g.Count()}" : g.Key))
        : string.Empty;
    public bool HasReactionAuthors => HasReactions;
    /// <summary>
    /// Author names are deduplicated after resolving, so two authors who resolve to the same
    /// display name appear once.
    /// </summary>
    public string ReactionAuthorsLabel => HasReactions ? string.Join("、", _message.Reactions!.Select(r => Name(r.AuthorServiceId)).Distinct()) : string.Empty;
    public string ReactionAuthorUsernameLine => string.Empty;
    public bool HasReactionAuthorUsernameLine => false;
    public string ReactEmoji1 => "❤️";
    public string ReactEmoji2 => "👍";
    public string ReactEmoji3 => "😂";

    public string AdminDeleteUsernameLine => string.Empty;
    public bool HasAdminDeleteUsernameLine => false;

    /// <summary>
    /// The five chip slots cover the first five mentions in order.
    /// </summary>
    public bool ShowMentionChip0 => MentionAci(0).Length > 0;
    public bool ShowMentionChip1 => MentionAci(1).Length > 0;
    public bool ShowMentionChip2 => MentionAci(2).Length > 0;
    public bool ShowMentionChip3 => MentionAci(3).Length > 0;
    public bool ShowMentionChip4 => MentionAci(4).Length > 0;
    public string MentionChip0Label => MentionChipLabel(0);
    public string MentionChip1Label => MentionChipLabel(1);
    public string MentionChip2Label => MentionChipLabel(2);
    public string MentionChip3Label => MentionChipLabel(3);
    public string MentionChip4Label => MentionChipLabel(4);
    public string MentionChip0Username => MentionChipUsername(0);
    public string MentionChip1Username => MentionChipUsername(1);
    public string MentionChip2Username => MentionChipUsername(2);
    public string MentionChip3Username => MentionChipUsername(3);
    public string MentionChip4Username => MentionChipUsername(4);
    public bool HasMentionChip0Username => MentionChipUsername(0).Length > 0;
    public bool HasMentionChip1Username => MentionChipUsername(1).Length > 0;
    public bool HasMentionChip2Username => MentionChipUsername(2).Length > 0;
    public bool HasMentionChip3Username => MentionChipUsername(3).Length > 0;
    public bool HasMentionChip4Username => MentionChipUsername(4).Length > 0;

    private string MentionChipLabel(int index) => MentionAci(index) is { Length: > 0 } aci ? "@" + Name(aci) : string.Empty;
    private string MentionChipUsername(int index) => MentionAci(index) is { Length: > 0 } aci ? UsernameLine(aci) : string.Empty;

    public bool CanAct => !_message.IsDeleted;

    public bool IsSelectionMode
    {
        get => _isSelectionMode;
        set => SetProperty(ref _isSelectionMode, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns true only when the value actually changed, so SelectionMark is
            // raised only then.
            if (SetProperty(ref _isSelected, value))
                OnPropertyChanged(nameof(SelectionMark));
        }
    }

    public string SelectionMark => _isSelected ? "☑" : "☐";

    // 翻译行（MessageProcessingOverlay 写入）
    public string ProcessedLine => _processedLine;
    public bool HasProcessedLine => _processedLine.Length > 0;
    public string ProcessedDisplay => _processedLine;
    public string ProcessedForeground => _processedForeground ?? AppTheme.MessageTranslation;
    public float ProcessedFontSize => _processedFontSize;

    public void SetProcessedLine(string? text)
    {
        // Null clears the line. An unchanged value returns early without raising any events.
        string value = text ?? string.Empty;
        if (string.Equals(_processedLine, value, StringComparison.Ordinal))
            return;
        _processedLine = value;
        OnPropertyChanged(nameof(ProcessedLine));
        OnPropertyChanged(nameof(HasProcessedLine));
        OnPropertyChanged(nameof(ProcessedDisplay));
    }

    public void ClearProcessedLine() => SetProcessedLine(null);

    /// <summary>
    /// Unlike SetProcessedLine, this always raises both notifications, even when the values are the
    /// same.
    /// </summary>
    public void SetProcessedStyle(string foreground, float fontSize)
    {
        _processedForeground = foreground;
        _processedFontSize = fontSize;
        OnPropertyChanged(nameof(ProcessedForeground));
        OnPropertyChanged(nameof(ProcessedFontSize));
    }

    /// <summary>故事回复所回的那条动态（<see cref="MainViewModel"/> 经 GetStoryAsync 找到；找不到为 null：已过期）。</summary>
    internal void SetStory(StoryItem? story)
    {
        _story = story;
        OnPropertyChanged(nameof(StoryReplyLabel));
        OnPropertyChanged(nameof(HasStoryReplyThumbnail));
        OnPropertyChanged(nameof(StoryReplyThumbnail));
    }

    /// <summary>同一条消息的新版本（状态、编辑、回应、删除）。</summary>
    public void Update(ChatMessage message)
    {
        // Only a change in body text (ordinal comparison) or in deletion state discards the
        // translation. Status, reaction or poll updates keep it.
        bool bodyChanged = !string.Equals(message.Body, _message.Body, StringComparison.Ordinal) || message.IsDeleted != _message.IsDeleted;
        _message = message;
        if (bodyChanged)
            ClearProcessedLine();
        // An empty property name tells bindings that every property may have changed. The named
        // raises for Body and MetaLabel follow it.
        OnPropertyChanged(string.Empty);
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(MetaLabel));
    }

    public bool IsSpoilerRevealed(int index) => _revealedSpoilers.Contains(index);

    public void RevealSpoiler(int index)
    {
        // A repeated index is not added again and raises nothing. A new one raises
        // TextStyleSignature so the view re-renders the styles.
        if (_revealedSpoilers.Add(index))
            OnPropertyChanged(nameof(TextStyleSignature));
    }

    /// <summary>
    /// Each read returns a new delegate, which reads the current username line when it is invoked
    /// rather than when it is created.
    /// </summary>
    public Action CopySenderUsername => () => Copy(SenderUsernameLine);
    public Action CopyQuoteAuthorUsername => () => Copy(QuoteAuthorUsernameLine);
    public Action CopyAdminDeleteUsername => () => Copy(AdminDeleteUsernameLine);
    public Action CopyReactionAuthorUsername => () => Copy(ReactionAuthorUsernameLine);
    public Action CopyPollVoterUsername => () => Copy(PollVoterUsernameLine);
    public Action CopySharedContactUsername => () => Copy(SharedContactUsernameLine);
    public Action<int> CopyMentionChipUsername => i => Copy(MentionChipUsername(i));

    public void RequestContextMenu() => _owner?.OnMessageMenuRequested(this);
    public void RequestToggleSelection() => IsSelected = !IsSelected;
    // 消息历史是一个文档（MessageHistoryDocument），没有按条定位；故事查看页属于故事
    public void RequestJumpToQuote() => _owner?.ShowStatus("引用：" + QuoteLabel);
    public void RequestOpenStory() => _owner?.ShowStatus(StoryReplyLabel);
    public void OpenAttachment() => OpenPath(FirstAttachment?.LocalPath);
    public void RequestViewOnce() => _owner?.OpenViewOnce(this);
    public void OpenBodyLink() => OpenLink(BodyLinkUrl);
    public void OpenLinkPreview() => OpenLink(LinkPreviewUrl);
    public void RequestReply() => _owner?.BeginReply(this);
    public void RequestForward() => _owner?.BeginForward(this);
    /// <summary>
    /// MessageCopyText builds the clipboard text from the body and the other content fields. A null
    /// result becomes empty, and Copy then does nothing.
    /// </summary>
    public void RequestCopy() => Copy(MessageCopyText.ForClipboard(_message.Body, _message.IsDeleted, _message.IsViewOnce,
        SharedContactName, SharedContactDetail, PollQuestion, FirstAttachment?.FileName) ?? string.Empty);
    public void RequestSave() => _owner?.SaveAttachment(FirstAttachment);
    public void RequestEdit() => _owner?.BeginEdit(this);
    public void RequestDelete() => _owner?.DeleteMessage(this);
    public void RequestReact(string emoji) => _owner?.React(this, emoji);
    public void RequestPollVote(int index) => _owner?.VotePoll(this, index);
    public void RequestPollEnd() => _owner?.EndPoll(this);
    /// <summary>
    /// The shared contact's number is copied to the clipboard rather than opened.
    /// </summary>
    public void RequestOpenSharedContact() => Copy(SharedContactDetail);
    public void OpenMentionChip(int index)
    {
        if (MentionAci(index) is { Length: > 0 } aci)
            _owner?.OpenChat(aci, Name(aci));
    }

    /// <summary>
    /// Out-of-range indices, including negative ones, and a message without mentions all yield an
    /// empty string, which hides the chip.
    /// </summary>
    private string MentionAci(int index) => _message.Mentions is { } m && index >= 0 && index < m.Count ? m[index].Aci : string.Empty;

    /// <summary>线程里的人名与用户名行：打开线程时读的联系人（<see cref="MainViewModel.NameOf"/>）。</summary>
    private string Name(string aci) => _owner?.NameOf(aci) ?? aci;
    private string UsernameLine(string aci) => _owner?.UsernameLineOf(aci) ?? string.Empty;

    private static void Copy(string text)
    {
        // Empty text is skipped, so the clipboard keeps its previous content.
        if (text.Length > 0)
            CPF.Input.Clipboard.SetData((CPF.Input.DataFormat.Text, text));
    }

    /// <summary>译文行上的“重译”。</summary>
    public void RequestRetranslate() => _owner?.Retranslate(this);

    private static string FindUrl(string text)
    {
        // Splits only on space, tab, CR and LF. Other separators, such as full-width punctuation,
        // stay inside the token.
        foreach (string part in text.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || part.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return part;
        }
        return string.Empty;
    }

    /// <summary>Signal 自己的链接由会话打开（<see cref="MainViewModel.TryOpenSignalLink"/>），别的交给浏览器。</summary>
    private void OpenLink(string url)
    {
        // Anything other than true, including a null owner, hands the URL to the shell.
        if (_owner?.TryOpenSignalLink(url) != true)
            OpenPath(url);
    }

    internal static Image? TryLoad(string path)
    {
        // Any exception while loading yields null, and the image is simply not shown.
        try { return Image.FromFile(path); }
        catch { return null; }
    }

    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        // The system shell opens the path or URL with its associated program. Failures are
        // ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }
}
