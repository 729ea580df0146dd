/*
 * Shows a narrow desktop account rail that the user opens or hides through the workspace. Each row
 * can switch to its account when CanSwitch allows it, or delete it.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

/// <summary>桌面：窄条账号列表（类 QQ），单字母圆头像；支持切换、添加与删除。</summary>
public sealed class AccountRailView : Control
{
    private readonly AccountWorkspace _workspace;

    public AccountRailView(AccountWorkspace workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
    }

    protected override void InitializeComponent()
    {
        Width = 58;
        Height = "100%";
        Background = "#E8E8EA";
        Visibility = _workspace.IsAccountRailOpen ? Visibility.Visible : Visibility.Collapsed;
        _workspace.AccountRailOpenChanged += (_, _) =>
            Visibility = _workspace.IsAccountRailOpen ? Visibility.Visible : Visibility.Collapsed;

        Children.Add(new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Button
                {
                    [DockPanel.Dock] = Dock.Bottom,
                    Content = "+",
                    Width = 36,
                    Height = 36,
                    MarginLeft = 11,
                    MarginBottom = 12,
                    MarginTop = 8,
                    FontSize = 22,
                    Foreground = "#5C5C66",
                    Background = "#FFFFFF",
                    BorderFill = "Transparent",
                    CornerRadius = "18",
                    Commands = { { nameof(Button.Click), new System.Action<CpfObject, object?>((_, _) => _ = _workspace.AddAccountAsync()) } },
                },
                new ListBox
                {
                    Width = "100%",
                    Height = "100%",
                    MarginTop = 8,
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    ItemTemplate = typeof(QqAccountRailItem),
                    Items = _workspace.Accounts,
                },
            },
        });
    }
}

/// <summary>类 QQ 桌面账号行：左蓝条 + 单字符圆头像 + 删除钮。</summary>
public sealed class QqAccountRailItem : ListBoxItem
{
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 58;
        Background = "Transparent";
        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                // 左侧蓝色指示条。
                new Border
                {
                    Width = 3,
                    Height = 24,
                    MarginLeft = 0,
                    MarginTop = 14,
                    CornerRadius = "0,2,2,0",
                    BorderFill = "Transparent",
                    Bindings = { { nameof(Border.Background), "IsCurrent", null, BindingMode.OneWay, a => a is true ? (object)"#2C6BED" : "Transparent" } },
                },
                // 删除钮（悬浮在头像右上角）。
                new Button { Content = "×", Width = 16, Height = 16, MarginLeft = 40, MarginTop = 0, FontSize = 11, Foreground = "#FFFFFF", Background = "#F23C4C", BorderFill = "Transparent", CornerRadius = "8",
                    Commands =
                    {
                        { nameof(Button.Click), new System.Action<CpfObject, object?>((_, _) =>
                        {
                            if (DataContext is AccountSlotViewModel slot) slot.DeleteCommand.ExecuteAsync(slot.InstanceName);
                        }) },
                    },
                },
                // 头像按钮：点击即切换。
                new Button
                {
                    Width = 40,
                    Height = 40,
                    MarginLeft = 12,
                    MarginTop = 10,
                    Background = "Transparent",
                    BorderFill = "Transparent",
                    Commands =
                    {
                        { nameof(Button.Click), new System.Action<CpfObject, object?>((_, _) =>
                        {
                            if (DataContext is AccountSlotViewModel slot && slot.CanSwitch)
                                slot.SwitchCommand.ExecuteAsync(slot.InstanceName);
                        }) },
                    },
                    Content = new Panel
                    {
                        Width = 40,
                        Height = 40,
                        Children =
                        {
                            new Border
                            {
                                Width = 36,
                                Height = 36,
                                MarginLeft = 0,
                                MarginTop = 2,
                                CornerRadius = "18",
                                Background = "#2C6BED",
                                BorderFill = "Transparent",
                                Child = new TextBlock
                                {
                                    Width = 36,
                                    FontSize = 15,
                                    FontStyle = FontStyles.Bold,
                                    Foreground = "#FFFFFF",
                                    TextAlignment = TextAlignment.Center,
                                    MarginTop = 8,
                                    Bindings = { { nameof(TextBlock.Text), "Initial" } },
                                },
                            },
                            new Border
                            {
                                Width = 10,
                                Height = 10,
                                MarginLeft = 26,
                                MarginTop = 26,
                                CornerRadius = "5",
                                BorderFill = "#E8E8EA",
                                BorderStroke = "2",
                                Bindings = { { nameof(Border.Background), "IsOnline", null, BindingMode.OneWay, a => a is true ? (object)"#3BA55D" : "#B0B0B8" } },
                            },
                            new Border
                            {
                                Width = 16,
                                Height = 16,
                                MarginLeft = 22,
                                MarginTop = 0,
                                CornerRadius = "8",
                                Background = "#F23C4C",
                                BorderFill = "Transparent",
                                Child = new TextBlock { Width = 16, FontSize = 9, Foreground = "#FFFFFF", TextAlignment = TextAlignment.Center, MarginTop = 1,
                                    Bindings = { { nameof(TextBlock.Text), "UnreadLabel" } } },
                                Bindings = { { nameof(Border.Visibility), "HasUnread", null, BindingMode.OneWay, a => a is true ? Visibility.Visible : Visibility.Collapsed } },
                            },
                        },
                    },
                },
            },
        });
    }
}
