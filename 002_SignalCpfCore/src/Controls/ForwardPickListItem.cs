/*
 * Builds a fixed-layout forward-picker conversation row showing avatar or initial, title, and
 * username or preview.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using SignalCpf.Core.Util;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

public class ForwardPickListItem : ListBoxItem
{
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 56;
        Background = "Transparent";
        MarginLeft = 8f;
        MarginRight = 8f;
        CornerRadius = "10";

        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Border
                {
                    Width = 40f,
                    Height = 40f,
                    MarginLeft = 8f,
                    MarginTop = 8f,
                    Background = "#C5C8CE",
                    CornerRadius = "20",
                    BorderStroke = (Stroke)"0",
                    ClipToBounds = true,
                    Child = new Panel
                    {
                        Width = 40f,
                        Height = 40f,
                        Children =
                        {
                            new TextBlock
                            {
                                FontSize = 16f,
                                FontStyle = FontStyles.Bold,
                                MarginLeft = 13f,
                                MarginTop = 8f,
                                Foreground = "#FFFFFF",
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), nameof(ConversationItemViewModel.AvatarInitial), (object)null, BindingMode.OneWay },
                                    { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasAvatar), (Func<UIElement, UIElement>)null, BindingMode.OneWay,
                                        a => a is true ? Visibility.Collapsed : Visibility.Visible }
                                }
                            },
                            new Picture
                            {
                                Width = 40f,
                                Height = 40f,
                                Stretch = Stretch.UniformToFill,
                                Bindings =
                                {
                                    { nameof(Picture.Source), nameof(ConversationItemViewModel.AvatarImage), (object)null, BindingMode.OneWay },
                                    { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasAvatar), (Func<UIElement, UIElement>)null, BindingMode.OneWay,
                                        a => a is true ? Visibility.Visible : Visibility.Collapsed }
                                }
                            }
                        }
                    }
                },
                new TextBlock
                {
                    FontSize = 14f,
                    FontStyle = FontStyles.Bold,
                    Foreground = AppTheme.Text,
                    MarginLeft = 60f,
                    MarginTop = 10f,
                    Bindings =
                    {
                        { nameof(TextBlock.Text), nameof(ConversationItemViewModel.Title), (object)null, BindingMode.OneWay }
                    }
                },
                new TextBlock
                {
                    FontSize = 12f,
                    Foreground = "#3A76F0",
                    MarginLeft = 60f,
                    MarginTop = 32f,
                    Bindings =
                    {
                        { nameof(TextBlock.Text), nameof(ConversationItemViewModel.UsernameLine), (object)null, BindingMode.OneWay },
                        { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasUsernameLine), (Func<UIElement, UIElement>)null, BindingMode.OneWay,
                            a => a is true ? Visibility.Visible : Visibility.Collapsed }
                    },
                    Commands =
                    {
                        { nameof(MouseDown), (CpfObject s, object e) =>
                            {
                                if (e is not MouseButtonEventArgs a || a.MouseButton != MouseButton.Left)
                                    return;
                                if (DataContext is not IConversationListItemActions h)
                                    return;
                                if (!h.HasUsernameLine)
                                    return;
                                h.CopyUsernameFromSettings?.Invoke();
                                a.Handled = true;
                            } }
                    }
                },
                new TextBlock
                {
                    FontSize = 12f,
                    Foreground = AppTheme.Muted,
                    MarginLeft = 60f,
                    MarginTop = 32f,
                    Bindings =
                    {
                        { nameof(TextBlock.Text), nameof(ConversationItemViewModel.Preview), (object)null, BindingMode.OneWay },
                        { nameof(UIElement.Visibility), nameof(ConversationItemViewModel.HasUsernameLine), (Func<UIElement, UIElement>)null, BindingMode.OneWay,
                            a => a is true ? Visibility.Collapsed : Visibility.Visible }
                    }
                }
            }
        });

        Triggers.Add(new Trigger
        {
            Property = "IsMouseOver",
            PropertyConditions = a => (bool)a,
            Setters =
            {
                { "Background", AppTheme.RowHover }
            }
        });
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
}
