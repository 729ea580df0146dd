/*
 * Names the main window's navigation tabs, settings sections, story composer targets and new-chat
 * steps. It also declares the bridge the view model uses to ask the host window to present,
 * activate or close its window, or to show the account list.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SignalCpf.Contracts.V1;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using MessageStatus = SignalCpf.Contracts.V1.MessageStatus;

namespace SignalCpf.Controls.ViewModels;

public enum MainNavTab
{
    Chats,
    Calls,
    Stories,
}

public enum SettingsSection
{
    Profile,
    General,
    Appearance,
    Chats,
    Notifications,
    Privacy,
    DataUsage,
}

public enum StoryComposerTargetKind
{
    MyStory,
    DistributionList,
    Group,
    New,
}

public enum NewChatStep
{
    Home,
    CreateGroup,
    FindUsername,
    FindPhone,
    JoinLink,
}

public interface IAccountWindowBridge
{
    /// <summary>
    /// Every member except ShowAccountList takes the MainViewModel the request concerns.
    /// </summary>
    void Present(MainViewModel viewModel);

    void Activate(MainViewModel viewModel);

    void ShowAccountList();

    void Close(MainViewModel viewModel);
}
