/*
 * Builds one conversation row: avatar picture or colored initial, title, preview, time and unread
 * badge.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

/// <summary>会话列表的一行：头像、标题、预览、时间与未读数（DataContext 为 <see cref="ConversationItemViewModel"/>）。</summary>
public class ConversationListItem : ListBoxItem
{
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = UiMetrics.ConversationRowHeight;
        Background = "Transparent";

        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Border
                {
                    Width = UiMetrics.ConversationAvatarSize, Height = UiMetrics.ConversationAvatarSize, MarginLeft = 12f, MarginTop = 10f, CornerRadius = "22",
                    BorderStroke = (Stroke)"0", ClipToBounds = true,
                    Bindings = { { nameof(Border.Background), nameof(ConversationItemViewModel.Title), null, BindingMode.OneWay, a => AvatarPalette.BackgroundFor(a as string) } },
                    Child = new Panel
                    {
                        Width = UiMetrics.ConversationAvatarSize, Height = UiMetrics.ConversationAvatarSize,
                        Children =
                        {
                            new TextBlock
                            {
                                FontSize = 17f, FontStyle = FontStyles.Bold, MarginTop = 10f, Width = UiMetrics.ConversationAvatarSize,
                                TextAlignment = TextAlignment.Center,
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), nameof(ConversationItemViewModel.AvatarInitial), null, BindingMode.OneWay },
                                    { nameof(TextBlock.Foreground), nameof(ConversationItemViewModel.Title), null, BindingMode.OneWay, a => AvatarPalette.ForegroundFor(a as string) },
                                    { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasAvatar), null, BindingMode.OneWay, VisibilityConverters.InverseBoolToVisibility },
                                }
                            },
                            new Picture
                            {
                                Width = UiMetrics.ConversationAvatarSize, Height = UiMetrics.ConversationAvatarSize, Stretch = Stretch.UniformToFill,
                                Bindings =
                                {
                                    { nameof(Picture.Source), nameof(ConversationItemViewModel.AvatarImage), null, BindingMode.OneWay },
                                    { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasAvatar), null, BindingMode.OneWay, VisibilityConverters.BoolToVisibility },
                                }
                            }
                        }
                    }
                },
                new TextBlock
                {
                    Name = "title", MarginLeft = 68f, MarginTop = 12f, MarginRight = 64f, FontSize = 15f, FontStyle = FontStyles.Bold,
                    Foreground = AppTheme.Text,
                    Bindings = { { nameof(TextBlock.Text), nameof(ConversationItemViewModel.Title), null, BindingMode.OneWay } }
                },
                new TextBlock
                {
                    Name = "preview", MarginLeft = 68f, MarginTop = 36f, MarginRight = 48f, FontSize = 13f,
                    Foreground = AppTheme.Muted,
                    Bindings = { { nameof(TextBlock.Text), nameof(ConversationItemViewModel.Preview), null, BindingMode.OneWay } }
                },
                new TextBlock
                {
                    MarginRight = 12f, MarginTop = 13f, FontSize = 11f, Foreground = AppTheme.Muted,
                    Bindings = { { nameof(TextBlock.Text), nameof(ConversationItemViewModel.TimeLabel), null, BindingMode.OneWay } }
                },
                new Border
                {
                    MarginRight = 12f, MarginTop = 36f, MinWidth = 20f, Height = 20f, CornerRadius = "10",
                    BorderStroke = (Stroke)"0", Background = AppTheme.Accent,
                    Bindings = { { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasUnread), null, BindingMode.OneWay, VisibilityConverters.BoolToVisibility } },
                    Child = new TextBlock
                    {
                        FontSize = 11f, Foreground = AppTheme.OnAccent, MarginLeft = 6f, MarginRight = 6f, MarginTop = 2f,
                        Bindings = { { nameof(TextBlock.Text), nameof(ConversationItemViewModel.UnreadLabel), null, BindingMode.OneWay } }
                    }
                },
            }
        });
    }
}
