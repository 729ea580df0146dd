/*
 * Builds a whole messaging client screen in code with the CPF UI library: onboarding for QR-code
 * device linking or phone registration, a chat shell with conversation list, thread, composer and
 * bottom tabs, a settings workspace with sub-pages, and modal overlays. Most widgets bind by
 * property name to MainViewModel, which is both DataContext and CommandContext. Everything else is
 * shown or hidden in code from OnViewModelPropertyChanged, which routes each change to ApplyPages,
 * ApplyBindSteps, the history refresh or the host. The host forwards keys, mouse downs and the
 * back gesture, injects translation controls, and receives screen-security and badge updates.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Shapes;
using CPF.Threading;
using SignalCpf.Client.Handlers;
using SignalCpf.Controls.ViewModels;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls;

/// <summary>
/// 自绘 Signal 选项卡 —— 无 XAML，纯 CPF 实现。
/// </summary>
public sealed class SignalAppMobileView : Control
{
    /// <summary>
    /// Width at which the chat shell splits into list and thread side by side.
    /// ApplyPaneModeIfWidthChanged only uses it off Android, so on Android the layout stays
    /// single-pane at any width; for example a desktop width of 800 gives two panes and 700 gives
    /// one.
    /// </summary>
    public const float TwoPaneMinWidth = 720f;
    /// <summary>二分屏时会话列表栏宽度。</summary>
    private const float ListPaneWidth = 320f;
    /// <summary>
    /// Shared by the thread header and TopBar so every top bar has the same height; the list page
    /// builds its own 78-high, two-line header instead.
    /// </summary>
    private const float TopBarHeight = 56f;
    /// <summary>
    /// Height of the three-tab bar docked at the bottom of the chat shell.
    /// </summary>
    private const float BottomBarHeight = 64f;
    /// <summary>
    /// Lower bound for the composer bar; the compose box inside can grow up to its own MaxHeight of
    /// 140, so the bar grows with it.
    /// </summary>
    private const float ComposerMinHeight = 56f;
    /// <summary>
    /// Accent fill shared by the send button, AccentButton, LinkButton text and the call overlay's
    /// approve button.
    /// </summary>
    private const string SignalBlue = "#3B45FD";

    /// <summary>
    /// Set once in the constructor and never null afterwards; every binding and command in this
    /// view resolves against it.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private readonly ISignalAppHost _host;
    private UIElement _installPage = null!;
    private UIElement _linkPanel = null!;
    private UIElement _phoneStep = null!;
    private UIElement _captchaStep = null!;
    private UIElement _verifyStep = null!;
    private UIElement _countryList = null!;
    private Button _nextButton = null!;
    /// <summary>仅更新国家文案，不重建拨号行（避免点击后按钮失效）。</summary>
    private TextBlock _dialLabel = null!;
    /// <summary>
    /// Page roots kept as fields so ApplyPages and LeaveConversation can flip their Visibility and
    /// Width directly instead of through bindings.
    /// </summary>
    private UIElement _chatShell = null!;
    private UIElement _listPage = null!;
    private UIElement _threadPage = null!;
    private UIElement _settingsPage = null!;
    private UIElement _bottomBar = null!;
    private UIElement _listPaneDivider = null!;
    /// <summary>
    /// The message-history TextBox that MessageHistoryDocument renders into; ScheduleHistoryRefresh
    /// and PinHistoryToEnd are the only writers.
    /// </summary>
    private TextBox _messageHistory = null!;
    private TextBox _composeBox = null!;
    private string? _historyReadyForId;
    /// <summary>选择变化的代数，用于丢弃过期的延迟处理（防闪回）。</summary>
    private int _selectionHoldGen;

    // 个人资料与翻译设置
    private UIElement _workspaceHeader = null!;
    /// <summary>
    /// The settings layers below are siblings in one Panel, and the Show/Close helpers keep just
    /// one of the workspace body, translation page, connections page or platform page visible at a
    /// time.
    /// </summary>
    private UIElement _workspaceBody = null!;
    private UIElement _translationPage = null!;
    private UIElement _connectionsPage = null!;
    private UIElement _platformPage = null!;
    private StackPanel _connectionRows = null!;
    private Panel _outgoingTranslationHost = null!;
    /// <summary>
    /// Generation counter for ScheduleHistoryRefresh: each call increments it, and any earlier call
    /// that wakes after a yielded frame and sees a newer value stops writing.
    /// </summary>
    private int _historyRefreshGen;
    /// <summary>
    /// True only on non-Android hosts at least TwoPaneMinWidth wide; read by ApplyPages, TryGoBack,
    /// LeaveConversation and the back button's visibility converter.
    /// </summary>
    private bool _twoPane;
    /// <summary>
    /// Last measured width, so layout passes that do not change the width by at least half a unit
    /// skip the pane check.
    /// </summary>
    private float _lastWidth;

    /// <summary>
    /// Quota value labels created by BuildUsageQuotaCard and written by SetUsageQuota; they show an
    /// ellipsis until the host supplies figures.
    /// </summary>
    private TextBlock _quotaCharacters = null!;
    private TextBlock _quotaTokens = null!;
    private Panel _translationSettingsHost = null!;

    /// <summary>
    /// Requires both arguments and throws ArgumentNullException otherwise. The PropertyChanged
    /// subscription made here stays until DisposeView removes it, and LayoutUpdated re-checks the
    /// pane mode after every layout pass.
    /// </summary>
    public SignalAppMobileView(MainViewModel viewModel, ISignalAppHost host)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        DataContext = viewModel;
        CommandContext = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        LayoutUpdated += (_, _) => ApplyPaneModeIfWidthChanged();
    }

    /// <summary>
    /// Pages are built before the overlays are added, so each overlay is a later child and is
    /// layered above both pages. The two Apply calls at the end set the first visibility of pages
    /// and onboarding steps, since no property change has fired yet.
    /// </summary>
    protected override void InitializeComponent()
    {
        Width = "100%"; Height = "100%";
        Background = AppTheme.Window;
        Bindings.Add("Background", "ThemeWindow", BindingMode.OneWay);

        _installPage = BuildInstallPage();
        _chatShell = BuildChatShell();
        Children.Add(_installPage);
        Children.Add(_chatShell);
        Children.Add(BuildCallHistoryOverlay());
        Children.Add(BuildCallOverlay());
        Children.Add(BuildNewChatOverlay());
        Children.Add(BuildChatSettingsOverlay());
        Children.Add(BuildMessageMenuOverlay());

        ApplyPages();
        ApplyBindSteps();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    /// <summary>发送前（加密前）触发：宿主改写正文或取消。</summary>
    public event EventHandler<MessageSendingEventArgs>? MessageSending
    {
        // The event has no storage of its own: handlers are attached to and removed from the view
        // model, which raises it before a message is encrypted.
        add => _viewModel.MessageSending += value;
        remove => _viewModel.MessageSending -= value;
    }

    /// <summary>宿主转来的鼠标按下：点在国家列表外时收起它。</summary>
    public void HandlePreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // The picker closes only when the pressed element lies outside both the country list and
        // the dial button's content panel; excluding the dial panel stops a tap on the toggle from
        // being closed here and then reopened by the button's own click.
        if (_viewModel.IsCountryPickerOpen && _countryList is not null && e.OriginalSource is UIElement hit && !IsInside(hit, _countryList) && !IsInside(hit, _dialLabel.Parent))
            _viewModel.IsCountryPickerOpen = false;
    }

    /// <summary>宿主转来的按键：撰写框里按 <see cref="ComposeSendKeys"/> 发送（账户设置 EnterSendsMessage 关时用 Ctrl+Enter，Shift+Enter 换行），
    /// Esc 关闭浮层或返回，聊天页上的快捷键见 <see cref="TryShortcut"/>。</summary>
    public void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifier flags are read once and passed on, so the send check and every shortcut test
        // see the same state for this key press.
        bool ctrl = e.Modifiers.HasFlag(InputModifiers.Control), shift = e.Modifiers.HasFlag(InputModifiers.Shift), alt = e.Modifiers.HasFlag(InputModifiers.Alt);
        // Enter is only treated as a send key while keyboard focus is inside the compose box;
        // elsewhere Enter falls through to the chat shortcut check, where TryShortcut matches none
        // of its keys.
        if (e.Key == Keys.Enter && _composeBox is not null && _composeBox.IsKeyboardFocusWithin)
        {
            // ComposeSendKeys decides from the account's EnterSendsMessage setting plus the
            // modifiers; when it declines, the key is left unhandled so the multi-line box can
            // insert a newline.
            if (ComposeSendKeys.ShouldSend(_viewModel.EnterSendsMessage, true, shift, ctrl, alt))
            {
                // 同发送按钮：发送拦截在后台线程（TrySendCompose 是宿主自己发的）
                _viewModel.SendCommand.ExecuteAsync(null);
                // Marking the key handled after starting the send keeps the Enter from also being
                // typed into the box.
                e.Handled = true;
            }
        }
        else if (e.Key == Keys.Escape)
        {
            // Escape uses the same order of dismissal as the system back gesture; if nothing was
            // closed the key stays unhandled.
            e.Handled = TryGoBack();
        }
        else if (_viewModel.IsShowingChat)
        {
            // Shortcuts apply only once the chat shell is on screen, never during onboarding.
            e.Handled = TryShortcut(e.Key, ctrl, shift, alt);
        }
    }

    /// <summary>Ctrl+N 新会话，Ctrl+Shift+M 静音/取消静音打开的会话（同“⋮”），Ctrl+, “我”页，Ctrl+J / Ctrl+↓ 线程滚到末尾（同新消息）。</summary>
    private bool TryShortcut(Keys key, bool ctrl, bool shift, bool alt)
    {
        // The branches are tried in order and the first match wins; each helper gets whether the
        // key matched plus all three modifiers, so extra modifiers can reject a combination.
        if (NewChatKeys.ShouldOpen(key == Keys.N, ctrl, shift, alt))
            _viewModel.IsNewChatOpen = true;
        else if (MuteChatKeys.ShouldToggle(key == Keys.M, ctrl, shift, alt))
            _viewModel.ToggleChatMuteCommand.Execute(null);
        else if (SettingsKeys.ShouldOpen(key == Keys.OemComma, ctrl, shift, alt))
            _viewModel.SettingsOpen = true;
        else if (ChatJumpKeys.ShouldFocusUnreadOrLast(key == Keys.J, ctrl, shift, alt) || ChatScrollKeys.ShouldScrollBottom(key == Keys.Down, ctrl, shift, alt))
            _viewModel.ChatScrollToEndVersion++;
        else
            return false;
        // Reached only when one of the branches acted, so the caller marks the key handled.
        return true;
    }

    /// <summary>撰写框的提示文字（翻译后发送时由宿主设置）。</summary>
    public bool TrySetComposerHint(string hint) => _viewModel.TrySetComposerHint(hint);

    /// <summary>
    /// Walks up the Parent chain from the element, including the element itself; returns false when
    /// the start is null or the chain ends without meeting the container, and a null container is
    /// never matched because the loop stops at null.
    /// </summary>
    private static bool IsInside(UIElement? element, UIElement? container)
    {
        for (UIElement? e = element; e is not null; e = e.Parent)
            if (ReferenceEquals(e, container)) return true;
        return false;
    }

    /// <summary>
    /// Must be called by the owner when the view goes away, since the constructor's subscription
    /// keeps this view reachable from the view model.
    /// </summary>
    public void DisposeView()
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    /// <summary>Android 系统返回手势。
    /// 返回 true 表示已消费、内部做了页面切换，Activity 不会 finish；返回 false 表示真正要退出 App。</summary>
    public bool TryGoBack()
    {
        // Before registration nothing is consumed, so the host may close the app from the
        // onboarding page.
        if (!_viewModel.IsRegistered) return false;
        // Any open overlay is closed first, one per back press.
        if (_viewModel.TryDismissOverlay()) return true;
        // Inside settings the deepest open sub-page closes first: platform list, then connections,
        // then translation, and only then settings itself.
        if (_viewModel.SettingsOpen)
        {
            // The platform page is opened from the connections page, so closing it returns to
            // connections rather than to the workspace.
            if (_platformPage?.Visibility == Visibility.Visible)
            {
                CloseConnectPlatform();
                return true;
            }
            if (_connectionsPage?.Visibility == Visibility.Visible)
            {
                CloseConnections();
                return true;
            }
            if (_translationPage?.Visibility == Visibility.Visible)
            {
                CloseTranslationPreferences();
                return true;
            }
            // On the workspace root, back leaves settings and ApplyPages restores the chat layout.
            _viewModel.SettingsOpen = false;
            return true;
        }
        // The new-chat overlay is checked here as well as by TryDismissOverlay.
        if (_viewModel.IsNewChatOpen) { _viewModel.IsNewChatOpen = false; return true; }
        // 平板两栏下列表和聊天同屏；侧滑返回不能把聊天区删掉。
        if (!_twoPane && _viewModel.SelectedConversation != null) { LeaveConversation(); return true; }
        // Nothing left to close: the caller treats this as a real exit.
        return false;
    }

    /// <summary>
    /// 把当前状态投影到宿主。
    /// </summary>
    public void ApplyHostState()
    {
        // Re-applies the page layout and pushes the two host-side values; the same two values are
        // also pushed on each change through OnViewModelPropertyChanged.
        ApplyPages();
        _host.ApplyScreenSecurity(_viewModel.ScreenSecurityEnabled);
        _host.ApplyUnreadBadge(_viewModel.UnreadBadgeCount);
    }

    /// <summary>
    /// Builds the onboarding page: a fixed top strip for the next button, the mode toggle, the link
    /// panel, the phone step with its country picker and captcha step, the verification step and a
    /// status line. _dialLabel must exist before DialButton runs inside the phone row initializer,
    /// because the button wraps that label.
    /// </summary>
    private UIElement BuildInstallPage()
    {
        // ---- 手机号输入行：[+ 86] [ 手机号 ... ] ----
        _dialLabel = new TextBlock
        {
            Text = _viewModel.SelectedCountryLabel, FontSize = 17,
            FontFamily = "Microsoft YaHei UI", Foreground = "#1B1B1B",
            MarginLeft = 16, MarginTop = "auto", MarginBottom = "auto"
        };
        // Starts grey and disabled-looking; ApplyBindSteps recolours and enables it once the view
        // model reports that a code can be sent.
        _nextButton = new Button
        {
            Content = "下一步",
            Width = 84, Height = 32, MarginTop = "auto", MarginBottom = "auto", MarginLeft = "auto",
            MarginRight = 16,
            FontSize = 15, FontFamily = "Microsoft YaHei UI", Background = "#E4E4E6",
            Foreground = "#8E8E93", BorderFill = "Transparent",
            CornerRadius = "16",
        };
        // The command is started but not awaited; progress and errors surface through the view
        // model's status text.
        _nextButton.Commands.Add("Click", (s, e) => _viewModel.SendSmsRegistrationCommand.ExecuteAsync(null));

        // 国家列表
        var countryList = new StackPanel { Width = "100%" };
        // The list is filled once from the view model's country collection, so later changes to
        // that collection do not appear here.
        foreach (CountryDialOption option in _viewModel.Countries)
        {
            // Each button's handler reads its own copy, so a click selects the entry the button
            // was made for.
            var captured = option;
            countryList.Children.Add(new Button
            {
                Content = option.Name + "  " + option.DialCode,
                Width = "100%",
                Height = 44,
                FontSize = 16,
                FontFamily = "Microsoft YaHei UI",
                Background = "#FFFFFF",
                Foreground = "#1B1B1B",
                BorderFill = "Transparent",
                Commands = { { "Click", (_, _) =>
                {
                    // Besides the selection, the dial code is copied to RegisterCountryCode, which
                    // the new-chat overlay also shows as its prefix; closing the picker then hides
                    // the list through ApplyBindSteps.
                    _viewModel.SelectedCountry = captured;
                    _viewModel.RegisterCountryCode = captured.DialCode;
                    _viewModel.IsCountryPickerOpen = false;
                } } }
            });
        }
        // Fixed at 240 high with only vertical scrolling, so a long country list scrolls instead
        // of pushing the steps below it down; it starts collapsed and follows IsCountryPickerOpen.
        _countryList = new ScrollViewer
        {
            Width = "100%",
            Height = 240,
            MarginTop = 8,
            Visibility = Visibility.Collapsed,
            Content = countryList,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // 手机号注册：[国家下拉 v] + 手机号
        // [DialButton     ] + [TextBox                            ]
        var phoneStep = new StackPanel { Width = "100%" };
        // Heading and prompt for the phone step; both are fixed text, unlike the bound status line
        // at the bottom of the page.
        phoneStep.Children.Add(new TextBlock
        {
            Text = "您的手机号码", Width = "100%", MarginTop = 36,
            FontSize = 26, FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI", Foreground = "#1B1B1B",
            TextAlignment = TextAlignment.Center
        });
        phoneStep.Children.Add(new TextBlock
        {
            Text = "请输入您的手机号以开始操作。", Width = "100%", MarginTop = 10,
            FontSize = 15, FontFamily = "Microsoft YaHei UI", Foreground = "#6B6B70",
            TextAlignment = TextAlignment.Center
        });
        // The dial button docks left in the rounded field and the number TextBox fills the rest;
        // the box writes RegisterNationalNumber through its default binding mode.
        phoneStep.Children.Add(new Border
        {
            Width = "100%", Height = 48, MarginTop = 22,
            Background = "#F2F2F4", BorderFill = "Transparent", CornerRadius = "12",
            // 国家下拉与号码输入同一行
            Child = new DockPanel
            {
                Width = "100%", Height = 48,
                Children =
                {
                    DialButton(),
                    new TextBox
                    {
                        Width = "100%", Height = 48, FontSize = 17,
                        FontFamily = "Microsoft YaHei UI", Background = "Transparent",
                        BorderFill = "Transparent", Padding = "8,12,12,0",
                        Bindings = { { "Text", "RegisterNationalNumber" } },
                    },
                }
            }
        });
        // The picker and the captcha step sit inside the phone step, so they can only appear while
        // the phone step itself is visible.
        phoneStep.Children.Add(_countryList);
        phoneStep.Children.Add(BuildCaptchaStep());
        // Kept as a field so ApplyBindSteps can hide it once a code has been sent.
        _phoneStep = phoneStep;

        // ---- Step 3：短信验证码 ----
        var verifyStep = new StackPanel { Width = "100%", MarginTop = 48, Visibility = Visibility.Collapsed };
        // Shown only after RegisterCodeSent; the code box binds RegisterVerificationCode, and the
        // two buttons start a voice call for the code or complete registration.
        verifyStep.Children.Add(new TextBlock
        {
            Text = "输入验证码", Width = "100%",
            FontSize = 26, FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI", Foreground = "#1B1B1B",
            TextAlignment = TextAlignment.Center
        });
        verifyStep.Children.Add(new TextBlock
        {
            Text = "已向手机请求验证码。若没收到短信，可改用语音。",
            Width = "100%", MarginTop = 10,
            FontSize = 15, FontFamily = "Microsoft YaHei UI", Foreground = "#6B6B70",
            TextAlignment = TextAlignment.Center
        });
        verifyStep.Children.Add(new TextBox
        {
            Width = "100%", Height = 48, MarginTop = 22,
            FontSize = 20, FontFamily = "Microsoft YaHei UI",
            Background = "#F2F2F4", BorderFill = "Transparent",
            Padding = "16,12,12,0",   // 收到的短信验证码
            Bindings = { { "Text", "RegisterVerificationCode" } },
        });
        verifyStep.Children.Add(new Button
        {
            Content = "改为语音验证", Width = "100%", Height = 44, MarginTop = 12,
            FontSize = 16, FontFamily = "Microsoft YaHei UI",
            Background = "#FFFFFF", Foreground = "#2C6BED",
            BorderFill = "#2C6BED", CornerRadius = "12",
            Commands = { { "Click", (_, _) => _viewModel.CallRegistrationCommand.ExecuteAsync(null) } }
        });
        verifyStep.Children.Add(new Button
        {
            Content = "完成", Width = "100%", Height = 48, MarginTop = 16,
            FontSize = 17, FontFamily = "Microsoft YaHei UI",
            Background = "#2C6BED", Foreground = "#FFFFFF",
            BorderFill = "Transparent", CornerRadius = "12",
            Commands = { { "Click", (_, _) => _viewModel.CompletePhoneRegistrationCommand.ExecuteAsync(null) } }
        });
        // Stored for ApplyBindSteps, which shows this step exactly when the code has been sent.
        _verifyStep = verifyStep;

        // Built here so it takes its place in the card's stack between the mode toggle and the
        // phone step.
        _linkPanel = BuildLinkPanel();

        // ---- 下一步按钮：固定 56 高度停靠在顶部，不受卡片内容高度影响 ----
        var nextHost = new Panel
        {
            Width = "100%", Height = 56,
            Children = { _nextButton },
            [DockPanel.Dock] = Dock.Top,
        };

        // A DockPanel so the next-button strip keeps its 56 height at the top and the card below
        // fills what remains.
        var page = new DockPanel
        {
            Width = "100%", Height = "100%", Background = "#FFFFFF",
            Children =
            {
                nextHost,
                new Border
                {
                    Width = "100%", BorderFill = "Transparent", BorderStroke = "0", Padding = "20,0,20,0",
                    Child = new StackPanel
                    {
                        Width = "100%",
                        Children =
                        {
                            BuildModeToggle(),
                            _linkPanel,
                            _phoneStep,
                            _verifyStep,
                            new TextBlock
                            {
                                Width = "100%", MarginTop = 16, FontSize = 13,
                                FontFamily = "Microsoft YaHei UI", Foreground = "#D14343",
                                TextAlignment = TextAlignment.Center,
                                Bindings = { { "Text", "StatusText", BindingMode.OneWay } }
                            }
                        }
                    }
                }
            }
        };
        // Returned and kept as _installPage by InitializeComponent; ApplyPages shows it whenever
        // the chat shell is not showing.
        return page;
    }

    /// <summary>人机验证步骤：优先在应用内打开验证页并自动回传 token，
    /// 否则回退到浏览器；也可手动粘贴 token 后提交。</summary>
    private UIElement BuildCaptchaStep()
    {
        // Starts collapsed; ApplyBindSteps shows it when the view model asks for a captcha and no
        // code has been sent yet.
        var step = new StackPanel { Width = "100%", MarginTop = 20, Visibility = Visibility.Collapsed };
        step.Children.Add(new TextBlock
        {
            Text = "Signal 要求先完成人机验证，通过后才会发送短信。",
            Width = "100%", FontSize = 14, FontFamily = "Microsoft YaHei UI",
            Foreground = "#3A3A3C", TextAlignment = TextAlignment.Center
        });
        // Opening the captcha can hand its token straight back through OpenCaptcha's callback, and
        // the text box below also lets a token be pasted into RegisterCaptchaToken before
        // submitting by hand.
        step.Children.Add(new Button
        {
            Content = "打开验证", Width = "100%", Height = 44, MarginTop = 12,
            FontSize = 16, FontFamily = "Microsoft YaHei UI",
            Background = "#2C6BED", Foreground = "#FFFFFF",
            BorderFill = "Transparent", CornerRadius = "12",
            Commands = { { "Click", (_, _) => OpenCaptcha() } }
        });
        step.Children.Add(new TextBox
        {
            Width = "100%", Height = 48, MarginTop = 12,
            FontSize = 15, FontFamily = "Microsoft YaHei UI",
            Background = "#F2F2F4", BorderFill = "Transparent",
            Padding = "12,12,12,0",
            Bindings = { { "Text", "RegisterCaptchaToken" } },
        });
        step.Children.Add(new Button
        {
            Content = "提交验证", Width = "100%", Height = 44, MarginTop = 12,
            FontSize = 16, FontFamily = "Microsoft YaHei UI",
            Background = "#FFFFFF", Foreground = "#2C6BED",
            BorderFill = "#2C6BED", CornerRadius = "12",
            Commands = { { "Click", (_, _) => _viewModel.SubmitRegistrationCaptchaCommand.ExecuteAsync(null) } }
        });
        // Stored for ApplyBindSteps and also returned so the phone step can add it as a child.
        _captchaStep = step;
        return _captchaStep;
    }

    /// <summary>
    /// A blank challenge URL from the view model falls back to a fixed page; otherwise the URL is
    /// trimmed first. The status line tells the user to finish the check before any page opens.
    /// </summary>
    private void OpenCaptcha()
    {
        string url = string.IsNullOrWhiteSpace(_viewModel.RegisterChallengeUrl)
            ? "https://signalcaptchas.org/registration/generate.html"
            : _viewModel.RegisterChallengeUrl.Trim();
        _viewModel.StatusText = "请在页面中完成验证";

        // The host gets first try with a callback. When it returns true the token arrives later
        // through the callback; when it returns false the view model's open-page command is used
        // instead.
        if (_host.TryShowCaptcha(url, token =>
            {
                // The token is always stored. It is submitted at once only if the server already
                // asked for a captcha or a registration session is open; otherwise the user is
                // told to press next.
                _viewModel.RegisterCaptchaToken = token;
                if (_viewModel.RegisterCaptchaRequired || _viewModel.RegisterSessionOpen)
                    _viewModel.SubmitRegistrationCaptchaCommand.ExecuteAsync(null);
                else
                    _viewModel.StatusText = "人机验证已完成，请点下一步发送短信";
            }))
        {
            return; // 在线验证，页面回传 token
        }

        _viewModel.OpenCaptchaPageCommand.Execute(null); // 浏览器回退
    }

    /// <summary>国家拨号字段 —— 自绘下拉触发按钮，带 Dock.Left</summary>
    private Button DialButton()
    {
        // Sized 108 wide so the 96-wide label panel inside fits with a margin; each click flips
        // IsCountryPickerOpen, and the picker list follows through ApplyBindSteps.
        var button = new Button { Width = 108, Height = 48, Background = "Transparent", BorderFill = "Transparent" };
        button.Commands.Add("Click", (_, _) => _viewModel.IsCountryPickerOpen = !_viewModel.IsCountryPickerOpen);
        // The panel holding the label is the element HandlePreviewMouseDown excludes from
        // outside-tap closing.
        button.Content = new Panel { Width = 96, Height = 48, Children = { _dialLabel } };
        button[DockPanel.Dock] = Dock.Left;
        return button;
    }

    /// <summary>模式切换：关联设备 / 注册账户</summary>
    private UIElement BuildModeToggle()
    {
        // Centred row of two buttons; the second gets an 8 gap through ModeButton's left margin.
        // Both start view model commands that switch between linking and registering.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            MarginTop = 8, MarginLeft = "auto", MarginRight = "auto",
            Children =
            {
                ModeButton("关联设备", () => _viewModel.SwitchToLinkModeCommand.ExecuteAsync(null)),
                ModeButton("注册账户", () => _viewModel.SwitchToRegisterModeCommand.ExecuteAsync(null), 8),
            }
        };
    }

    /// <summary>
    /// Fixed 128 by 36 neutral button; the action runs on each click with no state of its own.
    /// </summary>
    private static Button ModeButton(string label, Action onClick, float marginLeft = 0)
    {
        var button = new Button
        {
            Content = label,
            Width = 128, Height = 36, MarginLeft = marginLeft,
            FontSize = 15, FontFamily = "Microsoft YaHei UI",
            Background = "#F2F2F4", Foreground = "#1B1B1B",
            BorderFill = "Transparent", CornerRadius = "8",
            Commands = { { "Click", (_, _) => onClick() } }
        };
        return button;
    }

    /// <summary>关联 / 注册各步骤的显示切换</summary>
    private void ApplyBindSteps()
    {
        // Read once so every visibility below is judged against the same values. Example:
        // registering with no code sent and CanSendRegistrationCode true shows the phone step and
        // a blue, enabled next button; once a code is sent, the phone step, captcha and next
        // button collapse and the verification step shows.
        bool sent = _viewModel.RegisterCodeSent;
        bool registering = _viewModel.IsShowingRegisterMode;

        // Each field is checked for null because this can run from property changes before or
        // during page construction.
        if (_linkPanel is not null)
            _linkPanel.Visibility = _viewModel.IsShowingLinkMode ? Visibility.Visible : Visibility.Collapsed;
        if (_phoneStep is not null)
            _phoneStep.Visibility = registering && !sent ? Visibility.Visible : Visibility.Collapsed;
        if (_captchaStep is not null)
            _captchaStep.Visibility = _viewModel.IsShowingRegisterCaptchaStep && !sent ? Visibility.Visible : Visibility.Collapsed;
        if (_verifyStep is not null)
            _verifyStep.Visibility = sent ? Visibility.Visible : Visibility.Collapsed;
        if (_countryList is not null)
            _countryList.Visibility = _viewModel.IsCountryPickerOpen ? Visibility.Visible : Visibility.Collapsed;
        // Only the label text is replaced; the dial button around it is kept, as noted on the
        // field.
        if (_dialLabel is not null)
            _dialLabel.Text = _viewModel.SelectedCountryLabel;
        if (_nextButton is not null)
        {
            // The button is enabled and coloured from the same flag, so its look always matches
            // whether a click would send.
            bool canSend = _viewModel.CanSendRegistrationCode && !sent;
            _nextButton.IsEnabled = canSend;
            _nextButton.Visibility = registering && !sent ? Visibility.Visible : Visibility.Collapsed;
            _nextButton.Background = canSend ? "#2C6BED" : "#E4E4E6";
            _nextButton.Foreground = canSend ? "#FFFFFF" : "#8E8E93";
        }
    }

    /// <summary>扫码关联态主面板：二维码 + 状态文字</summary>
    private UIElement BuildLinkPanel()
    {
        // Visibility is bound to IsShowingLinkMode and is also set by ApplyBindSteps from the same
        // flag. The QR area stacks a loading bar, the QR picture and a linking indicator in one
        // 256-square panel, each with its own visibility binding.
        var panel = new StackPanel
        {
            Width = "100%", MarginTop = 20,
            Bindings = { { "Visibility", "IsShowingLinkMode", BindingMode.OneWay, BoolToVisibility } },
            Children =
            {
                Title("扫描二维码关联设备", 22, center: true),
                new Panel
                {
                    Width = 256, Height = 256, MarginTop = 20, MarginLeft = "auto", MarginRight = "auto",
                    Background = "#FFFFFF",
                    Children =
                    {
                        new ProgressBar
                        {
                            // Centres the 120 by 4 bar in the 256 square: (256 - 4) / 2 = 126 from
                            // the top and (256 - 120) / 2 = 68 from the left.
                            IsIndeterminate = true, Width = 120, Height = 4,
                            MarginTop = 126, MarginLeft = 68,
                            Bindings = { { "Visibility", "IsQrLoading", BindingMode.OneWay, BoolToVisibility } }
                        },
                        new Picture
                        {
                            Width = 256, Height = 256, Stretch = Stretch.Uniform,
                            Bindings =
                            {
                                { "Source", "QrCodeImage", BindingMode.OneWay },
                                { "Visibility", "IsShowingQrCard", BindingMode.OneWay, BoolToVisibility }
                            }
                        },
                        new StackPanel
                        {
                            MarginTop = 100, MarginLeft = "auto", MarginRight = "auto",
                            Bindings = { { "Visibility", "IsLinkInProgress", BindingMode.OneWay, BoolToVisibility } },
                            Children =
                            {
                                new ProgressBar { IsIndeterminate = true, Width = 140, Height = 4 },
                                Body("正在关联设备…", 13, center: true, marginTop: 12)
                            }
                        }
                    }
                },
                Body("1. 在手机上打开 Signal", 15, center: true, marginTop: 24),
                Body("2. 点击设置 → 已关联的设备", 15, center: true, marginTop: 6),
                Body("3. 点击「链接新设备」，扫描上方二维码", 15, center: true, marginTop: 6),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, MarginTop = 24, MarginLeft = "auto", MarginRight = "auto",
                    Children =
                    {
                        new TextBox
                        {
                            // The device name is two-way, and the box is disabled while linking is
                            // in progress because the converter returns false whenever
                            // IsLinkInProgress is true.
                            Width = 180, Height = 40, FontSize = 14, FontFamily = "Microsoft YaHei UI",
                            Bindings =
                            {
                                { "Text", "DeviceName", BindingMode.TwoWay },
                                { "IsEnabled", "IsLinkInProgress", BindingMode.OneWay, o => o is not true }
                            }
                        },
                        AccentButton("重新生成", 100, 40,
                            () => _viewModel.StartProvisioningCommand.ExecuteAsync(null), marginTop: 0, marginLeft: 8)
                    }
                },
                new TextBlock
                {
                    Width = "100%", MarginTop = 16, FontSize = 12,
                    FontFamily = "Microsoft YaHei UI", Foreground = AppTheme.Muted,
                    TextAlignment = TextAlignment.Center,
                    Bindings = { { "Text", "ServerUrlDisplay", BindingMode.OneWay } }
                },
                StatusBlock(marginTop: 8),
                LinkButton("改用手机号注册",
                    () => _viewModel.SwitchToRegisterModeCommand.ExecuteAsync(null), marginTop: 24)
            }
        };
        // Returned to BuildInstallPage, which stores it in _linkPanel for ApplyBindSteps.
        return panel;
    }

    /// <summary>注册模式占位面板：提示仅支持作为已关联设备使用</summary>
    private UIElement BuildRegisterPlaceholder()
    {
        // A panel visible while IsShowingRegisterMode is true, telling the user that the Android
        // build only supports use as a linked device and offering a button back to QR linking.
        var panel = new StackPanel
        {
            Width = "100%", MarginTop = 32,
            Bindings = { { "Visibility", "IsShowingRegisterMode", BindingMode.OneWay, BoolToVisibility } },
            Children =
            {
                Title("手机号注册", 22, center: true),
                Body("Android 版当前只支持作为已关联设备使用。\n请先用主设备（手机 Signal）扫码关联。",
                    14, center: true, marginTop: 16),
                AccentButton("返回扫码关联", 200, 44,
                    () => _viewModel.SwitchToLinkModeCommand.ExecuteAsync(null), marginTop: 24, centered: true)
            }
        };
        return panel;
    }

    // ===========================================================
    // ==================== Chat shell ============================
    // ===========================================================

    private UIElement BuildChatShell()
    {
        // Sub-pages are built first because the returned layout and ApplyPages both need these
        // fields filled.
        _listPage = BuildListPage();
        _threadPage = BuildThreadPage();
        _settingsPage = BuildSettingsPage();
        _bottomBar = BuildBottomBar();

        // One-unit vertical line between list and thread; it starts collapsed and ApplyPages shows
        // it only in two-pane mode.
        _listPaneDivider = new Border
        {
            [DockPanel.Dock] = Dock.Left,
            Width = 1,
            Height = "100%",
            Background = AppTheme.Border,
            BorderFill = "Transparent",
            Visibility = Visibility.Collapsed,
            Bindings = { { "Background", "ThemeBorder", BindingMode.OneWay } },
        };

        // The bottom bar docks at the bottom and the rest is a Panel layering the settings page
        // over the list-and-thread DockPanel, so showing settings covers both panes without
        // rebuilding them.
        return new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                _bottomBar,
                new Panel
                {
                    Width = "100%",
                    Height = "100%",
                    Children =
                    {
                        new DockPanel
                        {
                            // The list docks left, then the divider, and the thread fills what is
                            // left; in two-pane mode the list is 320 wide, so the thread gets the
                            // width minus 321.
                            Width = "100%",
                            Height = "100%",
                            Children = { _listPage, _listPaneDivider, _threadPage }
                        },
                        _settingsPage
                    }
                }
            }
        };
    }

    /// <summary>
    /// Three equal star columns, one tab each; the tab highlight comes from the bound IsShowing*
    /// properties, not from which button was last clicked.
    /// </summary>
    private UIElement BuildBottomBar()
    {
        return new Border
        {
            [DockPanel.Dock] = Dock.Bottom,
            Width = "100%",
            Height = BottomBarHeight,
            Background = "#F8FAF8",
            BorderFill = "Transparent",
            BorderStroke = "0",
            Bindings = { { "Background", "MobileWindow", BindingMode.OneWay } },
            Child = new Grid
            {
                Width = "100%",
                Height = "100%",
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = "*" },
                    new ColumnDefinition { Width = "*" },
                    new ColumnDefinition { Width = "*" }
                },
                Children =
                {
                    BottomTab("消息", "💬", 0, "IsShowingAllChats", () =>
                    {
                        // Both chat tabs close settings and then run the chats command; they
                        // differ only in ShowPinnedChats.
                        _viewModel.ShowPinnedChats = false;
                        _viewModel.SettingsOpen = false;
                        _viewModel.ShowChatsTabCommand.ExecuteAsync(null);
                    }),
                    BottomTab("常用", "📌", 1, "IsShowingPinnedChats", () =>
                    {
                        _viewModel.ShowPinnedChats = true;
                        _viewModel.SettingsOpen = false;
                        _viewModel.ShowChatsTabCommand.ExecuteAsync(null);
                    }),
                    BottomTab("我", "👤", 2, "IsShowingSettings", () =>
                    {
                        // Settings is only toggled when closed, so tapping the tab again while
                        // already in settings does not close it.
                        if (!_viewModel.SettingsOpen)
                            _viewModel.ToggleSettingsCommand.Execute(null);
                    })
                }
            }
        };
    }

    /// <summary>
    /// Builds one tab whose icon stroke, pill background, label colour and weight all follow the
    /// boolean property named by selectedProperty. The colour converters read MobileAccent,
    /// MobileMuted, MobileNavIndicator and MobileText when the flag changes.
    /// </summary>
    private UIElement BottomTab(string label, string glyph, int column, string selectedProperty, Action onClick)
    {
        // The icon is made in a fixed grey first; only if it turns out to be a Shape does it get a
        // bound stroke, so other icon types keep that grey.
        UIElement icon = UiIcon.Create(glyph, 22, "#64736A");
        if (icon is Shape shape)
        {
            shape.Bindings.Add("StrokeFill", selectedProperty, BindingMode.OneWay,
                selected => selected is true ? _viewModel.MobileAccent : _viewModel.MobileMuted);
        }

        // Placed in its grid column through the attached ColumnIndex property and stretched to
        // fill the cell so the whole column is tappable.
        Button button = new Button
        {
            [Grid.ColumnIndex] = column,
            Width = "100%",
            Height = "100%",
            Background = "Transparent",
            BorderFill = "Transparent",
            Commands = { { "Click", (_, _) => onClick() } },
            Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Width = 72,
                MarginLeft = "auto",
                MarginRight = "auto",
                MarginTop = 6,
                Children =
                {
                    new Border
                    {
                        // A 58 by 32 pill with radius 16, so its ends are half circles;
                        // transparent unless this tab is selected.
                        Width = 58,
                        Height = 32,
                        CornerRadius = "16",
                        BorderStroke = "0",
                        MarginLeft = "auto",
                        MarginRight = "auto",
                        Child = icon,
                        Bindings =
                        {
                            { "Background", selectedProperty, BindingMode.OneWay, selected => selected is true ? _viewModel.MobileNavIndicator : "Transparent" }
                        }
                    },
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 10,
                        FontFamily = "Microsoft YaHei UI",
                        TextAlignment = TextAlignment.Center,
                        MarginTop = 2,
                        Bindings =
                        {
                            { "Foreground", selectedProperty, BindingMode.OneWay, selected => selected is true ? _viewModel.MobileText : _viewModel.MobileMuted },
                            { "FontStyle", selectedProperty, BindingMode.OneWay, selected => selected is true ? FontStyles.Bold : FontStyles.Regular }
                        }
                    }
                }
            }
        };

        // The action passed in runs on each click.
        return button;
    }

    /// <summary>
    /// Builds the conversation list page: a two-line title header with call-history, new-chat and
    /// account buttons, a rounded search field, and the list with the relink banner layered over
    /// it. It docks left in the shell, so ApplyPages can narrow it to the list pane width.
    /// </summary>
    private UIElement BuildListPage()
    {
        // The fill is set twice: a fixed value and a binding to MobileWindow, which takes over
        // once the binding resolves.
        return new Border
        {
            [DockPanel.Dock] = Dock.Left,
            Width = "100%",
            Height = "100%",
            Background = "#F8FAF8",
            BorderFill = "Transparent",
            Bindings = { { "Background", "MobileWindow", BindingMode.OneWay } },
            Child = new DockPanel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    new Border
                    {
                        // 78 high to fit the 26-point title plus the 11-point subtitle, both bound
                        // to inbox text from the view model.
                        [DockPanel.Dock] = Dock.Top,
                        Width = "100%",
                        Height = 78, // 两行顶栏：标题 + 副标题
                        Padding = "20,8,12,4",
                        BorderStroke = "0",
                        Child = new DockPanel
                        {
                            Width = "100%",
                            Height = "100%",
                            Children =
                            {
                                new StackPanel
                                {
                                    // Docked right first so the title stack to its right in code
                                    // fills only the space left over.
                                    [DockPanel.Dock] = Dock.Right,
                                    Orientation = Orientation.Horizontal,
                                    MarginTop = 4,
                                    Children =
                                    {
                                        IconButton("🕒", () => _viewModel.ToggleCallHistoryCommand.Execute(null)),
                                        IconButton("+", () => _viewModel.ToggleNewChatCommand.Execute(null)),
                                        new Button
                                        {
                                            Width = 44, Height = 44,
                                            Background = "Transparent", BorderFill = "Transparent",
                                            Commands = { { "Click", (_, _) => _viewModel.ToggleAccountRailCommand.Execute(null) } },
                                            Content = new Border
                                            {
                                                Width = 36, Height = 36,
                                                CornerRadius = "18",
                                                BorderStroke = "0",
                                                Child = new TextBlock
                                                {
                                                    Width = 36, MarginTop = 8,
                                                    FontSize = 13, FontStyle = FontStyles.Bold,
                                                    TextAlignment = TextAlignment.Center,
                                                    Bindings = { { "Text", "OwnAvatarInitial", BindingMode.OneWay }, { "Foreground", "MobileAccent", BindingMode.OneWay } }
                                                },
                                                Bindings = { { "Background", "MobileSoft", BindingMode.OneWay } }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Width = "100%",
                                    MarginTop = 4,
                                    MarginRight = 8,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Long inbox titles are cut with an ellipsis instead
                                            // of pushing into the buttons.
                                            FontSize = 26,
                                            FontStyle = FontStyles.Bold,
                                            FontFamily = "Microsoft YaHei UI",
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                            Bindings =
                                            {
                                                { "Text", "MobileInboxTitle", BindingMode.OneWay },
                                                { "Foreground", "MobileText", BindingMode.OneWay }
                                            }
                                        },
                                        new TextBlock
                                        {
                                            FontSize = 11,
                                            FontFamily = "Microsoft YaHei UI",
                                            MarginTop = 2,
                                            Bindings =
                                            {
                                                { "Text", "MobileInboxSubtitle", BindingMode.OneWay },
                                                { "Foreground", "MobileMuted", BindingMode.OneWay }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [DockPanel.Dock] = Dock.Top,
                        Width = "100%",
                        Height = 52,
                        Padding = "20,4,20,6",
                        BorderStroke = "0",
                        Child = new Border
                        {
                            Width = "100%",
                            Height = 40,
                            Background = "#EDF2EE",
                            BorderFill = "Transparent",
                            BorderStroke = "0",
                            CornerRadius = "12",
                            Bindings = { { "Background", "MobileInput", BindingMode.OneWay } },
                            Child = new Panel
                            {
                                Width = "100%",
                                Height = "100%",
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Placeholder text visible only while the filter is empty;
                                        // hit testing is off so taps reach the TextBox layered in
                                        // the same panel.
                                        Text = "搜索",
                                        FontSize = 14,
                                        FontFamily = "Microsoft YaHei UI",
                                        Foreground = "#8E8E93",
                                        MarginLeft = 14,
                                        MarginTop = 9,
                                        IsHitTestVisible = false,
                                        Bindings = { { "Visibility", "HasEmptyConversationFilter", BindingMode.OneWay, BoolToVisibility } }
                                    },
                                    new TextBox
                                    {
                                        Width = "100%",
                                        Height = "100%",
                                        Background = "Transparent",
                                        BorderFill = "Transparent",
                                        BorderStroke = "0",
                                        Padding = "12,8,12,6",
                                        FontSize = 14,
                                        FontFamily = "Microsoft YaHei UI",
                                        Bindings =
                                        {
                                            { "Text", "ConversationFilter", BindingMode.TwoWay },
                                            { "Foreground", "ThemeText", BindingMode.OneWay }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new Panel
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                        {
                            new ListBox
                            {
                                // SelectedValue is two-way to SelectedConversation, so tapping a
                                // row selects the conversation and starts the thread switch
                                // through OnSelectedConversationChanged.
                                Width = "100%",
                                Height = "100%",
                                Background = "#F8FAF8",
                                BorderFill = "Transparent",
                                ItemTemplate = typeof(ConversationListItem),
                                Bindings =
                                {
                                    { "Items", "FilteredConversations", BindingMode.OneWay },
                                    { "SelectedValue", "SelectedConversation", BindingMode.TwoWay },
                                    { "Background", "MobileWindow", BindingMode.OneWay }
                                }
                            },
                            BuildRelinkBanner()
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Fills the same panel as the list and, when IsShowingRelinkBanner is true, covers it with a
    /// message and a button that starts relinking.
    /// </summary>
    private UIElement BuildRelinkBanner()
    {
        return new Border
        {
            Width = "100%",
            Height = "100%",
            Padding = "24,40,24,24",
            BorderStroke = "0",
            BorderFill = "Transparent",
            Background = AppTheme.Surface,
            Bindings =
            {
                { "Visibility", "IsShowingRelinkBanner", BindingMode.OneWay, BoolToVisibility },
                { "Background", "ThemeSurface", BindingMode.OneWay }
            },
            Child = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    Title("联系人尚未同步", 18, center: true),
                    Body("该设备关联时没有收到联系人。请在手机上重新关联一次。", 13, center: true, marginTop: 8),
                    AccentButton("重新扫码关联", 200, 44, () => _viewModel.RelinkDeviceCommand.ExecuteAsync(null), marginTop: 16, centered: true)
                }
            }
        };
    }

    /// <summary>
    /// Builds the thread page: header on top, composer at the bottom, the status bar docked after
    /// it and so stacked above it, and the history with the empty-state hint filling the rest.
    /// </summary>
    private UIElement BuildThreadPage()
    {
        // The history box is created by MessageHistoryDocument and kept as a field because
        // rendering happens from code, not from bindings; its scroll bars stay hidden.
        _messageHistory = MessageHistoryDocument.Create();
        _messageHistory.VScrollBarVisibility = ScrollBarVisibility.Hidden;
        _messageHistory.HScrollBarVisibility = ScrollBarVisibility.Hidden;
        _messageHistory.Bindings.Add("Background", "ThemeSurface", BindingMode.OneWay);

        return new Border
        {
            Width = "100%",
            Height = "100%",
            Background = AppTheme.Surface,
            BorderFill = "Transparent",
            Bindings = { { "Background", "ThemeSurface", BindingMode.OneWay } },
            Child = new DockPanel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    BuildThreadHeader(),
                    BuildComposer(),
                    BuildStatusBar(),
                    new Panel
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                        {
                            _messageHistory,
                            BuildEmptyThreadHint(),
                        }
                    }
                }
            }
        };
    }

    /// <summary>会话内头部：返回按钮、头像与对方名称。</summary>
    private UIElement BuildThreadHeader()
    {
        // The back button only shows with a selected conversation in single-pane mode; the
        // converter reads _twoPane when HasSelectedConversation changes.
        Button avatarButton = IconButton("←", LeaveConversation);
        avatarButton.Bindings.Add("Visibility", "HasSelectedConversation", BindingMode.OneWay, a => a is true && !_twoPane ? Visibility.Visible : Visibility.Collapsed);

        // The initial letter and the photo share the same flag in opposite senses, so one or the
        // other shows.
        var glyphLabel = new TextBlock
        {
            Width = 36,
            FontSize = 15, FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI",
            Foreground = "#FFFFFF",
            TextAlignment = TextAlignment.Center,
            MarginTop = 8,
            Bindings = { { "Text", "SelectedConversationInitial", BindingMode.OneWay }, { "Visibility", "SelectedConversationHasAvatar", BindingMode.OneWay, BoolToCollapsed } }
        };
        var photo = new Picture
        {
            Width = 36, Height = 36,
            Stretch = Stretch.UniformToFill,
            Bindings = { { "Source", "SelectedConversationAvatar", BindingMode.OneWay }, { "Visibility", "SelectedConversationHasAvatar", BindingMode.OneWay, BoolToVisibility } }
        };

        // The circle clips the square photo to its rounded corners, and its fill is derived from
        // the conversation title, so the same title always gets the same colour.
        Border avatarCircle = new Border
        {
            Width = 36, Height = 36,
            MarginLeft = 4,
            MarginTop = 10,
            Background = AppTheme.Avatar,
            CornerRadius = "18",
            ClipToBounds = true,
            BorderStroke = "0",
            Child = new Panel { Width = 36, Height = 36, Children = { glyphLabel, photo } },
            Bindings = { { "Background", "SelectedConversationTitle", BindingMode.OneWay, a => AvatarPalette.BackgroundFor(a as string) } }
        };

        // Title and subtitle both cut with an ellipsis, so long names do not spill into the call
        // buttons.
        var titleStack = new StackPanel
        {
            MarginLeft = 10,
            MarginTop = 8,
            Children =
            {
                new TextBlock
                {
                    FontSize = 16, FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI",
                    Foreground = AppTheme.Text,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Bindings = { { "Text", "SelectedConversationTitle", BindingMode.OneWay }, { "Foreground", "ThemeText", BindingMode.OneWay } }
                },
                new TextBlock
                {
                    FontSize = 12, FontFamily = "Microsoft YaHei UI",
                    Foreground = AppTheme.Muted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Bindings = { { "Text", "SelectedConversationSubtitle", BindingMode.OneWay }, { "Foreground", "ThemeMuted", BindingMode.OneWay } },
                },
            }
        };

        var content = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new StackPanel
                {
                    // Right-docked action buttons: voice call, video call and the chat settings
                    // overlay.
                    [DockPanel.Dock] = Dock.Right,
                    Orientation = Orientation.Horizontal,
                    MarginRight = 4,
                    Children =
                    {
                        IconButton("📞", () => _viewModel.StartVoiceCallCommand.Execute(null)),
                        IconButton("🎥", () => _viewModel.StartVideoCallCommand.Execute(null)),
                        IconButton("⋮", () => _viewModel.OpenChatSettingsCommand.Execute(null)),
                    }
                },
                new StackPanel
                {
                    Width = "100%",
                    Height = "100%",
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        avatarButton,
                        avatarCircle,
                        titleStack,
                    },
                },
            },
        };

        // The whole header is hidden when no conversation is selected, leaving only the desktop
        // empty-state hint in the thread area.
        return new Border
        {
            [DockPanel.Dock] = Dock.Top,
            Width = "100%",
            Height = TopBarHeight,
            Background = AppTheme.Surface,
            BorderFill = AppTheme.Border,
            BorderStroke = "0,0,0,1",
            Bindings = { { "Background", "ThemeSurface", BindingMode.OneWay }, { "BorderFill", "ThemeBorder", BindingMode.OneWay }, { "Visibility", "HasSelectedConversation", BindingMode.OneWay, BoolToVisibility } },
            Child = content
        };
    }

    /// <summary>离开当前会话，回到会话列表。</summary>
    private void LeaveConversation()
    {
        // Android 下详情是全屏覆盖层，返回时要立即恢复列表页。
        if (OperatingSystem.IsAndroid() && !_twoPane)
        {
            // On Android in single pane the page visibilities are set at once, because ApplyPages
            // runs later through BeginInvoke and a null selection first waits one more dispatch in
            // OnSelectedConversationChanged.
            if (_listPage != null)
            {
                _listPage.Width = "100%";
                _listPage.Visibility = Visibility.Visible;
            }
            if (_threadPage != null) _threadPage.Visibility = Visibility.Collapsed;
            if (_bottomBar != null) _bottomBar.Visibility = Visibility.Visible;
            if (_listPaneDivider != null) _listPaneDivider.Visibility = Visibility.Collapsed;
        }
        // Clearing the selection then flows through OnSelectedConversationChanged and ApplyPages,
        // which settle the layout for every platform.
        _viewModel.SelectedConversation = null;
    }

    /// <summary>
    /// Builds the welcome hint shown in an empty thread area. On Android it is collapsed for good;
    /// elsewhere it hides as soon as a conversation is selected.
    /// </summary>
    private UIElement BuildEmptyThreadHint()
    {
        var hint = new StackPanel
        {
            Width = "100%",
            MarginTop = "auto",
            MarginBottom = "auto",
            IsHitTestVisible = false,
            Children =
            {
                new SignalHeroLogo
                {
                    Width = 96, Height = 96,
                    MarginLeft = "auto", MarginRight = "auto",
                },
                Title("欢迎来到 Signal", 18, center: true, marginTop: 16),
                Body("选择一个聊天开始对话", 13, center: true, marginTop: 6),
            }
        };

        // The thread page on Android is only visible with a conversation open, so the hint is kept
        // collapsed and no binding is added.
        if (OperatingSystem.IsAndroid())
        {
            hint.Visibility = Visibility.Collapsed;
            return hint;
        }

        hint.Bindings.Add("Visibility", "HasSelectedConversation", BindingMode.OneWay, BoolToCollapsed);
        return hint;
    }

    /// <summary>
    /// Builds the composer bar: an optional translation strip above, a round send button on the
    /// right, and a rounded input with a hint text behind the box. The bar hides when no
    /// conversation is selected, and the box itself is also disabled then.
    /// </summary>
    private UIElement BuildComposer()
    {
        // Accepts Return so it can hold several lines; Enter-to-send is handled in HandleKeyDown,
        // and SyncComposeText pushes ComposeText back here.
        _composeBox = new TextBox
        {
            Width = "100%",
            MinHeight = 40,
            MaxHeight = 140,
            AcceptsReturn = true,
            Background = "Transparent",
            BorderFill = "Transparent",
            BorderStroke = "0",
            Padding = "14,10,14,10",
            FontSize = 15,
            FontFamily = "Microsoft YaHei UI",
            Bindings =
            {
                { "Text", "ComposeText", BindingMode.TwoWay },
                { "IsEnabled", "HasSelectedConversation", BindingMode.OneWay },
                { "Foreground", "ThemeText", BindingMode.OneWay }
            }
        };

        // 发送用图标按钮
        var sendButton = new Button
        {
            [DockPanel.Dock] = Dock.Right,
            Content = UiIcon.Create("➤", 18, null),
            Width = 44,
            Height = 44,
            MarginLeft = 6,
            MarginRight = 8,
            MarginBottom = 6,
            Background = SignalBlue,
            Foreground = "#FFFFFF",
            BorderFill = "Transparent",
            CornerRadius = "22",
            Commands = { { "Click", (_, _) => _viewModel.SendCommand.ExecuteAsync(null) } },
            Bindings = { { "IsEnabled", "HasComposeText", BindingMode.OneWay } },
        };

        // The send button is enabled only when HasComposeText is true, and the same flag hides the
        // hint text.
        var bar = new Border
        {
            [DockPanel.Dock] = Dock.Bottom,
            Width = "100%",
            MinHeight = ComposerMinHeight,
            Background = AppTheme.Surface,
            BorderFill = AppTheme.Border,
            BorderStroke = "0,1,0,0",
            Padding = "8,6,0,0",
            Bindings = { { "Background", "ThemeSurface", BindingMode.OneWay }, { "BorderFill", "ThemeBorder", BindingMode.OneWay }, { "Visibility", "HasSelectedConversation", BindingMode.OneWay, BoolToVisibility } },
            Child = new DockPanel
            {
                Width = "100%",
                Children =
                {
                    OutgoingTranslationHost(),
                    sendButton,
                    new Border
                    {
                        Width = "100%",
                        MarginBottom = 6,
                        Background = AppTheme.Input,
                        BorderFill = "Transparent",
                        BorderStroke = "0",
                        CornerRadius = "20",
                        Bindings = { { "Background", "ThemeInput", BindingMode.OneWay } },
                        Child = new Panel
                        {
                            Width = "100%",
                            Children =
                            {
                                new TextBlock
                                {
                                    // Hint text drawn under the box; it passes taps through and
                                    // disappears once text is typed. Its text comes from
                                    // ComposerHint, which TrySetComposerHint sets.
                                    FontSize = 15,
                                    FontFamily = "Microsoft YaHei UI",
                                    Foreground = "#9A9A9A",
                                    MarginLeft = 14,
                                    MarginTop = 11,
                                    IsHitTestVisible = false,
                                    Bindings =
                                    {
                                        { "Text", "ComposerHint", BindingMode.OneWay },
                                        { "Visibility", "HasComposeText", BindingMode.OneWay, BoolToCollapsed }
                                    }
                                },
                                _composeBox
                            }
                        }
                    }
                }
            }
        };

        // Docked bottom inside the thread page so the history area ends at its top edge as the box
        // grows.
        return bar;
    }

    /// <summary>
    /// Thin strip with StatusText; it shows only when ShowChatStatusBar is true.
    /// </summary>
    private UIElement BuildStatusBar()
    {
        return new Border
        {
            [DockPanel.Dock] = Dock.Bottom,
            Width = "100%",
            Background = AppTheme.Status,
            BorderFill = "Transparent",
            BorderStroke = "0",
            Padding = "16,6,16,6",
            Bindings = { { "Background", "ThemeStatus", BindingMode.OneWay }, { "Visibility", "ShowChatStatusBar", BindingMode.OneWay, BoolToVisibility } },
            Child = new TextBlock
            {
                Width = "100%",
                FontSize = 12,
                FontFamily = "Microsoft YaHei UI",
                Foreground = AppTheme.StatusFg,
                Bindings =
                {
                    { "Text", "StatusText", BindingMode.OneWay }
                }
            }
        };
    }

    /// <summary>通话记录（OverlayId.CallsMenu）：CallHistoryListItem 的列表，点遮罩或“关闭”收起。</summary>
    private UIElement BuildCallHistoryOverlay()
    {
        // The close button is docked bottom before the list so the list fills the remaining card
        // height.
        Button close = LinkButton("关闭", () => _viewModel.IsCallHistoryOpen = false);
        close[DockPanel.Dock] = Dock.Bottom;
        var content = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                close,
                new ListBox
                {
                    Width = "100%",
                    Height = "100%",
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    ItemTemplate = typeof(CallHistoryListItem),
                    Bindings = { { "Items", "CallHistory", BindingMode.OneWay } }
                }
            }
        };
        // The list binds CallHistory; the overlay opens with IsCallHistoryOpen, and both the
        // backdrop and the close action set it back to false.
        return OverlayShell.Build(new OverlaySpec(
            OverlayId.CallsMenu,
            "IsCallHistoryOpen",
            90,
            new BackdropSpec("rgba(0,0,0,0.5)"),
            new CardSpec(Width: 360, Height: 480, CornerRadius: "20", BackgroundTheme: "ThemeSurface"),
            new TitleSpec("通话记录", 18, Bold: true),
            content), () => _viewModel.IsCallHistoryOpen = false);
    }

    /// <summary>通话浮层（OverlayId.Call）：标题是通话对象，副标题是通话状态；来电时接听/拒绝，通话中静音、摄像头、挂断，通话链接有人等待时放行。</summary>
    private UIElement BuildCallOverlay()
    {
        // A centred button row shown while the named flag is true; the incoming, in-call and
        // joiner rows each use their own flag.
        static StackPanel Row(string visibleProperty, params UIElement[] buttons)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, MarginLeft = "auto", MarginRight = "auto", MarginTop = 12 };
            row.Bindings.Add("Visibility", visibleProperty, BindingMode.OneWay, BoolToVisibility);
            foreach (UIElement button in buttons)
                row.Children.Add(button);
            return row;
        }

        // Reuses the accent button and then overrides its fill. When textProperty is given, the
        // label follows that flag through text2, which callers pass together with textProperty.
        Button CallButton(string text, string background, Action onClick, string? textProperty = null, Func<object?, object?>? text2 = null)
        {
            Button button = AccentButton(text, 88, 40, onClick, marginLeft: 6);
            button.Background = background;
            if (textProperty is not null)
                button.Bindings.Add("Content", textProperty, BindingMode.OneWay, text2!);
            return button;
        }

        // The camera label swaps between the two texts with IsCallCameraMuted, and the button is
        // hidden on voice-only calls.
        Button camera = CallButton("关闭摄像头", "#64736A", () => _viewModel.ToggleCallCameraCommand.Execute(null), "IsCallCameraMuted", v => v is true ? "打开摄像头" : "关闭摄像头");
        camera.Bindings.Add("Visibility", "IsVideoCall", BindingMode.OneWay, BoolToVisibility);
        var content = new StackPanel
        {
            Width = "100%",
            Children =
            {
                Row("IsCallIncoming",
                    CallButton("接听", "#087A42", () => _viewModel.AcceptCallCommand.Execute(null)),
                    CallButton("拒绝", AppTheme.Danger, () => _viewModel.DeclineCallCommand.Execute(null))),
                Row("IsInCall",
                    CallButton("静音", "#64736A", () => _viewModel.ToggleCallMuteCommand.Execute(null), "IsCallMuted", v => v is true ? "取消静音" : "静音"),
                    camera,
                    CallButton("挂断", AppTheme.Danger, () => _viewModel.HangupCallCommand.Execute(null))),
                Row("HasPendingCallJoiner",
                    CallButton("放行", SignalBlue, () => _viewModel.ApproveCallJoinerCommand.Execute(null)),
                    CallButton("不放行", "#64736A", () => _viewModel.DenyCallJoinerCommand.Execute(null))),
            }
        };

        // The backdrop does not close this card and the close action does nothing, so the call
        // overlay only disappears when IsCallOverlayVisible turns false.
        return OverlayShell.Build(new OverlaySpec(
            OverlayId.Call,
            "IsCallOverlayVisible",
            100,
            new BackdropSpec("rgba(0,0,0,0.5)", ClickCloses: false),
            new CardSpec(Width: 320, CornerRadius: "20", BackgroundTheme: "ThemeSurface", Padding: "20"),
            new TitleSpec("通话", 20, Bold: true, TextBinding: "CallTitle", TextAlignment: TextAlignment.Center,
                SubtitleBinding: "CallStatusLabel", SubtitleTextAlignment: TextAlignment.Center),
            content), () => { });
    }

    /// <summary>新会话（OverlayId.NewChat，NewChatStep.FindPhone）：注册页所选区号 + 号码，“开始聊天”查找后打开会话；空号码或查不到时提示在浮层里。</summary>
    private UIElement BuildNewChatOverlay()
    {
        // The body is shown only in the FindPhone step; the prefix is RegisterCountryCode, the
        // same code picked on the registration page.
        var content = new StackPanel
        {
            Width = "100%",
            Bindings = { { "Visibility", "NewChatStep", BindingMode.OneWay, s => s is NewChatStep.FindPhone ? Visibility.Visible : Visibility.Collapsed } },
            Children =
            {
                new Border
                {
                    Width = "100%", Height = 48,
                    Background = "#F2F2F4", BorderFill = "Transparent", CornerRadius = "12",
                    Child = new DockPanel
                    {
                        Width = "100%", Height = 48,
                        Children =
                        {
                            new TextBlock
                            {
                                [DockPanel.Dock] = Dock.Left, FontSize = 17, FontFamily = "Microsoft YaHei UI", Foreground = "#1B1B1B",
                                MarginLeft = 16, MarginTop = "auto", MarginBottom = "auto",
                                Bindings = { { "Text", "RegisterCountryCode", BindingMode.OneWay } }
                            },
                            new TextBox
                            {
                                Width = "100%", Height = 48, FontSize = 17,
                                FontFamily = "Microsoft YaHei UI", Background = "Transparent",
                                BorderFill = "Transparent", Padding = "8,12,12,0",
                                Bindings = { { "Text", "NewChatNumber" } },
                            },
                        }
                    }
                },
                AccentButton("开始聊天", 160, 40, () => _viewModel.StartNewChatCommand.Execute(null), marginTop: 16, centered: true),
                StatusBlock(12),
            }
        };
        // Opens with IsNewChatOpen; the close action and TryGoBack both reset it.
        return OverlayShell.Build(new OverlaySpec(
            OverlayId.NewChat,
            "IsNewChatOpen",
            90,
            new BackdropSpec("rgba(0,0,0,0.5)"),
            new CardSpec(Width: 340, CornerRadius: "20", BackgroundTheme: "ThemeSurface", Padding: "20"),
            new TitleSpec("新会话", 18, Bold: true, SubtitleText: "输入对方的手机号码"),
            content), () => _viewModel.IsNewChatOpen = false);
    }

    /// <summary>会话设置（OverlayId.ChatSettings，顶栏“⋮”）：标题是会话名，副标题是对方的 about；静音、限时消息、屏蔽。</summary>
    private UIElement BuildChatSettingsOverlay()
    {
        // A link button whose label follows a boolean property of the selected conversation
        // through the path "SelectedConversation." plus the flag name, so it reads for example
        // "mute" or "unmute" to match the current state.
        Button Toggle(string flag, string on, string off, Action onClick)
        {
            Button button = LinkButton(off, onClick);
            button.Bindings.Add("Content", "SelectedConversation." + flag, BindingMode.OneWay, v => v is true ? on : off);
            return button;
        }

        var timers = new StackPanel { Orientation = Orientation.Horizontal, MarginLeft = "auto", MarginRight = "auto" };
        // Four presets in seconds: 0, one hour (3600), one day (86400) and one week (604800). Each
        // button sends its own value to SetChatExpireTimerCommand and its label comes from
        // FormatExpireTimer.
        foreach (int seconds in new[] { 0, 3600, 86400, 604800 })
            timers.Children.Add(LinkButton(MessageSocketHandler.FormatExpireTimer(seconds), () => _viewModel.SetChatExpireTimerCommand.Execute(seconds)));
        TextBlock timerLine = Body("", 14, center: true, marginTop: 8);
        // The preview is built from the whole selected conversation, using 0 seconds when there is
        // none.
        timerLine.Bindings.Add("Text", "SelectedConversation", BindingMode.OneWay,
            c => MessageSocketHandler.ExpirePreview((c as ConversationItemViewModel)?.ExpireTimerSeconds ?? 0));
        var content = new StackPanel
        {
            Width = "100%",
            Children =
            {
                Toggle(nameof(ConversationItemViewModel.IsMuted), "取消静音通知", "静音通知", () => _viewModel.ToggleChatMuteCommand.Execute(null)),
                timerLine,
                timers,
                Toggle(nameof(ConversationItemViewModel.IsBlocked), "解除屏蔽", "屏蔽", () => _viewModel.ToggleChatBlockedCommand.Execute(null)),
                LinkButton("完成", () => _viewModel.IsChatSettingsOpen = false),
            }
        };
        // Title and subtitle bind to the conversation title and ChatSettingsAbout; the overlay
        // opens with IsChatSettingsOpen.
        return OverlayShell.Build(new OverlaySpec(
            OverlayId.ChatSettings,
            "IsChatSettingsOpen",
            90,
            new BackdropSpec("rgba(0,0,0,0.5)"),
            new CardSpec(Width: 340, CornerRadius: "20", BackgroundTheme: "ThemeSurface", Padding: "20"),
            new TitleSpec("会话设置", 18, Bold: true, TextBinding: "SelectedConversationTitle", SubtitleBinding: "ChatSettingsAbout"),
            content), () => _viewModel.IsChatSettingsOpen = false);
    }

    /// <summary>消息菜单（OverlayId.MessageContextMenu，消息旁的“…”）：回复、转发、复制、保存（有附件时）、编辑（自己的文字消息）、删除。</summary>
    private UIElement BuildMessageMenuOverlay()
    {
        // Each item reads MenuMessage when clicked, does nothing if it is no longer set, clears it
        // and then runs the action on the message it read.
        Button Item(string text, Action<IMessageItemActions> act, Func<MessageItemViewModel, bool>? shown = null)
        {
            Button button = LinkButton(text, () =>
            {
                if (_viewModel.MenuMessage is not { } message)
                    return;
                _viewModel.MenuMessage = null;
                act(message);
            });
            // Items with a predicate show only when the current menu message passes it; the others
            // always show.
            if (shown is not null)
                button.Bindings.Add("Visibility", "MenuMessage", BindingMode.OneWay, m => m is MessageItemViewModel x && shown(x) ? Visibility.Visible : Visibility.Collapsed);
            return button;
        }

        // Edit requires an outgoing message that is not deleted, has a visible body and carries
        // neither an attachment nor a poll; save requires an attachment.
        var content = new StackPanel
        {
            Width = "100%",
            Children =
            {
                Item("回复", m => m.RequestReply()),
                Item("转发", m => m.RequestForward()),
                Item("复制", m => m.RequestCopy()),
                Item("保存", m => m.RequestSave(), m => m.HasAttachment),
                Item("编辑", m => m.RequestEdit(), m => m is { IsOutgoing: true, IsDeleted: false, HasVisibleBody: true, HasAttachment: false, HasPoll: false }),
                Item("删除", m => m.RequestDelete()),
            }
        };
        // No title. The menu opens through IsMessageMenuOpen, and closing it clears MenuMessage,
        // the same as picking an item does.
        return OverlayShell.Build(new OverlaySpec(
            OverlayId.MessageContextMenu,
            "IsMessageMenuOpen",
            90,
            new BackdropSpec("rgba(0,0,0,0.5)"),
            new CardSpec(Width: 240, CornerRadius: "20", BackgroundTheme: "ThemeSurface", Padding: "12"),
            null,
            content), () => _viewModel.MenuMessage = null);
    }

    /// <summary>
    /// Builds the settings workspace: the workspace body with profile, quota card and action
    /// buttons, plus the translation, connections and platform pages layered in one Panel. The
    /// whole page starts collapsed, and ApplyPages shows it when SettingsOpen is true.
    /// </summary>
    private UIElement BuildSettingsPage()
    {
        // The header sits inside _workspaceBody, so collapsing the body hides it too; the show and
        // close helpers still set both.
        _workspaceHeader = new Border
        {
            [DockPanel.Dock] = Dock.Top,
            Width = "100%",
            Height = 60,
            BorderStroke = "0",
            BorderFill = "Transparent",
            Padding = "16,0,16,0",
            Child = new TextBlock
            {
                Text = "我的工作空间",
                Width = "100%",
                FontSize = 25,
                FontStyle = FontStyles.Bold,
                FontFamily = "Microsoft YaHei UI",
                TextAlignment = TextAlignment.Left,
                MarginTop = 15,
                Bindings = { { "Foreground", "MobileText", BindingMode.OneWay } }
            }
        };

        // Header docked top and a vertically scrolling column below it.
        _workspaceBody = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                _workspaceHeader,
                new ScrollViewer
                {
                    Width = "100%",
                    Height = "100%",
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new Border
                    {
                        MarginLeft = 20,
                        MarginRight = 20,
                        MarginTop = 16,
                        MarginBottom = "auto",
                        BorderStroke = "0",
                        BorderFill = "Transparent",
                        Child = new StackPanel
                        {
                            Width = "100%",
                            Children =
                            {
                                BuildOwnProfileCard(),
                                BuildUsageQuotaCard(),
                                WorkspaceAction("连接与账号", WorkspaceActionKind.Secondary, ShowConnections),
                                WorkspaceAction("翻译与 AI 偏好", WorkspaceActionKind.Secondary, ShowTranslationPreferences),
                                WorkspaceAction("后台运行与通知", WorkspaceActionKind.Ghost, () => _viewModel.NotificationsEnabled = !_viewModel.NotificationsEnabled),
                                new TextBlock
                                {
                                    Width = "100%", MarginTop = 4, FontSize = 12, FontFamily = "Microsoft YaHei UI",
                                    Bindings = { { "Foreground", "MobileMuted", BindingMode.OneWay } },
                                    Text = "日常只需关注消息。账号、额度与运行状态都在这里。"
                                },
                                new Button
                                {
                                    Width = "100%", Height = 48, MarginTop = 8, FontSize = 14,
                                    FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI",
                                    Background = "Transparent", BorderFill = "Transparent", BorderStroke = "0", CornerRadius = "14",
                                    Bindings = { { "Content", "DarkThemeMenuLabel", BindingMode.OneWay }, { "Foreground", "MobileAccent", BindingMode.OneWay } },
                                    Commands = { { "Click", (_, _) => _viewModel.IsDarkTheme = !_viewModel.IsDarkTheme } }
                                },
                            }
                        }
                    }
                }
            }
        };

        // Each of these builders also assigns its own field; the assignments here store the same
        // instances.
        _translationPage = BuildTranslationPage();
        _connectionsPage = BuildConnectionsPage();
        _platformPage = BuildConnectPlatformPage();

        // The four layers share one Panel; only one is meant to be visible at a time, and the
        // workspace body is the default.
        return new Border
        {
            Width = "100%",
            Height = "100%",
            Background = "#F8FAF8",
            BorderFill = "Transparent",
            Visibility = Visibility.Collapsed,
            Bindings = { { "Background", "MobileWindow", BindingMode.OneWay } },
            Child = new Panel
            {
                Width = "100%",
                Height = "100%",
                Children = { _workspaceBody, _translationPage, _connectionsPage, _platformPage }
            }
        };
    }

    /// <summary>
    /// Hides the workspace and shows the translation layer; CloseTranslationPreferences undoes it
    /// and also runs from ApplyPages whenever settings are closed.
    /// </summary>
    private void ShowTranslationPreferences()
    {
        if (_workspaceHeader is not null) _workspaceHeader.Visibility = Visibility.Collapsed;
        if (_workspaceBody is not null) _workspaceBody.Visibility = Visibility.Collapsed;
        if (_translationPage is not null) _translationPage.Visibility = Visibility.Visible;
    }

    private void CloseTranslationPreferences()
    {
        if (_translationPage is not null) _translationPage.Visibility = Visibility.Collapsed;
        if (_workspaceHeader is not null) _workspaceHeader.Visibility = Visibility.Visible;
        if (_workspaceBody is not null) _workspaceBody.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides every other settings layer, rebuilds the account rows from the current Accounts list,
    /// then shows the page, so each visit shows fresh rows.
    /// </summary>
    private void ShowConnections()
    {
        if (_workspaceHeader is not null) _workspaceHeader.Visibility = Visibility.Collapsed;
        if (_workspaceBody is not null) _workspaceBody.Visibility = Visibility.Collapsed;
        if (_translationPage is not null) _translationPage.Visibility = Visibility.Collapsed;
        if (_platformPage is not null) _platformPage.Visibility = Visibility.Collapsed;
        RebuildConnectionRows();
        if (_connectionsPage is not null) _connectionsPage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Also hides the platform page, so one call returns to the workspace from either connections
    /// layer.
    /// </summary>
    private void CloseConnections()
    {
        if (_connectionsPage is not null) _connectionsPage.Visibility = Visibility.Collapsed;
        if (_platformPage is not null) _platformPage.Visibility = Visibility.Collapsed;
        if (_workspaceHeader is not null) _workspaceHeader.Visibility = Visibility.Visible;
        if (_workspaceBody is not null) _workspaceBody.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The platform page replaces connections; CloseConnectPlatform brings connections back with
    /// rebuilt rows.
    /// </summary>
    private void ShowConnectPlatform()
    {
        if (_connectionsPage is not null) _connectionsPage.Visibility = Visibility.Collapsed;
        if (_platformPage is not null) _platformPage.Visibility = Visibility.Visible;
    }

    private void CloseConnectPlatform()
    {
        if (_platformPage is not null) _platformPage.Visibility = Visibility.Collapsed;
        if (_connectionsPage is not null) _connectionsPage.Visibility = Visibility.Visible;
        RebuildConnectionRows();
    }

    private UIElement BuildConnectionsPage()
    {
        // Empty until RebuildConnectionRows fills it when the page opens.
        _connectionRows = new StackPanel { Width = "100%" };
        // Header with a close action, then scrolling content: two notes, the account rows, an
        // action to open the platform list and one to reconnect every account.
        var page = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Visibility = Visibility.Collapsed,
            Children =
            {
                PageHeader("连接与账号", CloseConnections),
                new ScrollViewer
                {
                    Width = "100%",
                    Height = "100%",
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    Content = new Border
                    {
                        Width = "100%",
                        Padding = "22,8,22,32",
                        BorderStroke = "0",
                        Child = new StackPanel
                        {
                            Width = "100%",
                            Children =
                            {
                                MutedLine("账号在后台工作，日常对话在消息页处理。"),
                                new Border { Width = "100%", MarginTop = 12, CornerRadius = "9", Padding = "12,10,12,10", BorderStroke = "0", Background = "#EDF2EE",
                                    Child = MutedLine("以下连接均为模拟展示 · 本期支持 Signal，其他平台规划中") },
                                _connectionRows,
                                WorkspaceAction("连接一个平台", WorkspaceActionKind.Secondary, ShowConnectPlatform),
                                WorkspaceAction("重连所有账号", WorkspaceActionKind.Ghost, () => _viewModel.ReconnectMessagingCommand.Execute(null)),
                            }
                        }
                    }
                }
            }
        };
        // Stored here as well, so the field is set even before BuildSettingsPage assigns the
        // return value.
        _connectionsPage = page;
        return _connectionsPage;
    }

    private void RebuildConnectionRows()
    {
        // Returns quietly before the connections page has been built.
        if (_connectionRows is null) return;
        // Rows are rebuilt from scratch each time because each row captures its values when built
        // and has no bindings.
        _connectionRows.Children.Clear();
        foreach (AccountSlotViewModel slot in _viewModel.Accounts)
            _connectionRows.Children.Add(ConnectionRow(slot));
    }

    /// <summary>
    /// Builds one account row: a delete button and online dot on the right, an initial badge on the
    /// left, and a tappable body that switches to the account when CanSwitch allows it.
    /// </summary>
    private UIElement ConnectionRow(AccountSlotViewModel slot)
    {
        // Online state, title and unread count are read once, so the row stays as built until the
        // next rebuild.
        bool online = slot.IsOnline;
        var row = new DockPanel
        {
            Width = "100%",
            Height = 63,
            Children =
            {
                new Button
                {
                    [DockPanel.Dock] = Dock.Right,
                    Width = 36,
                    Height = 36,
                    MarginTop = 13,
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    BorderStroke = "0",
                    Content = UiIcon.Create("🗑", 16, "#64736A"),
                    Commands = { { "Click", (_, _) =>
                    {
                        // The delete command is started with the instance name and not awaited;
                        // the rows are rebuilt straight after from the Accounts list as it stands
                        // then.
                        slot.DeleteCommand.ExecuteAsync(slot.InstanceName);
                        RebuildConnectionRows();
                    } } }
                },
                new Border
                {
                    [DockPanel.Dock] = Dock.Right,
                    Width = 8,
                    Height = 8,
                    MarginTop = 27,
                    MarginRight = 8,
                    CornerRadius = "4",
                    BorderStroke = "0",
                    Background = online ? "#087A42" : "#B0B8B2"
                },
                new Border
                {
                    [DockPanel.Dock] = Dock.Left,
                    Width = 38,
                    Height = 38,
                    MarginTop = 12,
                    MarginRight = 12,
                    CornerRadius = "19",
                    BorderStroke = "0",
                    Background = "#D7E8DC",
                    Child = new TextBlock
                    {
                        Width = 38, MarginTop = 9,
                        Text = slot.Initial,
                        FontSize = 12, FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI",
                        Foreground = "#087A42",
                        TextAlignment = TextAlignment.Center
                    }
                },
                new Button
                {
                    Width = "100%",
                    Height = 63,
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    BorderStroke = "0",
                    Commands = { { "Click", (_, _) => { if (slot.CanSwitch) slot.SwitchCommand.ExecuteAsync(slot.InstanceName); } } },
                    Content = new StackPanel
                    {
                        Width = "100%",
                        MarginTop = 12,
                        Children =
                        {
                            new TextBlock { Text = "Signal", Width = "100%", FontSize = 14, FontStyle = FontStyles.Bold,
                                FontFamily = "Microsoft YaHei UI", Foreground = "#17271E" },
                            new TextBlock
                            {
                                Width = "100%", MarginTop = 2,
                                Text = $"{slot.Title} · {(online ? "已连接" : "离线")} · {slot.UnreadCount} 未读",
                                FontSize = 10, FontFamily = "Microsoft YaHei UI", Foreground = "#64736A"
                            }
                        }
                    }
                }
            }
        };
        // Returned to RebuildConnectionRows, which adds it to the connections stack.
        return row;
    }

    /// <summary>
    /// Lists a fixed set of platforms with a ready flag; in the shown array only the first entry is
    /// ready.
    /// </summary>
    private UIElement BuildConnectPlatformPage()
    {
        var platforms = new[] { ("Signal", true), ("WhatsApp", false), ("Telegram", false),
            ("Instagram", false), ("Messenger", false), ("LINE", false), ("Discord", false) };
        var list = new StackPanel { Width = "100%" };
        foreach ((string name, bool ready) in platforms)
        {
            list.Children.Add(new Button
            {
                Width = "100%",
                Height = 48,
                Background = "Transparent",
                BorderFill = "Transparent",
                BorderStroke = "0",
                Commands = { { "Click", (_, _) =>
                {
                    // A platform that is not ready only gets a status message and stays on this
                    // page.
                    if (!ready) { _viewModel.StatusText = name + " 规划中"; return; }
                    // For the ready platform, the connections layers close first so the workspace
                    // is visible, then the account workspace, when present, starts adding an
                    // account.
                    CloseConnections();
                    _viewModel.AccountWorkspace?.AddAccountAsync();
                } } },
                Content = new DockPanel
                {
                    Width = "100%",
                    Children =
                    {
                        new Panel
                        {
                            // The arrow and the "link" or "planned" tag dock right, and the name
                            // fills the rest of the row.
                            [DockPanel.Dock] = Dock.Right,
                            Width = 16,
                            Height = 16,
                            MarginTop = 4,
                            Children = { UiIcon.Create("→", 13, "#64736A") }
                        },
                        new TextBlock
                        {
                            [DockPanel.Dock] = Dock.Right,
                            Text = ready ? "扫码关联" : "规划中",
                            FontSize = 10, FontFamily = "Microsoft YaHei UI",
                            Foreground = "#64736A",
                            MarginTop = 4,
                            MarginRight = 8
                        },
                        new TextBlock
                        {
                            Text = name, FontSize = 14, FontFamily = "Microsoft YaHei UI", Foreground = "#17271E", MarginTop = 2
                        }
                    }
                }
            });
        }
        var page = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Visibility = Visibility.Collapsed,
            Children =
            {
                PageHeader("连接一个平台", CloseConnectPlatform),
                new ScrollViewer
                {
                    Width = "100%",
                    Height = "100%",
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    Content = new Border
                    {
                        Width = "100%",
                        Padding = "22,8,22,32",
                        BorderStroke = "0",
                        Child = new StackPanel
                        {
                            Width = "100%",
                            Children =
                            {
                                MutedLine("当前先支持 Signal；其他平台用于后续设计规划。"),
                                list
                            }
                        }
                    }
                }
            }
        };
        // Stored for the show and close helpers and TryGoBack's check.
        _platformPage = page;
        return _platformPage;
    }

    /// <summary>
    /// A 60-high header with the title on the left and a close button on the right that runs the
    /// given action.
    /// </summary>
    private UIElement PageHeader(string title, Action close)
    {
        return new Border
        {
            [DockPanel.Dock] = Dock.Top,
            Width = "100%",
            Height = 60,
            BorderStroke = "0",
            Child = new DockPanel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    new Button
                    {
                        [DockPanel.Dock] = Dock.Right,
                        Width = 44,
                        Height = 44,
                        MarginTop = 8,
                        MarginRight = 8,
                        Background = "Transparent",
                        BorderFill = "Transparent",
                        BorderStroke = "0",
                        Content = UiIcon.Create("✕", 18, "#17271E"),
                        Commands = { { "Click", (_, _) => close() } }
                    },
                    new TextBlock
                    {
                        Text = title,
                        FontSize = 21,
                        FontStyle = FontStyles.Bold,
                        FontFamily = "Microsoft YaHei UI",
                        Foreground = "#17271E",
                        MarginLeft = 22,
                        MarginTop = 16
                    }
                }
            }
        };
    }

    /// <summary>
    /// One-line helper for grey explanatory text in the connections and platform pages.
    /// </summary>
    private static TextBlock MutedLine(string text)
    {
        return new TextBlock { Text = text, Width = "100%", FontSize = 12, FontFamily = "Microsoft YaHei UI", Foreground = "#64736A" };
    }

    /// <summary>
    /// Builds the translation preferences layer: a header with a back arrow that runs
    /// CloseTranslationPreferences, and a scrolling body whose content the host supplies through
    /// SetTranslationSettings.
    /// </summary>
    private UIElement BuildTranslationPage()
    {
        var page = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Border
                {
                    [DockPanel.Dock] = Dock.Top,
                    Width = "100%",
                    Height = 60,
                    BorderStroke = "0",
                    Child = new DockPanel
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                        {
                            new Button
                            {
                                [DockPanel.Dock] = Dock.Left,
                                Content = "←",
                                FontSize = 18,
                                Width = 48,
                                Height = 48,
                                MarginLeft = 8,
                                MarginTop = 6,
                                Background = "Transparent",
                                BorderFill = "Transparent",
                                Commands = { { "Click", (_, _) => CloseTranslationPreferences() } },
                                Bindings = { { "Foreground", "MobileText", BindingMode.OneWay } }
                            },
                            new TextBlock
                            {
                                Text = "自动保存",
                                FontSize = 11,
                                FontFamily = "Microsoft YaHei UI",
                                Foreground = "#087A42",
                                MarginTop = 22,
                                MarginRight = 16,
                                [DockPanel.Dock] = Dock.Right
                            },
                            new TextBlock
                            {
                                Text = "翻译偏好",
                                FontSize = 21,
                                FontStyle = FontStyles.Bold,
                                FontFamily = "Microsoft YaHei UI",
                                MarginLeft = 4,
                                MarginTop = 16,
                                Bindings = { { "Foreground", "MobileText", BindingMode.OneWay } }
                            }
                        }
                    }
                },
                new ScrollViewer
                {
                    Width = "100%",
                    Height = "100%",
                    Content = new Border
                    {
                        Width = "100%",
                        Padding = "16,12,16,32",
                        BorderStroke = "0",
                        Child = BuildTranslationSettingsHost()
                    }
                }
            }
        };
        _translationPage = page;
        return _translationPage;
    }

    /// <summary>输入栏上方的发送翻译条容器。</summary>
    Panel OutgoingTranslationHost()
    {
        // Starts collapsed and docks at the top of the composer bar; SetOutgoingTranslationBar
        // fills and shows it.
        var host = new StackPanel
        {
            [DockPanel.Dock] = Dock.Top,
            Width = "100%",
            Visibility = Visibility.Collapsed,
        };
        _outgoingTranslationHost = host;
        return _outgoingTranslationHost;
    }

    /// <summary>注入发送翻译条控件。</summary>
    public void SetOutgoingTranslationBar(UIElement content)
    {
        // Does nothing before the composer exists; otherwise each call replaces the previous bar
        // and makes the strip visible, and nothing in this view hides it again.
        if (_outgoingTranslationHost is null) return;
        _outgoingTranslationHost.Children.Clear();
        _outgoingTranslationHost.Children.Add(content);
        _outgoingTranslationHost.Visibility = Visibility.Visible;
    }

    /// <summary>翻译与 AI 偏好视图的容器（内容由外部注入）。</summary>
    UIElement BuildTranslationSettingsHost()
    {
        // Empty container filled by SetTranslationSettings.
        _translationSettingsHost = new StackPanel { Width = "100%" };
        return _translationSettingsHost;
    }

    /// <summary>注入翻译设置内容。</summary>
    public void SetTranslationSettings(UIElement content)
    {
        // Replaces whatever content was there; a call before the translation page is built is
        // ignored.
        if (_translationSettingsHost is null) return;
        _translationSettingsHost.Children.Clear();
        _translationSettingsHost.Children.Add(content);
    }

    /// <summary>更新额度卡片中显示的剩余字符数与 Token 数。</summary>
    public void SetUsageQuota(string characters, string tokens)
    {
        // Takes preformatted strings; the bars under the values keep their fixed widths.
        if (_quotaCharacters is not null) _quotaCharacters.Text = characters;
        if (_quotaTokens is not null) _quotaTokens.Text = tokens;
    }

    /// <summary>
    /// Secondary actions get a filled background that follows the theme; Ghost actions stay
    /// transparent with accent text.
    /// </summary>
    private enum WorkspaceActionKind
    {
        Secondary,
        Ghost
    }

    private UIElement WorkspaceAction(string label, WorkspaceActionKind kind, Action onClick)
    {
        // Captured by the background converter, which returns a transparent fill for ghost actions
        // whatever the theme.
        bool secondary = kind == WorkspaceActionKind.Secondary;

        var button = new Button
        {
            Width = "100%",
            Height = 48,
            MarginTop = 12,
            Content = label,
            FontSize = 14,
            FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI",
            BorderFill = "Transparent",
            BorderStroke = "0",
            CornerRadius = "14",
            Commands =
            {
                { "Click", (_, _) => onClick() }
            },
            Bindings =
            {
                { "Background", "IsDarkTheme", BindingMode.OneWay, dark => secondary ? (dark is true ? "#25322A" : "#EDF2EE") : "Transparent" },
                { "Foreground", secondary ? "MobileText" : "MobileAccent", BindingMode.OneWay }
            }
        };

        return button;
    }

    /// <summary>本月额度卡片：剩余翻译字符与 AI Token</summary>
    private UIElement BuildUsageQuotaCard()
    {
        // The value labels are created first so the tiles can embed them and SetUsageQuota can
        // later update them.
        _quotaCharacters = UsageQuotaValue();
        _quotaTokens = UsageQuotaValue();
        // Card colours are bound to IsDarkTheme directly, with separate light and dark fill and
        // border values.
        return new Border
        {
            Width = "100%",
            MarginTop = 4,
            MarginBottom = 4,
            CornerRadius = "18",
            Padding = "16",
            Background = "#FFFFFF",
            BorderFill = "#DEE7E0",
            BorderStroke = "1",
            Bindings =
            {
                { "Background", "IsDarkTheme", BindingMode.OneWay, dark => dark is true ? "#1B231E" : "#FFFFFF" },
                { "BorderFill", "IsDarkTheme", BindingMode.OneWay, dark => dark is true ? "#34453A" : "#DEE7E0" }
            },
            Child = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new DockPanel
                    {
                        // Header row: the sync tag docks right and the caption fills the rest.
                        Width = "100%",
                        Height = 18,
                        MarginBottom = 14,
                        Children =
                        {
                            new TextBlock
                            {
                                // The grid below uses a 12-wide middle column as a gap, so the two
                                // tiles sit in columns 0 and 2.
                                [DockPanel.Dock] = Dock.Right,
                                Text = "已同步",
                                FontSize = 11,
                                FontFamily = "Microsoft YaHei UI",
                                Bindings = { { "Foreground", "MobileMuted", BindingMode.OneWay } }
                            },
                            new TextBlock
                            {
                                Text = "本月可用额度",
                                Width = "100%",
                                FontSize = 11,
                                FontStyle = FontStyles.Bold,
                                FontFamily = "Microsoft YaHei UI",
                                TextAlignment = TextAlignment.Left,
                                Bindings = { { "Foreground", "MobileMuted", BindingMode.OneWay } }
                            }
                        }
                    },
                    new Grid
                    {
                        Width = "100%",
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = "*" },
                            new ColumnDefinition { Width = 12 },
                            new ColumnDefinition { Width = "*" }
                        },
                        Children =
                        {
                            QuotaCell(UsageQuotaTile("剩余翻译字符", _quotaCharacters, "72%"), 0),
                            QuotaCell(UsageQuotaTile("剩余 AI Token", _quotaTokens, "42%"), 2)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Sets the grid column on the tile and returns it, so the tile can be placed inside the
    /// Children initializer.
    /// </summary>
    private static UIElement QuotaCell(UIElement tile, int column)
    {
        tile[Grid.ColumnIndex] = column;
        return tile;
    }

    /// <summary>
    /// The track is theme-coloured; the filled part is a left-aligned border whose width is the
    /// given string, for example "72%".
    /// </summary>
    private Panel QuotaBar(string filled)
    {
        return new Panel
        {
            Width = "100%",
            Height = 4,
            MarginTop = 10,
            Background = "#EDF2EE",
            Bindings = { { "Background", "IsDarkTheme", BindingMode.OneWay, dark => dark is true ? "#25322A" : "#EDF2EE" } },
            Children =
            {
                new Border
                {
                    Width = filled,
                    Height = 4,
                    MarginLeft = 0,
                    MarginRight = "auto",
                    BorderStroke = "0",
                    Background = "#087A42",
                    Bindings = { { "Background", "MobileAccent", BindingMode.OneWay } }
                }
            }
        };
    }

    /// <summary>
    /// Label, value and bar stacked in one tile; only the value text changes after construction.
    /// </summary>
    private Border UsageQuotaTile(string label, TextBlock value, string barWidth)
    {
        return new Border
        {
            Width = "100%",
            BorderFill = "Transparent",
            BorderStroke = "0",
            Child = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        Width = "100%",
                        TextAlignment = TextAlignment.Left,
                        FontSize = 10,
                        FontFamily = "Microsoft YaHei UI",
                        Foreground = "#64736A",
                        Bindings = { { "Foreground", "MobileMuted", BindingMode.OneWay } }
                    },
                    value,
                    QuotaBar(barWidth)
                }
            }
        };
    }

    /// <summary>
    /// Placeholder ellipsis until the host reports quota figures.
    /// </summary>
    private static TextBlock UsageQuotaValue()
    {
        return new TextBlock
        {
            Text = "…",
            Width = "100%",
            TextAlignment = TextAlignment.Left,
            MarginTop = 4,
            FontSize = 24,
            FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI",
            Foreground = "#087A42"
        };
    }

    /// <summary>个人资料卡片：头像 + 名字 + 号码</summary>
    private UIElement BuildOwnProfileCard()
    {
        // Shows the own avatar image when HasOwnAvatar is true and the initial otherwise, with
        // name and phone number beside it.
        return new Border
        {
            Width = "100%",
            Padding = "0,8,0,12",
            Background = "Transparent",
            BorderFill = "Transparent",
            BorderStroke = "0",
            Child = new StackPanel
            {
                Width = "100%",
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        Width = 64, Height = 64,
                        Background = "#D8EADF",
                        CornerRadius = "32",
                        ClipToBounds = true,
                        BorderStroke = "0",
                        Child = new Panel
                        {
                            Width = 64, Height = 64,
                            Children =
                            {
                                new TextBlock
                                {
                                    Width = 64, FontSize = 22, FontStyle = FontStyles.Bold,
                                    FontFamily = "Microsoft YaHei UI", Foreground = "#285B3D",
                                    TextAlignment = TextAlignment.Center, MarginTop = 16,
                                    Bindings = { { "Text", "OwnAvatarInitial", BindingMode.OneWay }, { "Visibility", "HasOwnAvatar", BindingMode.OneWay, BoolToCollapsed } }
                                },
                                new Picture
                                {
                                    Width = 64, Height = 64,
                                    Stretch = Stretch.UniformToFill,
                                    Bindings = { { "Source", "OwnAvatarImage", BindingMode.OneWay }, { "Visibility", "HasOwnAvatar", BindingMode.OneWay, BoolToVisibility } }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        MarginLeft = 14,
                        MarginTop = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                Width = "100%", TextAlignment = TextAlignment.Left,
                                FontSize = 14, FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI",
                                Foreground = AppTheme.Text,
                                Bindings =
                                {
                                    { "Text", "OwnProfileName", BindingMode.OneWay },
                                    { "Foreground", "MobileText", BindingMode.OneWay }
                                }
                            },
                            new TextBlock
                            {
                                Width = "100%", TextAlignment = TextAlignment.Left, MarginTop = 2,
                                FontSize = 12, FontFamily = "Microsoft YaHei UI",
                                Foreground = AppTheme.Muted,
                                Bindings =
                                {
                                    { "Text", "OwnPhoneNumber", BindingMode.OneWay },
                                    { "Foreground", "MobileMuted", BindingMode.OneWay }
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    // ===================== 绑定 / 状态变化 =======================
    private static readonly Func<object?, object?> BoolToVisibility = VisibilityConverters.BoolToVisibility;

    /// <summary>
    /// Shared converters: BoolToVisibility shows on true, BoolToCollapsed hides on true.
    /// </summary>
    private static readonly Func<object?, object?> BoolToCollapsed = VisibilityConverters.InverseBoolToVisibility;

    /// <summary>
    /// Routes each view-model property change to the narrowest update; names not listed are left to
    /// the bindings.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Changes that affect which page is shown re-run both the page layout and the
            // onboarding steps.
            case nameof(MainViewModel.IsRegistered):
            case nameof(MainViewModel.SettingsOpen):
            case nameof(MainViewModel.IsShowingChat):
            case nameof(MainViewModel.IsShowingSettings):
            case nameof(MainViewModel.HasSelectedConversation):
            case nameof(MainViewModel.IsHoldingConversationList):
                ApplyPages(); ApplyBindSteps();
                break;
            // The selected conversation goes through its own path, because on Android the thread
            // must wait for its history and a null selection may be brief.
            case nameof(MainViewModel.SelectedConversation):
                // 防瞬态 null 回闪列表。
                OnSelectedConversationChanged();
                break;
            // Onboarding-only changes touch just the step visibility.
            case nameof(MainViewModel.IsShowingLinkMode):
            case nameof(MainViewModel.CanSendRegistrationCode):
            case nameof(MainViewModel.SelectedCountryLabel):
            case nameof(MainViewModel.IsShowingRegisterMode):
            case nameof(MainViewModel.IsRegisterMode):
            case nameof(MainViewModel.IsShowingRegisterPhoneStep):
            case nameof(MainViewModel.IsShowingRegisterVerifyStep):
            case nameof(MainViewModel.IsShowingRegisterCaptchaStep):
            case nameof(MainViewModel.RegisterCodeSent):
            case nameof(MainViewModel.IsCountryPickerOpen):
                ApplyBindSteps();
                break;
            // A new Messages value schedules a rebuild of the history document rather than
            // rendering in the handler.
            case nameof(MainViewModel.Messages):
                ScheduleHistoryRefresh();
                break;
            // The scroll version is only a trigger: any change pins the history to its end.
            case nameof(MainViewModel.ChatScrollToEndVersion):
                RequestScrollToEnd();
                break;
            // Text set on the view model is copied into the compose box when it differs.
            case nameof(MainViewModel.ComposeText):
                SyncComposeText();
                break;
            // Screen security and the unread badge are forwarded straight to the host.
            case nameof(MainViewModel.ScreenSecurityEnabled):
                _host.ApplyScreenSecurity(_viewModel.ScreenSecurityEnabled);
                break;
            case nameof(MainViewModel.UnreadBadgeCount):
                _host.ApplyUnreadBadge(_viewModel.UnreadBadgeCount);
                break;
        }
    }

    /// <summary>桌面逻辑不拆页；Android 侧等消息历史真正就绪再切换消息线程。</summary>
    private void OnSelectedConversationChanged()
    {
        // Off Android the thread is shown at once, so the readiness id is cleared and the layout
        // applied directly.
        if (!OperatingSystem.IsAndroid())
        {
            _historyReadyForId = null;
            ApplyPages();
            ApplyBindSteps();
            return;
        }

        // An empty or null id is treated as no selection.
        string? id = _viewModel.SelectedConversation?.Id;
        if (!string.IsNullOrEmpty(id))
        {
            // A real selection bumps the generation, so a pending null check from a moment earlier
            // is dropped.
            _selectionHoldGen++;
            // Selecting a different conversation clears the readiness id, and ApplyPages then
            // keeps the list on screen until ScheduleHistoryRefresh renders the first batch;
            // reselecting the ready conversation shows the thread at once.
            if (!string.Equals(id, _historyReadyForId, StringComparison.OrdinalIgnoreCase))
                _historyReadyForId = null; // 新会话：首批历史还没铺好，继续停在列表页
            ApplyPages();
            ApplyBindSteps();
            return;
        }

        // null 可能只是瞬态置空，延后一帧再确认，不能立即闪回列表。
        int gen = ++_selectionHoldGen;
        // The null check waits one dispatch. If the generation moved or a conversation was
        // selected meanwhile, it does nothing; otherwise the list returns.
        BeginInvoke(() =>
        {
            if (gen != _selectionHoldGen || _viewModel.SelectedConversation is not null)
                return;
            _historyReadyForId = null;
            ApplyPages();
            ApplyBindSteps();
        });
    }

    /// <summary>
    /// Runs after every layout pass but only re-lays pages when the pane mode actually flips. A
    /// zero or negative width, seen before the first measure, is ignored.
    /// </summary>
    private void ApplyPaneModeIfWidthChanged()
    {
        float width = ActualSize.Width;
        // Example: widths 800.2 then 800.5 differ by 0.3, so the second pass returns early.
        if (width <= 0 || Math.Abs(width - _lastWidth) < 0.5f)
            return;
        _lastWidth = width;

        // Android is single-pane at any width.
        bool twoPane = !OperatingSystem.IsAndroid() && width >= TwoPaneMinWidth;
        if (twoPane == _twoPane)
            return;
        // The layout is re-applied only on a flip between single and two-pane mode.
        _twoPane = twoPane;
        ApplyPages();
    }

    /// <summary>
    /// Lays out install page, chat shell, settings, list, thread and bottom bar from the current
    /// view-model state. The work is queued with BeginInvoke, so calls from any thread run on the
    /// UI dispatcher, and several quick calls each re-read the state when they run.
    /// </summary>
    private void ApplyPages()
    {
        // Before the pages are built there is nothing to lay out.
        if (_installPage is null || _chatShell is null) return;
        BeginInvoke(() =>
        {
            // Checked again inside the queued work, since the work runs later than the call.
            if (_installPage is null || _chatShell is null || _listPage is null ||
                _threadPage is null || _settingsPage is null || _bottomBar is null || _listPaneDivider is null)
                return;

            bool shell = _viewModel.IsShowingChat;
            _installPage.Visibility = shell ? Visibility.Collapsed : Visibility.Visible;
            _chatShell.Visibility = shell ? Visibility.Visible : Visibility.Collapsed;
            // While the install page shows, the shell's inner layout is left as it is.
            if (!shell) return;

            bool settingsOpen = _viewModel.SettingsOpen;
            // Leaving settings also resets its sub-pages, so the next visit opens on the workspace
            // root.
            if (!settingsOpen)
            {
                CloseTranslationPreferences();
                CloseConnections();
            }

            // On Android a selected thread only counts as open once its id matches
            // _historyReadyForId, compared ignoring case; example: selecting "A" while the ready
            // id is "B" keeps the list visible until the refresh marks "A" ready.
            string? openId = _viewModel.SelectedConversation?.Id;
            // Android：新会话的历史铺好之前不隐藏列表页。
            bool hasOpenThread = !OperatingSystem.IsAndroid() ||
                                 string.IsNullOrEmpty(openId) ||
                                 string.Equals(openId, _historyReadyForId, StringComparison.OrdinalIgnoreCase);
            // The view model can also hold the list on screen through IsHoldingConversationList.
            bool showThread = _viewModel.SelectedConversation is not null &&
                              !_viewModel.IsHoldingConversationList &&
                              hasOpenThread;
            // Settings is layered over both panes, so its visibility is set the same way in either
            // mode.
            _settingsPage.Visibility = settingsOpen ? Visibility.Visible : Visibility.Collapsed;

            // Two-pane mode shows list, divider, thread and bottom bar together; the list is
            // narrowed to the list pane width.
            if (_twoPane)
            {
                _listPage.Width = ListPaneWidth;
                _listPaneDivider.Visibility = Visibility.Visible;
                _listPage.Visibility = Visibility.Visible;
                _threadPage.Visibility = Visibility.Visible;
                _bottomBar.Visibility = Visibility.Visible;
            }
            else
            {
                // Single pane gives the list the full width, and at most one of list and thread is
                // visible.
                _listPage.Width = "100%";
                _listPaneDivider.Visibility = Visibility.Collapsed;
                // The list hides under open settings or an open thread.
                _listPage.Visibility = settingsOpen || showThread ? Visibility.Collapsed : Visibility.Visible;
                _threadPage.Visibility = showThread ? Visibility.Visible : Visibility.Collapsed;
                // The bottom bar hides only while a thread fills the screen and settings are
                // closed.
                _bottomBar.Visibility = showThread && !settingsOpen ? Visibility.Collapsed : Visibility.Visible;
            }

            // A thread that becomes visible is pinned to its newest message.
            if (showThread)
                RequestScrollToEnd();
        });
    }

    /// <summary>
    /// 会话打开时清空历史并先铺最新一批（Android 上最多 24 条），再分批把更早的消息插到最前面；
    /// 同一会话内的更新直接整体刷新。
    /// </summary>
    private async void ScheduleHistoryRefresh()
    {
        // A stamp for this call; a later call makes this one stop at its next check.
        int gen = ++_historyRefreshGen;
        // The messages are copied before yielding, so each batch comes from the same list even if
        // Messages changes meanwhile.
        var snapshot = _viewModel.Messages.ToArray();
        string? id = _viewModel.SelectedConversation?.Id;
        // Opening means the selected id differs from the conversation whose history is already on
        // screen, compared ignoring case; two null ids count as the same.
        bool opening = !string.Equals(id, _historyReadyForId, StringComparison.OrdinalIgnoreCase);

        // Yielding one dispatch lets a burst of Messages changes collapse into a single render,
        // since only the newest stamp passes the check.
        await YieldFrame();
        if (gen != _historyRefreshGen || _messageHistory is null) return;

        // For the conversation already shown, the whole snapshot replaces the document and the
        // view pins to the end.
        if (!opening)
        {
            MessageHistoryDocument.Show(_messageHistory, snapshot);
            MessageHistoryDocument.PinToEnd(_messageHistory);
            return;
        }

        // 只铺最新约 24 条，其余分批补齐。
        const int tailBatch = 24;
        // On Android only the newest 24 render first; elsewhere the start is 0, so the full
        // snapshot renders in one go and the loop below never runs.
        int tailStart = OperatingSystem.IsAndroid()
            ? Math.Max(0, snapshot.Length - tailBatch)
            : 0;

        // Opening clears the document; an empty snapshot appends nothing but still marks the
        // conversation ready.
        MessageHistoryDocument.Reset(_messageHistory);
        if (tailStart < snapshot.Length)
            MessageHistoryDocument.Append(_messageHistory, snapshot.Skip(tailStart));
        MessageHistoryDocument.PinToEnd(_messageHistory);
        // Marking the conversation ready before ApplyPages is what lets the Android thread page
        // replace the list.
        _historyReadyForId = id;
        ApplyPages();

        // 更早的历史每轮插在最前面，每批之间让出一帧。
        int index = tailStart;
        // Older messages are prepended in batches of up to 24, newest batch first, with a yielded
        // frame before each. Example with 100 messages: the first render holds 76 to 99, then 52
        // to 75, 28 to 51, 4 to 27 and 0 to 3.
        while (index > 0)
        {
            const int chunk = 24;
            int count = Math.Min(chunk, index);
            index -= count;
            await YieldFrame();
            // A newer refresh or a missing history box ends the backfill between batches.
            if (gen != _historyRefreshGen || _messageHistory is null) return;
            // Pinning after each prepend keeps the view at the newest message while older ones are
            // added above.
            MessageHistoryDocument.InsertFront(_messageHistory, snapshot.Skip(index).Take(count));
            MessageHistoryDocument.PinToEnd(_messageHistory);
        }
    }

    /// <summary>让出一个 UI 线程调度周期。</summary>
    private Task YieldFrame()
    {
        // The task completes when the queued callback runs, so awaiting it resumes after work
        // queued earlier on the dispatcher.
        var done = new TaskCompletionSource<object?>();
        BeginInvoke(() => done.TrySetResult(null));
        return done.Task;
    }

    /// <summary>
    /// Scrolls at once on the UI thread; from any other thread the scroll is queued through
    /// BeginInvoke.
    /// </summary>
    private void RequestScrollToEnd()
    {
        if (Dispatcher.MainThread.CheckAccess())
        {
            PinHistoryToEnd();
            return;
        }

        BeginInvoke(PinHistoryToEnd);
    }

    /// <summary>把消息历史滚动到底部。</summary>
    private void PinHistoryToEnd()
    {
        // A call before the thread page is built does nothing.
        if (_messageHistory is null) return;
        MessageHistoryDocument.PinToEnd(_messageHistory);
    }

    /// <summary>
    /// A null ComposeText counts as empty. The box is written only when the texts differ by ordinal
    /// comparison, so text that came from the box through the two-way binding is not written back.
    /// </summary>
    private void SyncComposeText()
    {
        if (_composeBox is null) return;
        string text = _viewModel.ComposeText ?? string.Empty;
        if (!string.Equals(_composeBox.Text, text, StringComparison.Ordinal))
            _composeBox.Text = text;
    }

    /// <summary>统一顶栏（白底 + 底边分隔），左 leading / 右 trailing / 中间标题。列表页的标题由本类在 BuildListPage 内独立构造。</summary>
    private UIElement TopBar(string title, UIElement? leading, UIElement? trailing)
    {
        // Builds a generic top bar. Trailing and leading items are added before the title, so they
        // dock first and the title takes the remaining middle; the title's left margin shrinks
        // from 16 to 4 when a leading item sits beside it.
        var content = new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
            }
        };

        // Docking is set on the caller's element, and trailing also gets a right margin of 4.
        if (trailing is not null)
        {
            trailing[DockPanel.Dock] = Dock.Right;
            trailing.MarginRight = 4;
            content.Children.Add(trailing);
        }
        if (leading is not null)
        {
            leading[DockPanel.Dock] = Dock.Left;
            content.Children.Add(leading);
        }

        // 标题作为填充列，隔开左右按钮
        var titleLabel = new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI",
            Foreground = AppTheme.Text,
            MarginLeft = leading is null ? 16 : 4,
            MarginTop = 15,
        };
        titleLabel.Bindings.Add("Foreground", "ThemeText", BindingMode.OneWay);
        content.Children.Add(titleLabel);

        return new Border
        {
            [DockPanel.Dock] = Dock.Top,
            Width = "100%",
            Height = TopBarHeight,
            Background = AppTheme.Surface,
            BorderFill = AppTheme.Border,
            BorderStroke = "0,0,0,1",
            Bindings = { { "Background", "ThemeSurface", BindingMode.OneWay }, { "BorderFill", "ThemeBorder", BindingMode.OneWay } },
            Child = content
        };
    }

    /// <summary>工具栏图标按钮（44×44 透明按钮里放一个图标 Shape）。</summary>
    private static Button IconButton(string glyph, Action onClick)
    {
        // Passing null as the colour leaves the icon's colour to resources; the button's
        // foreground follows ThemeIcon.
        var button = new Button
        {
            Content = UiIcon.Create(glyph, 20, null), // null = use color resource
            Width = 44,
            Height = 44,
            MarginTop = 6,
            Background = "Transparent",
            BorderFill = "Transparent",
            CornerRadius = "22",
            Foreground = AppTheme.Icon,
            Commands = { { "Click", (_, _) => onClick() } }
        };
        button.Bindings.Add("Foreground", "ThemeIcon", BindingMode.OneWay);
        return button;
    }

    /// <summary>
    /// Pill-shaped accent button: the corner radius is half the height, so a height of 44 gives
    /// "22". When centred, the auto margins override marginLeft; otherwise a positive marginLeft is
    /// applied as given.
    /// </summary>
    private static Button AccentButton(string text, float width, float height,
        Action onClick, float marginTop = 0, float marginLeft = 0, bool centered = false)
    {
        var button = new Button
        {
            Content = text,
            Width = width, Height = height, MarginTop = marginTop,
            FontSize = 15, FontFamily = "Microsoft YaHei UI",
            Background = SignalBlue, Foreground = "#FFFFFF",
            BorderFill = "Transparent", CornerRadius = (height / 2).ToString(),
            Commands = { { "Click", (_, _) => onClick() } }
        };
        if (centered)
        {
            button.MarginLeft = "auto";
            button.MarginRight = "auto";
        }
        else if (marginLeft > 0)
        {
            button.MarginLeft = marginLeft;
        }
        return button;
    }

    /// <summary>
    /// Transparent text button with accent text, centred with auto margins; its width comes from
    /// its content.
    /// </summary>
    private static Button LinkButton(string text, Action onClick, float marginTop = 0)
    {
        var button = new Button
        {
            Content = text, Height = 40, MarginTop = marginTop,
            MarginLeft = "auto", MarginRight = "auto",
            FontSize = 14, FontFamily = "Microsoft YaHei UI",
            Background = "Transparent", BorderFill = "Transparent", Foreground = SignalBlue,
            Commands = { { "Click", (_, _) => onClick() } }
        };
        return button;
    }

    /// <summary>
    /// Bold heading that follows ThemeText; alignment is centre or left by the flag.
    /// </summary>
    private static TextBlock Title(string text, float size, bool center, float marginTop = 0)
    {
        var block = new TextBlock
        {
            Text = text, Width = "100%", FontSize = size, FontStyle = FontStyles.Bold,
            FontFamily = "Microsoft YaHei UI", Foreground = AppTheme.Text, MarginTop = marginTop
        };
        block.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
        block.Bindings.Add("Foreground", "ThemeText", BindingMode.OneWay);
        return block;
    }

    /// <summary>
    /// Muted body text that follows ThemeMuted; same alignment rule as Title.
    /// </summary>
    private static TextBlock Body(string text, float size, bool center, float marginTop = 0)
    {
        var block = new TextBlock
        {
            Text = text, Width = "100%", FontSize = size, FontFamily = "Microsoft YaHei UI",
            Foreground = AppTheme.Muted, MarginTop = marginTop
        };
        block.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
        block.Bindings.Add("Foreground", "ThemeMuted", BindingMode.OneWay);
        return block;
    }

    /// <summary>
    /// A 15-point left-aligned heading with a 24 top gap.
    /// </summary>
    private static TextBlock SectionTitle(string text) => Title(text, 15, false, marginTop: 24);

    /// <summary>状态反馈行：绑定 StatusText，状态栏显示时文字变为警示色。</summary>
    private static TextBlock StatusBlock(float marginTop)
    {
        // Mirrors StatusText and turns danger-coloured whenever ShowChatStatusBar is true; used in
        // the link panel and the new-chat overlay.
        var block = new TextBlock
        {
            Width = "100%", MarginTop = marginTop, FontSize = 12, FontFamily = "Microsoft YaHei UI",
            Foreground = AppTheme.Muted, TextAlignment = TextAlignment.Center,
        };
        block.Bindings.Add("Text", "StatusText", BindingMode.OneWay);
        block.Bindings.Add("Foreground", "ShowChatStatusBar", BindingMode.OneWay,
            a => a is true ? AppTheme.Danger : AppTheme.Muted);
        return block;
    }
}
