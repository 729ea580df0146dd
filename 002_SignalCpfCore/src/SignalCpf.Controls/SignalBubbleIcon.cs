/*
 * Draws a 48x48 control filled by a single same-sized, stroke-less, anti-aliased ellipse.
 */
using CPF;
using CPF.Controls;
using CPF.Shapes;

namespace SignalCpf.Controls;

/// <summary>
/// 启动页上方显示的蓝色圆形图标(48x48)。
/// </summary>
public class SignalBubbleIcon : Control
{
    protected override void InitializeComponent()
    {
        Width = 48;
        Height = 48;

        Children.Add(new Ellipse
        {
            Width = 48,
            Height = 48,
            Fill = "#3B45FD",
            StrokeFill = null,
            IsAntiAlias = true
        });
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
}
