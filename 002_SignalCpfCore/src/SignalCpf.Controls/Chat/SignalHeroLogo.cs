/*
 * Draws a fixed 120-pixel mark made of a dashed ring, a filled circle and a triangular tail at its
 * lower left.
 */
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using CPF.Styling;

namespace SignalCpf.Controls;

public class SignalHeroLogo : Control
{
    private const string SignalBlue = "#3B45FD";

    protected override void InitializeComponent()
    {
        Width = 120;
        Height = 120;
        ClipToBounds = false;

        Children.Add(new Panel
        {
            Width = 120,
            Height = 120,
            Children =
            {
                new Ellipse
                {
                    Width = 112,
                    Height = 112,
                    MarginLeft = 4,
                    MarginTop = 4,
                    Fill = null,
                    StrokeFill = SignalBlue,
                    StrokeStyle = new Stroke(5, DashStyles.Custom, 0, new float[] { 3.2f, 2.2f }, CapStyles.Round),
                    IsAntiAlias = true
                },
                new Ellipse
                {
                    Width = 72,
                    Height = 72,
                    MarginLeft = 24,
                    MarginTop = 22,
                    Fill = SignalBlue,
                    StrokeFill = null,
                    IsAntiAlias = true
                },
                new CPF.Shapes.Path
                {
                    Width = 30,
                    Height = 26,
                    MarginLeft = 22,
                    MarginTop = 70,
                    Data = "M8 0 L26 12 L4 26 Z",
                    Fill = SignalBlue,
                    StrokeFill = null,
                    IsAntiAlias = true
                }
            }
        });
    }

    protected override void OnInitialized() => base.OnInitialized();
}
