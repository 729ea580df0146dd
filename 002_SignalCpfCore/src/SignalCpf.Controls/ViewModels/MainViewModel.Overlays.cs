/*
 * Holds the new-chat, chat-settings and message-menu state for the main view model. A phone
 * number, whether typed in the new-chat overlay or found in a Signal link, is looked up through
 * IContactCommands and opened with OpenChat. OpenChat adds a placeholder conversation when the
 * chat is not listed yet. Group invite links join the group and open the result. Chat settings
 * load the contact's about text when the overlay opens. Mute, expire-timer and block changes are
 * forwarded to the conversation commands for the selected conversation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

/// <summary>
/// 新会话（<see cref="OverlayId.NewChat"/>，<see cref="NewChatStep.FindPhone"/>）：号码经 <see cref="IContactCommands.LookupPhoneAsync"/> 找到后列出并打开；消息里的 Signal 链接也从这里打开。
/// 会话设置（<see cref="OverlayId.ChatSettings"/>）：about、静音、限时消息、屏蔽，经 <see cref="IConversationCommands"/>。
/// 消息菜单（<see cref="OverlayId.MessageContextMenu"/>）：消息旁“…”打开，条目是 <see cref="IMessageItemActions"/> 的操作。
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Contact lookups use the same client object, viewed through its IContactCommands interface.
    /// </summary>
    private IContactCommands Contacts => _client;

    [ObservableProperty] private NewChatStep _newChatStep = NewChatStep.FindPhone;
    [ObservableProperty] private string _newChatNumber = string.Empty;
    [ObservableProperty] private bool _isChatSettingsOpen;
    [ObservableProperty] private string? _chatSettingsAbout;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMessageMenuOpen))] private MessageItemViewModel? _menuMessage;

    public bool IsMessageMenuOpen => MenuMessage is not null;

    /// <summary>带“+”、tel: 或 #p/ 链接的号码按 <see cref="PhoneLookupText.TryExtract"/> 取出，本国号码按注册页的区号规则拼出；查到后会话列出并打开；
    /// 空号码、认不出的文字（如 UUID、群链接）或查不到时 StatusText 说明（浮层里显示）。</summary>
    [RelayCommand]
    private Task StartNewChatAsync()
    {
        // Input with no digit at all, such as an empty box or only spaces, is rejected before any
        // parsing.
        if (!NewChatNumber.Any(char.IsDigit))
        {
            StatusText = "请输入手机号码";
            return Task.CompletedTask;
        }
        string text = NewChatNumber.Trim();
        string? e164 = PhoneLookupText.TryExtract(text);
        if (e164 is null)
        {
            StatusText = "无法识别的手机号码";
            return Task.CompletedTask;
        }
        // A bare local number, meaning one without a leading '+', a 'tel:' prefix or a '#p/' link,
        // is rebuilt by E164 from the untrimmed input. In that case the extracted value is
        // replaced.
        if (!text.StartsWith('+') && !text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) && !text.Contains("#p/", StringComparison.OrdinalIgnoreCase))
            e164 = E164(NewChatNumber);
        return OpenPhoneChatAsync(e164);
    }

    /// <summary>按号码查到对方，会话列出并打开（新会话浮层、消息里的电话链接）。</summary>
    private Task OpenPhoneChatAsync(string e164) => RunAsync(async () =>
    {
        // The lookup supplies the service id. The chat title is the returned number when present,
        // otherwise the e164 that was searched.
        DirectoryLookup found = await Contacts.LookupPhoneAsync(e164, _life.Token);
        // The input is cleared and the overlay closed only after the lookup succeeds. If the
        // lookup throws, these steps never run and the typed number stays.
        OnUi(() =>
        {
            OpenChat(found.ServiceId, found.Number ?? e164);
            NewChatNumber = string.Empty;
            StatusText = string.Empty;
            IsNewChatOpen = false;
        });
    });

    /// <summary>打开和这个人的 1:1 会话（电话链接、消息里的提及）。</summary>
    internal void OpenChat(string serviceId, string title) => OpenConversation(new Conversation(serviceId, serviceId, title, string.Empty, 0, 0, false));

    private void OpenConversation(Conversation conversation)
    {
        // A conversation is inserted only when its id is missing from the list, so an existing one
        // keeps its title and state. Selection then uses the listed instance, not the argument.
        if (Conversations.All(c => c.Id != conversation.Id))
            UpsertConversation(conversation);
        SelectedConversation = Conversations.First(c => c.Id == conversation.Id);
    }

    /// <summary>消息里的链接按 <see cref="SignalAppLink.Classify"/>：电话链接像新会话那样打开会话，群邀请链接入群（会话列出并打开），
    /// 通话链接经通话浮层加入；别的（用户名链接也是：没有命令解析它）返回 false，交给浏览器。</summary>
    internal bool TryOpenSignalLink(string url)
    {
        switch (SignalAppLink.Classify(url))
        {
            // A phone link that yields no number fails the when clause and ends in default,
            // returning false.
            case SignalAppLinkKind.Phone when PhoneLookupText.TryExtract(url) is { } e164:
                // Returns true at once, while the lookup and opening run in the background.
                _ = OpenPhoneChatAsync(e164);
                return true;
            case SignalAppLinkKind.Group:
                _ = RunAsync(async () =>
                {
                    Conversation group = await _client.JoinGroupInviteLinkAsync(url, _life.Token);
                    OnUi(() => OpenConversation(group));
                });
                return true;
            // A call link whose URL does not parse also ends in default and is left to the
            // browser.
            case SignalAppLinkKind.CallLink when CallLinkUrl.TryParse(url, out byte[] rootKey):
                _ = RunAsync(() => Calls.JoinCallLinkAsync(rootKey, _life.Token));
                return true;
            default:
                return false;
        }
    }

    partial void OnIsChatSettingsOpenChanged(bool value)
    {
        // The about text is cleared on every open and close, so a previous chat's text is not
        // shown while the new one loads.
        ChatSettingsAbout = null;
        if (value && SelectedConversation is { } c)
            _ = RunAsync(async () =>
            {
                string? about = await Contacts.GetContactAboutAsync(c.Id, _life.Token);
                // The captured conversation c is used, so the text is built for the chat that was
                // selected when the overlay opened.
                OnUi(() => ChatSettingsAbout = ConversationAbout.ForChatSettings(about, c.IsGroup, c.ServiceId == _currentUser?.ServiceId));
            }, quiet: true);
    }

    /// <summary>
    /// A muted chat is unmuted by passing 0. Otherwise it is muted until long.MaxValue, which
    /// leaves no end time.
    /// </summary>
    [RelayCommand]
    private Task ToggleChatMuteAsync() => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetConversationMutedUntilAsync(c.Id, c.IsMuted ? 0 : long.MaxValue, _life.Token))
        : Task.CompletedTask;

    /// <summary>
    /// The seconds value comes from the command parameter and is passed through unchanged.
    /// </summary>
    [RelayCommand]
    private Task SetChatExpireTimerAsync(int seconds) => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetExpireTimerAsync(c.Id, seconds, _life.Token))
        : Task.CompletedTask;

    /// <summary>
    /// The new block state is the inverse of the conversation's current IsBlocked.
    /// </summary>
    [RelayCommand]
    private Task ToggleChatBlockedAsync() => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetConversationBlockedAsync(c.Id, !c.IsBlocked, _life.Token))
        : Task.CompletedTask;
}
