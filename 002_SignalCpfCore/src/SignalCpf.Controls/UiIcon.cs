/*
 * Builds a non-interactive icon element for a glyph. It uses a picture when EmojiImageLoader
 * returns an image for the glyph, and falls back to plain text otherwise.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;

namespace SignalCpf.Controls;

/// <summary>图标：有 Twemoji 位图时用图片，否则用字形文本。</summary>
public static class UiIcon
{
    public static UIElement Create(string glyph, float size, string? color = null)
    {
        // The picture is size by size and scales uniformly. Hit testing is off on both variants,
        // so the icon does not take pointer input itself.
        if (EmojiImageLoader.GetImage(glyph) is Image image)
        {
            return new Picture
            {
                Source = image, Width = size, Height = size, Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
            };
        }

        // The fallback uses size as the font size. Color applies only here and defaults to
        // AppTheme.Icon.
        return new TextBlock
        {
            Text = glyph, FontSize = size, Foreground = color ?? AppTheme.Icon,
            TextAlignment = TextAlignment.Center, IsHitTestVisible = false,
        };
    }
}
