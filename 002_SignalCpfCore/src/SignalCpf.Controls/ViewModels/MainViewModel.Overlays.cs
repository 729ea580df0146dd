using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

/// <summary>
/// 新会话（<see cref="OverlayId.NewChat"/>，<see cref="NewChatStep.FindPhone"/>）：号码经 <see cref="IContactCommands.LookupPhoneAsync"/> 找到后列出并打开。
/// 会话设置（<see cref="OverlayId.ChatSettings"/>）：about、静音、限时消息、屏蔽，经 <see cref="IConversationCommands"/>。
/// 消息菜单（<see cref="OverlayId.MessageContextMenu"/>）：消息旁“…”打开，条目是 <see cref="IMessageItemActions"/> 的操作。
/// </summary>
public sealed partial class MainViewModel
{
    private IContactCommands Contacts => _client;

    [ObservableProperty] private NewChatStep _newChatStep = NewChatStep.FindPhone;
    [ObservableProperty] private string _newChatNumber = string.Empty;
    [ObservableProperty] private bool _isChatSettingsOpen;
    [ObservableProperty] private string? _chatSettingsAbout;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMessageMenuOpen))] private MessageItemViewModel? _menuMessage;

    public bool IsMessageMenuOpen => MenuMessage is not null;

    /// <summary>按注册页的区号规则拼出号码，查到后会话列出并打开；空号码或查不到时 StatusText 说明（浮层里显示）。</summary>
    [RelayCommand]
    private Task StartNewChatAsync()
    {
        if (!NewChatNumber.Any(char.IsDigit))
        {
            StatusText = "请输入手机号码";
            return Task.CompletedTask;
        }
        string e164 = E164(NewChatNumber);
        return RunAsync(async () =>
        {
            DirectoryLookup found = await Contacts.LookupPhoneAsync(e164, _life.Token);
            OnUi(() =>
            {
                if (Conversations.All(c => c.Id != found.ServiceId))
                    UpsertConversation(new Conversation(found.ServiceId, found.ServiceId, found.Number ?? e164, string.Empty, 0, 0, false));
                SelectedConversation = Conversations.First(c => c.Id == found.ServiceId);
                NewChatNumber = string.Empty;
                StatusText = string.Empty;
                IsNewChatOpen = false;
            });
        });
    }

    partial void OnIsChatSettingsOpenChanged(bool value)
    {
        ChatSettingsAbout = null;
        if (value && SelectedConversation is { } c)
            _ = RunAsync(async () =>
            {
                string? about = await Contacts.GetContactAboutAsync(c.Id, _life.Token);
                OnUi(() => ChatSettingsAbout = ConversationAbout.ForChatSettings(about, c.IsGroup, c.ServiceId == _currentUser?.ServiceId));
            }, quiet: true);
    }

    [RelayCommand]
    private Task ToggleChatMuteAsync() => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetConversationMutedUntilAsync(c.Id, c.IsMuted ? 0 : long.MaxValue, _life.Token))
        : Task.CompletedTask;

    [RelayCommand]
    private Task SetChatExpireTimerAsync(int seconds) => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetExpireTimerAsync(c.Id, seconds, _life.Token))
        : Task.CompletedTask;

    [RelayCommand]
    private Task ToggleChatBlockedAsync() => SelectedConversation is { } c
        ? RunAsync(() => _conversations.SetConversationBlockedAsync(c.Id, !c.IsBlocked, _life.Token))
        : Task.CompletedTask;
}
