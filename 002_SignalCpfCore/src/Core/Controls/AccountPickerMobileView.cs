/*
 * Builds a full-screen mobile account page with three parts. A top bar's back button calls the
 * optional close callback. An add-account button starts AddAccountAsync. A list is bound to the
 * workspace's accounts, and each row is drawn by MobileAccountListItem from an
 * AccountSlotViewModel.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Styling;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

/// <summary>手机版账号页。</summary>
public sealed class AccountPickerMobileView : Control
{
    private const float TopBarHeight = 56;
    private readonly AccountWorkspace _workspace;
    private readonly Action? _close;

    public AccountPickerMobileView(AccountWorkspace workspace, Action? close = null)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _close = close;
    }

    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = "100%";
        Background = AppTheme.Surface;
        Children.Add(new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Border
                {
                    [DockPanel.Dock] = Dock.Top,
                    Width = "100%",
                    Height = TopBarHeight,
                    Background = AppTheme.Surface,
                    BorderFill = AppTheme.Border,
                    BorderStroke = "0,0,0,1",
                    Child = new Panel
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                        {
                            new Button { Content = "返回", Width = 64, Height = 36, MarginLeft = 8, MarginTop = 10, FontSize = 15, FontFamily = "Microsoft YaHei UI", Foreground = AppTheme.Accent, Background = "Transparent", BorderFill = "Transparent",
                                Commands = { { nameof(Button.Click), new System.Action<CpfObject, object?>((s, e) => _close?.Invoke()) } } },
                            new TextBlock { Text = "账号", Width = "100%", FontSize = 20, FontStyle = FontStyles.Bold, FontFamily = "Microsoft YaHei UI", Foreground = AppTheme.Text, TextAlignment = TextAlignment.Center, MarginTop = 15 },
                        },
                    },
                },
                new Border
                {
                    [DockPanel.Dock] = Dock.Top,
                    Width = "100%",
                    Padding = "16,16,16,8",
                    BorderStroke = "0",
                    BorderFill = "Transparent",
                    Child = new Button { Content = "添加账号", Width = "100%", Height = 48, FontSize = 16, FontFamily = "Microsoft YaHei UI", Background = AppTheme.Accent, Foreground = AppTheme.OnAccent, BorderFill = "Transparent", CornerRadius = "24",
                        Commands = { { nameof(Button.Click), new System.Action<CpfObject, object?>((s, e) => { _ = _workspace.AddAccountAsync(); }) } } },
                },
                new TextBlock { [DockPanel.Dock] = Dock.Top, Width = "100%", MarginLeft = 16, MarginRight = 16, MarginTop = 4, FontSize = 12, FontFamily = "Microsoft YaHei UI", Foreground = AppTheme.Muted, Text = "每个账号使用独立的本机数据目录。新账号需用手机 Signal 扫码关联。" },
                new ListBox
                {
                    Width = "100%",
                    Height = "100%",
                    MarginTop = 8,
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    Padding = "8,0,8,16",
                    ItemTemplate = typeof(MobileAccountListItem),
                    Items = _workspace.Accounts,
                },
            },
        });
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
}

/// <summary>iOS 风格账号行。</summary>
public sealed class MobileAccountListItem : ListBoxItem
{
    /// <summary>
    /// The badge and action button use MarginLeft auto so they sit at the right edge, and the text
    /// margins leave room for them.
    /// </summary>
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 72;
        Background = "Transparent";
        MarginTop = 2;
        MarginBottom = 2;
        CornerRadius = "12";
        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Border
                {
                    Width = 40,
                    Height = 40,
                    MarginLeft = 12,
                    MarginTop = 12,
                    BorderStroke = "0",
                    Background = AppTheme.Avatar,
                    CornerRadius = "20",
                    Child = new TextBlock
                    {
                        Width = 40,
                        FontSize = 15,
                        FontStyle = FontStyles.Bold,
                        FontFamily = "Microsoft YaHei UI",
                        Foreground = "#FFFFFF",
                        TextAlignment = TextAlignment.Center,
                        MarginTop = 9,
                        Bindings = { { nameof(TextBlock.Text), "Initial" } },
                    },
                },
                new TextBlock
                {
                    FontSize = 15,
                    FontStyle = FontStyles.Bold,
                    FontFamily = "Microsoft YaHei UI",
                    Foreground = AppTheme.Text,
                    MarginLeft = 64,
                    MarginTop = 12,
                    MarginRight = 104,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Bindings = { { nameof(TextBlock.Text), "Title" } },
                },
                new TextBlock
                {
                    FontSize = 12,
                    FontFamily = "Microsoft YaHei UI",
                    MarginLeft = 64,
                    MarginTop = 36,
                    MarginRight = 148,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Bindings =
                    {
                        { nameof(TextBlock.Text), "OnlineLabel" },
                        { nameof(TextBlock.Foreground), "IsOnline", null, BindingMode.OneWay, a => a is true ? "#3BA55D" : AppTheme.Muted },
                    },
                },
                new Border
                {
                    Width = 28,
                    Height = 22,
                    MarginTop = 25,
                    MarginRight = 96,
                    MarginLeft = "auto",
                    CornerRadius = "11",
                    Background = AppTheme.Accent,
                    BorderFill = "Transparent",
                    Child = new TextBlock { Width = 28, FontSize = 11, FontFamily = "Microsoft YaHei UI", Foreground = "White", TextAlignment = TextAlignment.Center, MarginTop = 3, Bindings = { { nameof(TextBlock.Text), "UnreadLabel" } } },
                    Bindings = { { nameof(Border.Visibility), "HasUnread", null, BindingMode.OneWay, a => a is true ? Visibility.Visible : Visibility.Collapsed } },
                },
                new Button { Bindings = { { nameof(Button.Content), "ActionLabel" } }, Width = 76, Height = 34, MarginTop = 15, MarginRight = 12, MarginLeft = "auto", Background = AppTheme.Input, Foreground = AppTheme.Text, BorderFill = "Transparent", CornerRadius = "17", FontSize = 13, FontFamily = "Microsoft YaHei UI",
                    Commands =
                    {
                        { nameof(Button.Click), new System.Action<CpfObject, object?>((s, e) =>
                        {
                            if (DataContext is AccountSlotViewModel slot) slot.SwitchCommand.ExecuteAsync(slot.InstanceName);
                        }) },
                    },
                },
            },
        });
        Triggers.Add(new Trigger
        {
            Property = "IsMouseOver",
            PropertyConditions = a => (bool)a!,
            Setters =
            {
                { nameof(Background), AppTheme.RowHover },
            },
        });
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
}
