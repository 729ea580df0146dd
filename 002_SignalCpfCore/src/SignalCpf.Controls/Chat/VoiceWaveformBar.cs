/*
 * Turns a comma-separated list of peak values into a row of thin vertical bars inside a 28-pixel
 * horizontal stack. Initialization, or a change to PeaksCsv or Foreground, clears the stack and
 * rebuilds every bar.
 */
using System.Globalization;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Styling;

namespace SignalCpf.Controls;

/// <summary>音频波形：峰值 CSV（逗号分隔，0~1）渲染为竖条。</summary>
public class VoiceWaveformBar : Control
{
    /// <summary>
    /// The single child that holds the bars; Rebuild replaces its children each time it runs.
    /// </summary>
    private readonly StackPanel _host;

    public VoiceWaveformBar()
    {
        _host = new StackPanel { Orientation = Orientation.Horizontal, Height = 28 };
        Children.Add(_host);
        Height = 28;
        Width = "auto";
    }

    public string PeaksCsv
    {
        get => GetValue<string>("PeaksCsv") ?? "";
        set => SetValue(value, "PeaksCsv");
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Rebuild();
    }

    protected override void OnPropertyChanged(string propertyName, object? oldValue, object? newValue,
        PropertyMetadataAttribute? propertyMetadata)
    {
        base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
        if (propertyName == nameof(PeaksCsv) || propertyName == nameof(Foreground))
            Rebuild();
    }

    private void Rebuild()
    {
        // Changes made before initialization are skipped here, and OnInitialized calls Rebuild
        // again to pick them up.
        if (!IsInitialized)
            return;
        _host.Children.Clear();
        var csv = PeaksCsv ?? "";
        if (csv.Length == 0)
            return;
        var fg = Foreground;
        foreach (var raw in csv.Split(','))
        {
            // Entries that fail to parse, including blanks from doubled or trailing commas, become
            // 0 and still draw a 4-pixel bar, so there is one bar for each field.
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                v = 0f;
            v = Math.Clamp(v, 0f, 1f);
            // 条形高度：最低 4px、峰值 24px
            var h = 4 + (int)Math.Round(v * 20f);
            // A top margin of 28 minus the height puts each bar's bottom on the host's bottom
            // edge; a 14-pixel bar starts 14 pixels down.
            _host.Children.Add(new CPF.Controls.Border
            {
                Width = 3, // 固定窄竖条
                Height = h,
                MarginRight = 1,
                MarginTop = 28 - h,
                CornerRadius = "1",
                Background = fg,
                BorderFill = null,
                IsHitTestVisible = false
            });
        }
    }
}
