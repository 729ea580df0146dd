/*
 * Holds call state and call commands for the main view model. ShowCall stores the latest
 * DirectCallSession, and every flag and label the call overlay binds to is derived from that one
 * property. The commands forward to ICallCommands on the shared client through RunAsync, using the
 * lifetime token. None of them set CallSession themselves, so the overlay changes only when a new
 * session arrives. Mute and camera flags are flipped locally before the request is sent, and they
 * are reset when the session becomes null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

/// <summary>
/// 通话浮层（<see cref="OverlayId.Call"/>）：来电时显示接听/拒绝，通话中显示挂断、静音、摄像头与通话链接的放行。
/// 通话记录列表（<see cref="OverlayId.CallsMenu"/>）。命令经 <c>app.Client</c> 的 <see cref="ICallCommands"/> 执行，
/// 状态来自 <see cref="SidecarEvent.CallSessionChanged"/> 与 <see cref="SidecarEvent.CallHistoryChanged"/>。
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Call commands use the same client object, viewed through its ICallCommands interface.
    /// </summary>
    private ICallCommands Calls => _client;

    /// <summary>
    /// Every property listed here reads CallSession, so assigning a new session raises change
    /// notifications for all of them at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCallOverlayVisible), nameof(IsCallIncoming), nameof(IsInCall), nameof(IsVideoCall), nameof(CallTitle), nameof(CallStatusLabel), nameof(HasPendingCallJoiner))]
    private DirectCallSession? _callSession;
    [ObservableProperty] private bool _isCallMuted;
    [ObservableProperty] private bool _isCallCameraMuted;
    [ObservableProperty] private bool _isCallHistoryOpen;
    [ObservableProperty] private IReadOnlyList<CallHistoryItemViewModel> _callHistory = [];

    public bool IsCallOverlayVisible => CallSession is not null;
    public bool IsCallIncoming => CallSession?.Phase == DirectCallPhase.IncomingRinging;
    /// <summary>
    /// Any phase other than incoming ringing counts as in a call, including outgoing ringing and
    /// connecting. A null session gives false.
    /// </summary>
    public bool IsInCall => CallSession is { Phase: not DirectCallPhase.IncomingRinging };
    /// <summary>
    /// The call counts as video if either the session's Video flag is set or its media kind is
    /// Video.
    /// </summary>
    public bool IsVideoCall => CallSession is { } s && (s.Video || s.Media == DirectCallMediaKind.Video);
    /// <summary>
    /// The approve and deny controls need both someone waiting and an admin passkey. A pending
    /// count without a passkey gives false.
    /// </summary>
    public bool HasPendingCallJoiner => CallSession is { PendingCount: > 0, CallLinkAdminPasskey: not null };

    /// <summary>通话条的标题：通话链接名、会话标题、“通话链接”或会话 id。</summary>
    public string CallTitle => CallOverlayTitle.From(CallSession, Conversations.FirstOrDefault(c => c.Id == CallSession?.ConversationId)?.Title);

    /// <summary>
    /// The cases are tried from the top, so an earlier match wins. For example, a connecting
    /// session that is also waiting for approval shows the approval text, and a group call with two
    /// pending joiners shows "2 waiting" rather than the member count.
    /// </summary>
    public string CallStatusLabel => CallSession switch
    {
        null => string.Empty,
        { Phase: DirectCallPhase.IncomingRinging } s => "来电：" + (s.IsGroup ? "群通话" : IsVideoCall ? "视频通话" : "语音通话"),
        { Phase: DirectCallPhase.OutgoingRinging } => "正在呼叫…",
        { WaitingForApproval: true } => "等待管理员放行…",
        { Phase: DirectCallPhase.Connecting } => "正在连接…",
        { PendingCount: > 0 } s => $"通话中 · {s.PendingCount} 人等待放行",
        { IsGroup: true, ActiveJoiners.Count: > 0 } s => $"通话中 · {s.ActiveJoiners!.Count} 人",
        _ => "通话中",
    };

    /// <summary>新的通话状态；空闲（null）时收起浮层。</summary>
    private void ShowCall(DirectCallSession? session)
    {
        CallSession = session;
        // Null means idle. The local mute and camera flags are cleared so the next call does not
        // start muted.
        if (session is null)
        {
            IsCallMuted = false;
            IsCallCameraMuted = false;
        }
    }

    /// <summary>通话记录（CallHistoryListItem 的列表）：打开时标为已读并载入。</summary>
    [RelayCommand]
    private void ToggleCallHistory() => IsCallHistoryOpen = !IsCallHistoryOpen;

    /// <summary>
    /// Opening the history marks it read and then reloads the list, in that order. Closing it does
    /// nothing.
    /// </summary>
    partial void OnIsCallHistoryOpenChanged(bool value)
    {
        if (value)
            _ = RunAsync(async () =>
            {
                await Calls.MarkCallHistoryReadAsync(_life.Token);
                await RefreshCallHistoryAsync();
            });
    }

    private async Task RefreshCallHistoryAsync()
    {
        // At most 50 entries are requested.
        IReadOnlyList<CallHistoryItem> items = await Calls.ListCallHistoryAsync(50, _life.Token);
        // Each title comes from the matching listed conversation. If there is none, a conversation
        // id that maps to a call-link room gets the generic call-link label, and any other id is
        // shown raw. The new list is assigned through OnUi.
        OnUi(() => CallHistory = items.Select(i => new CallHistoryItemViewModel(i,
            Conversations.FirstOrDefault(c => c.Id == i.ConversationId)?.Title
            ?? (CallLinkStorage.TryRoomIdFromConversation(i.ConversationId) is null ? i.ConversationId : "通话链接"))).ToList());
    }

    [RelayCommand]
    private Task StartVoiceCallAsync() => StartCallAsync(video: false);

    [RelayCommand]
    private Task StartVideoCallAsync() => StartCallAsync(video: true);

    /// <summary>
    /// With no selected conversation nothing is started, and a completed task is returned.
    /// </summary>
    private Task StartCallAsync(bool video) => SelectedConversation is { } conversation
        ? RunAsync(() => Calls.StartDirectCallAsync(conversation.Id, video, _life.Token))
        : Task.CompletedTask;

    [RelayCommand]
    private Task AcceptCallAsync() => RunAsync(() => Calls.AcceptIncomingCallAsync(_life.Token));

    [RelayCommand]
    private Task DeclineCallAsync() => RunAsync(() => Calls.DeclineIncomingCallAsync(_life.Token));

    [RelayCommand]
    private Task HangupCallAsync() => RunAsync(() => Calls.HangupCallAsync(_life.Token));

    [RelayCommand]
    private Task ToggleCallMuteAsync()
    {
        // The flag flips before the request, and the flipped value is what gets sent. Nothing here
        // flips it back if the request fails.
        IsCallMuted = !IsCallMuted;
        return RunAsync(() => Calls.SetCallMutedAsync(IsCallMuted, _life.Token));
    }

    [RelayCommand]
    private Task ToggleCallCameraAsync()
    {
        // The camera flag follows the same flip-then-send order as mute.
        IsCallCameraMuted = !IsCallCameraMuted;
        return RunAsync(() => Calls.SetCallCameraMutedAsync(IsCallCameraMuted, _life.Token));
    }

    /// <summary>通话链接的管理员放行/拒绝第一个等待的人。</summary>
    [RelayCommand]
    private Task ApproveCallJoinerAsync() => RunAsync(() => Calls.ApproveCallLinkJoinerAsync(0, _life.Token));

    /// <summary>
    /// Index 0 targets the first waiting joiner, the same one the approve command acts on.
    /// </summary>
    [RelayCommand]
    private Task DenyCallJoinerAsync() => RunAsync(() => Calls.DenyCallLinkJoinerAsync(0, _life.Token));
}
