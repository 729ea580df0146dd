/*
 * Provides a solid rounded-rectangle fill for CPF elements. Each CreateBrush call rasterises the
 * shape into a fresh bitmap at device-pixel size. It then returns a texture brush whose matrix
 * maps that bitmap back onto the layout rectangle. The colour is parsed once in the constructor
 * and reused for every brush.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;

namespace SignalCpf.Controls;

/// <summary>
/// 纯色圆角背景画笔：按渲染缩放绘制圆角位图，再以纹理画笔输出。
/// </summary>
public sealed class RoundedFill : ViewFill
{
    private readonly Color _color;
    private readonly float _radius;

    public RoundedFill(string color, float radius)
    {
        _color = Color.Parse(color);
        _radius = radius;
    }

    public override Brush CreateBrush(in Rect rect, in float renderScaling)
    {
        // Rounding up so partial pixels are covered: for example, width 100.2 at scaling 1.5 is
        // 150.3, which becomes 151 px.
        var width = (int)Math.Ceiling(rect.Width * renderScaling);
        var height = (int)Math.Ceiling(rect.Height * renderScaling);
        // An empty or negative area gets a transparent brush, and no bitmap is allocated.
        if (width < 1 || height < 1)
            return new SolidColorBrush(Color.Transparent);

        var bitmap = new Bitmap(width, height);
        using (var dc = DrawingContext.FromBitmap(bitmap))
        using (var path = new PathGeometry())
        using (var brush = new SolidColorBrush(_color))
        {
            dc.Clear(Color.Transparent);
            // The radius is scaled into pixels so corners look the same in layout units: radius 8
            // at scaling 2 becomes 16 px.
            var cornerRadius = new CornerRadius(_radius * renderScaling);
            path.RectRoundedTo(
                cornerRadius,
                new Rect(0, 0, width, height),
                1);
            dc.FillPath(brush, path);
        }

        // The bitmap is placed at the rect origin. Away from scaling 1, a 1/scaling factor is
        // combined ahead of the translation, so a 200 px bitmap at scaling 2 spans 100 layout
        // units.
        var matrix = Matrix.Identity;
        matrix.Translate(rect.X, rect.Y);
        if (Math.Abs(renderScaling - 1) > 0.001f)
        {
            var scale = Matrix.Identity;
            scale.Scale(1 / renderScaling, 1 / renderScaling);
            matrix = scale * matrix;
        }

        // NoWrap keeps the texture from repeating outside the bitmap.
        return new TextureBrush(bitmap, WrapMode.NoWrap, matrix);
    }
}
