/*
 * Embeds a native Signal client in the panel in place of a web page, with one isolated client per
 * account ID. CreateSignalRuntime builds the client, its MainViewModel and a mobile-style view
 * together. BindViewModel and AttachSignalView wire their events into this host, and
 * ShutdownSignalRuntimeAsync tears all three down; Refresh runs that teardown and then a rebuild.
 * Sends typed in the view pass through OnAppViewMessageSending for Chinese blocking, translation
 * or confirmation, while host-driven sends set _sendFromHost to skip those rules. The class also
 * answers the view's ISignalAppHost requests for quitting, window flags, clipboard and video.
 */
using CPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf;
using SignalCpf.Controls;
using SignalCpf.Controls.Helpers;
using SignalCpf.Controls.ViewModels;
using SignalCpf.Core.Models;
using TransApp.Core;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    /// <summary>
    /// Signal
    /// </summary>
    class Signal : BaseApp, ISignalAppHost
    {
        /// <summary>
        /// The client, view model and view are created together in CreateSignalRuntime and set back
        /// to null in ShutdownSignalRuntimeAsync. Most members test _viewModel for null to tell
        /// whether a client is live.
        /// </summary>
        private SignalCpfApp? _signalApp;
        private MainViewModel? _viewModel;
        private SignalAppMobileView? _appView;
        /// <summary>
        /// Set by OnWindowClosed or CloseBrowser and never cleared in this class. Once shutdown
        /// starts, Refresh, RefreshAsync and the confirmation popup stop early.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// True only while SendFromHostAsync calls TrySendCompose, so a MessageSending raised
        /// during that call skips the send rules.
        /// </summary>
        private bool _sendFromHost;
        private static bool _fontsRegistered;

        public Signal(string ID) : base(ID)
        {
            AppType = enumAppType.Signal;
            CreateSignalRuntime();
        }

        public override void OnPlaceholderChanged()
        {
            // For example, with TranslateSend on and SendLangTarget "en" the hint becomes "翻译为 en
            // 后发送". Otherwise the fixed no-translation hint is shown.
            string placeholder = "不翻译发送";
            var vm = (BaseAppVM)this.DataContext;
            if (vm.TranslateSend)
            {
                placeholder = "翻译为 " + vm.SendLangTarget + " 后发送";
            }
            _appView!.TrySetComposerHint(placeholder);
        }

        public override void OnTranslationSettingsChanged(string userName, string name, string value)
        {
            // Only the color and fontSize settings reach the client. Each call passes null for the
            // style it does not change, and a fontSize that does not parse as a float is ignored.
            if (name == "color")
            {
                _viewModel!.TrySetMessageProcessingStyle(value, null);
            }

            if (name == "fontSize" && float.TryParse(value, out float fontSize))
            {
                _viewModel!.TrySetMessageProcessingStyle(null, fontSize);
            }
        }

        public override void Refresh()
        {
            // Host state is reset before the rebuild starts. RefreshAsync is not awaited and
            // swallows its own failures, so Refresh returns at once.
            if (_shuttingDown)
                return;
            FinishLoadedApp = false;
            CurrentUser = string.Empty;
            UnreadMessageCount = 0;
            RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            try
            {
                // The old client is disposed and its view detached first. _shuttingDown is checked
                // after each await because the window can close meanwhile; a close during
                // InitializeAsync disposes the new client again.
                await ShutdownSignalRuntimeAsync(detachView: true);
                if (_shuttingDown)
                    return;

                CreateSignalRuntime();
                AttachSignalView();
                await _viewModel!.InitializeAsync();
                if (_shuttingDown)
                {
                    await ShutdownSignalRuntimeAsync(detachView: true);
                    return;
                }

                if (DataContext is BaseAppVM vmBase)
                {
                    vmBase.UpdateSetting();
                }

                _appView?.ApplyHostState();
            }
            catch { }
        }

        public override void getUnreadMessageCount()
        {
            // UnreadMessageCount is set on the UI thread. Without a live view model it keeps its
            // current value.
            Invoke(() =>
            {
                if (_viewModel is not null)
                    UnreadMessageCount = _viewModel.UnreadBadgeCount;
            });
        }

        public override async Task SendAIMsg(string msg, string originalText)
        {
            if (_viewModel is null)
                return;
            // The pending message pairs the original text with what is sent, using msg for both
            // when there is no original. Unlike SetMessage, no Chinese-text check is made.
            var vm = (BaseAppVM)DataContext;
            if (originalText == null)
                vm.AddTmpMessage(msg, msg);
            else
                vm.AddTmpMessage(originalText, msg);

            await SendFromHostAsync(msg);
        }

        public override async Task SetMessage(string msg, string originalText)
        {
            if (_viewModel is null)
                return;

            var vm = (BaseAppVM)DataContext;
            // Chinese text is blocked before anything is recorded or placed in the composer.
            if (vm.SendInterceptChinese && TranslateHelper.ContainsChinese(msg))
            {
                vm.ForbidChineseInfo(msg);
                return;
            }

            if (originalText == null)
                vm.AddTmpMessage(msg, msg);
            else
                vm.AddTmpMessage(originalText, msg);

            // The text is only put in the composer, not sent. The float shows empty text with the
            // refresh state on while the back-translation runs off the UI thread, then shows the
            // result.
            _viewModel.TrySetComposeFloatRefresh(true);
            _viewModel.TrySetComposeText(msg);

            await ShowTransMsg(true, "");
            string transText = await Task.Run(() => vm.TranslateBack(msg));
            await ShowTransMsg(true, transText);
            _viewModel.TrySetComposeFloatRefresh(false);
        }

        public override async void SendMsg(string msg)
        {
            if (_viewModel is null)
                return;
            await SendFromHostAsync(msg);
        }

        public override async Task ShowTransMsg(bool isshow, string text)
        {
            _viewModel?.TrySetComposeFloat(text, isshow, false);
        }

        public override async Task SendEnter()
        {
            if (_viewModel is null)
                return;

            // A null msg leaves the composer text as it is, so this sends whatever the user
            // already typed.
            await SendFromHostAsync(msg: null);
        }

        private async Task SendFromHostAsync(string? msg)
        {
            // The float is hidden before sending. The finally block clears _sendFromHost even when
            // TrySendCompose throws, so later user sends still go through the rules.
            await ShowTransMsg(false, "");
            _viewModel!.TrySetComposeFloatRefresh(false);
            if (msg is not null)
                _viewModel.TrySetComposeText(msg);

            _sendFromHost = true;
            try
            {
                _viewModel.TrySendCompose();
            }
            finally
            {
                _sendFromHost = false;
            }
        }

        public override async Task<string> GetCurrentUserName()
        {
            if (_viewModel is not null && _viewModel.TryGetCurrentUser(out LoggedInUser currentUser))
            {
                // The first non-null of profile name, user name, number and service id is used.
                // Without a live view model or logged-in user, the previous CurrentUser is
                // returned unchanged.
                CurrentUser = currentUser.ProfileName ?? currentUser.Username ?? currentUser.Number ?? currentUser.ServiceId;
            }

            return CurrentUser;
        }

        internal override async Task<List<ContactUser>> AllContacts()
        {
            return null;
        }

        /// <summary>
        /// Adds the view created by CreateSignalRuntime if it already exists; when _appView is
        /// still null, nothing is attached here.
        /// </summary>
        protected override void InitializeComponent()
        {
            this.Width = "100%";
            this.Height = "100%";
            this.Background = null;
            AttachSignalView();
        }

        protected override async void OnInitialized()
        {
            base.OnInitialized();

            try
            {
                if (Root is CPF.Controls.Window window)
                {
                    // OwnerHwnd is the process's main window handle, later used by
                    // ApplyScreenSecurity, ApplyAlwaysOnTop and SyncVideoHost. Failures in this
                    // block are ignored.
                    NativeFilePicker.OwnerHwnd = Process.GetCurrentProcess().MainWindowHandle;
                    window.Closed += OnWindowClosed;
                }
            }
            catch { }

            // The view model is copied to a local so the one being initialized stays fixed even if
            // the field is replaced meanwhile. An initialization failure ends the method quietly.
            var viewModel = _viewModel;
            if (viewModel is null)
                return;
            try
            {
                await viewModel.InitializeAsync();
            }
            catch
            {
                return;
            }
            Invoke(() =>
            {
                // Fields are read again on the UI thread because a shutdown during initialization
                // may have cleared them.
                if (_appView is null || _viewModel is null)
                    return;

                if (DataContext is BaseAppVM vmBase)
                {
                    vmBase.UpdateSetting();
                }

                _appView.ApplyHostState();
                FinishLoadedApp = _viewModel.IsRegistered;
            });
        }

        private async void OnWindowClosed(object sender, EventArgs e)
        {
            // Shutdown runs once. The view is left in Children because its window is closing; only
            // its event handlers are dropped.
            if (_shuttingDown)
                return;

            _shuttingDown = true;
            try
            {
                await ShutdownSignalRuntimeAsync(detachView: false);
            }
            catch { }
        }

        // 账户被删除或休眠：没有浏览器可关，关掉这个账户的 Signal 客户端
        public override void CloseBrowser()
        {
            // The teardown task is discarded, so its failures go unobserved here. Setting
            // _shuttingDown first makes a running refresh stop at its next check.
            _shuttingDown = true;
            _ = ShutdownSignalRuntimeAsync(detachView: true);
        }

        private void CreateSignalRuntime()
        {
            // Each account ID is normalized into an instance name and given its own isolated
            // client.
            string? instanceName = SignalCpfApp.NormalizeInstanceName(ID);
            _signalApp = SignalCpfApp.CreateIsolated(instanceName, null);
            _viewModel = new MainViewModel(_signalApp.Client);
            // 第一个 Signal 视图建出之前注册它用到的字体（一次）
            if (!_fontsRegistered && CPF.Platform.Application.GetDrawingFactory() is { } factory)
            {
                // This runs only when a drawing factory exists. If none was available, the static
                // flag stays false and a later CreateSignalRuntime tries again; once set, no other
                // Signal panel registers the fonts.
                AppFonts.Register(factory);
                _fontsRegistered = true;
            }
            _appView = new SignalAppMobileView(_viewModel, this);
            BindViewModel(_viewModel);
        }

        private void BindViewModel(MainViewModel viewModel)
        {
            viewModel.TryHideMultiAccountButton();
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            viewModel.ComposeFloatRefreshClicked += OnComposeFloatRefreshClicked;
            viewModel.CurrentFriendChanged += OnCurrentFriendChanged;
            // Each message the client processes is looked up in the host view model's database.
            // The lookup runs as a thread-pool task that honours the client's cancellation token.
            viewModel.TryEnableMessageProcessing((req, ct) =>
            {
                var vm = (BaseAppVM)DataContext;
                return Task.Run(() =>
                {
                    return vm.GetMessageFromDB(req.MessageId, req.Body, req.ConversationId, req.IsGroup, true, req.IsOutgoing, false);
                }, ct);
            });
            if (_appView is not null)
            {
                // Removing before adding keeps exactly one MessageSending handler even if
                // BindViewModel runs twice for the same view.
                _appView.MessageSending -= OnAppViewMessageSending;
                _appView.MessageSending += OnAppViewMessageSending;
            }
        }

        private void UnbindViewModel(MainViewModel viewModel)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.ComposeFloatRefreshClicked -= OnComposeFloatRefreshClicked;
            viewModel.CurrentFriendChanged -= OnCurrentFriendChanged;
        }

        private void AttachSignalView()
        {
            if (_appView is null)
                return;

            Children.Add(_appView);
            // Handlers are removed before being added, so repeated attaches do not double the
            // mouse and key forwarding to the view.
            this.PreviewMouseDown -= _appView.HandlePreviewMouseDown;
            this.KeyDown -= _appView.HandleKeyDown;
            this.PreviewMouseDown += _appView.HandlePreviewMouseDown;
            this.KeyDown += _appView.HandleKeyDown;
        }

        private void DetachSignalView(SignalAppMobileView appView)
        {
            appView.MessageSending -= OnAppViewMessageSending;
            this.PreviewMouseDown -= appView.HandlePreviewMouseDown;
            this.KeyDown -= appView.HandleKeyDown;
            Children.Remove(appView);
        }

        private void OnAppViewMessageSending(object? sender, MessageSendingEventArgs e)
        {
            // Rules apply in order. Host sends and empty bodies pass untouched, Chinese text is
            // blocked, and translate-send rewrites the body and lets it go. Only after that does
            // confirmation cancel the send, so with TranslateSend and SendAfterConfirmation both
            // on, the message is translated and sent without a popup.
            if (_sendFromHost)
                return;
            if (string.IsNullOrEmpty(e.Body))
            {
                return;
            }

            var vm = this.DataContext as BaseAppVM;
            if (vm == null)
            {
                return;
            }

            if (vm.SendInterceptChinese && TranslateHelper.ContainsChinese(e.Body))
            {
                vm.ForbidChineseInfo(e.Body);
                e.Cancel = true;
                return;
            }

            if (vm.TranslateSend)
            {
                e.Body = vm.TranslateHackMessage(e.Body);
                return;
            }

            if (!vm.SendAfterConfirmation)
            {
                return;
            }

            e.Cancel = true;
            string pendingBody = e.Body;
            _ = ShowSendConfirmationAsync(vm, pendingBody);
        }

        private async Task ShowSendConfirmationAsync(BaseAppVM vm, string body)
        {
            // The popup appears 80 ms after the cancelled send and is skipped if shutdown began
            // during the wait.
            await Task.Delay(80);
            if (_shuttingDown || vm is null)
                return;

            vm.SendAfterConfirmationPopup(body);
        }

        private async Task ShutdownSignalRuntimeAsync(bool detachView)
        {
            // Teardown goes view model, then view, then client, and each field is nulled, so a
            // second call finds nothing to dispose.
            if (_viewModel is not null)
            {
                UnbindViewModel(_viewModel);
                await _viewModel.DisposeAsync();
                _viewModel = null;
            }

            if (_appView is not null)
            {
                // With detachView false, only this host's handlers are removed and the view stays
                // in Children.
                if (detachView)
                {
                    DetachSignalView(_appView);
                }
                else
                {
                    _appView.MessageSending -= OnAppViewMessageSending;
                    this.PreviewMouseDown -= _appView.HandlePreviewMouseDown;
                    this.KeyDown -= _appView.HandleKeyDown;
                }

                _appView = null;
            }

            if (_signalApp is not null)
            {
                await _signalApp.DisposeAsync();
                _signalApp = null;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }
            // Registration drives FinishLoadedApp. GetCurrentUserName contains no await, so it
            // updates CurrentUser synchronously even though its task is not awaited.
            if (e.PropertyName == nameof(MainViewModel.IsRegistered))
            {
                FinishLoadedApp = _viewModel.IsRegistered;
                GetCurrentUserName();
            }
        }

        private async void OnComposeFloatRefreshClicked(object? sender, EventArgs e)
        {
            if (_viewModel is null)
                return;

            var vm = DataContext as BaseAppVM;
            string msg = _viewModel.ComposeText;
            // With no host view model or empty composer text, the refresh indicator is switched
            // off and nothing is translated. Otherwise the composer text is back-translated off
            // the UI thread and shown in the float.
            if (vm == null || string.IsNullOrEmpty(msg))
            {
                _viewModel.TrySetComposeFloatRefresh(false);
                return;
            }
            _viewModel.TrySetComposeFloatRefresh(true);
            string transText = await Task.Run(() => vm.TranslateBack(msg));
            _viewModel.TrySetComposeFloat(transText, true, false);
        }

        private void OnCurrentFriendChanged(object? sender, string friendId)
        {
            if (DataContext is BaseAppVM vm)
            {
                // The host view model learns of the new conversation first, then its font color
                // and size are pushed to the client's message styling.
                vm.TransAppCurrentInfo(friendId);
                _viewModel!.TrySetMessageProcessingStyle(vm.FontColor, (float)vm.FontSize);
            }
        }

        public void RequestQuit()
        {
            if (Root is CPF.Controls.Window window)
            {
                // Closing the window raises Closed, which OnWindowClosed handles by shutting the
                // client down.
                window.Close();
            }
        }

        public void ApplyScreenSecurity(bool enabled)
        {
            WindowCaptureGuard.TrySetExcludeFromCapture(NativeFilePicker.OwnerHwnd, enabled);
        }

        public void ApplyAlwaysOnTop(bool enabled)
        {
            WindowTopMost.TrySet(NativeFilePicker.OwnerHwnd, enabled);
        }

        public void ApplyUnreadBadge(int count)
        {
            ApplyUnreadBadge(count, false);
        }

        public void PreparePopup(Popup popup)
        {
            popup.LoadStyle(Root);
        }

        private void ApplyUnreadBadge(int count, bool force)
        {
        }

        public void SyncVideoHost(bool playerOpen, bool isVideo, string path, bool loop, Action<string> reportError)
        {
            // Nothing happens unless the player is open on a video file that exists and the
            // window's client size can be read.
            if (!playerOpen || !isVideo || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            nint hwnd = NativeFilePicker.OwnerHwnd;
            if (!MfPlayHost.TryGetClientSize(hwnd, out int winW, out int winH))
            {
                return;
            }

            // For example, a 1200 by 800 client area gives marginX 120, playW 960 and playH 720. A
            // 100-wide window gives marginX 16 and playW 68, and both play sizes are kept at least
            // 32.
            int marginX = Math.Max(16, winW / 10);
            int toolbarTop = 56;
            int bottomPad = 24;
            int playW = Math.Max(32, winW - marginX * 2);
            int playH = Math.Max(32, winH - toolbarTop - bottomPad);

            // A playing video is only moved. Otherwise embedded playback is tried; if that fails,
            // the file is opened with the shell's default program, and an error is reported only
            // when that also throws.
            if (MfPlayHost.IsPlaying)
            {
                MfPlayHost.MoveVideo(marginX, toolbarTop, playW, playH);
                return;
            }

            if (MfPlayHost.TryPlayVideo(path, hwnd, marginX, toolbarTop, playW, playH, loop))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
                reportError("无法播放视频");
            }
        }

        public IReadOnlyList<string> GetClipboardFilePaths()
        {
            return NativeClipboardFiles.TryGetPaths();
        }

        public string GetClipboardText()
        {
            return NativeClipboardText.TryGet();
        }

        public bool TryPeekClipboardImage(out bool hasImage, out bool hasText)
        {
            return NativeClipboardImage.TryPeek(out hasImage, out hasText);
        }
    }
}
