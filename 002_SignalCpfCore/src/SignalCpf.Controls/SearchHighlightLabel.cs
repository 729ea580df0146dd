/*
 * Displays Text as a horizontal row of TextBlock runs, giving the ranges that
 * ChatSearchHighlight.FindRanges returns for Query fixed highlight colours. Rebuild clears the row
 * and regenerates every run. It runs only after initialisation, first from OnInitialized and then
 * whenever Text, Query, FontSize or Foreground changes. Hit testing is disabled on the control and
 * on each run.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls;

/// <summary>
/// 搜索高亮富文本标签。Text / Query / FontSize / Foreground 变化都会重建子 Run。
/// </summary>
public class SearchHighlightLabel : Control
{
    private const string HighlightBackground = "#FFF59D";
    private const string HighlightForeground = "#1B1B1B";

    private readonly StackPanel _host;

    public SearchHighlightLabel()
    {
        _host = new StackPanel { Orientation = Orientation.Horizontal, Width = "100%" };
        Children.Add(_host);
        Height = "auto";
        IsHitTestVisible = false;
    }

    public string Text
    {
        // A null stored value reads back as an empty string, so callers never see null.
        get => GetValue<string>("Text") ?? string.Empty;
        set => SetValue(value, "Text");
    }

    public string Query
    {
        get => GetValue<string>("Query") ?? string.Empty;
        set => SetValue(value, "Query");
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Rebuild();
    }

    protected override void OnPropertyChanged(
        string propertyName,
        object oldValue,
        object newValue,
        PropertyMetadataAttribute propertyMetadata)
    {
        base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
        if (propertyName is "Text" or "Query"
            or "FontSize" or "Foreground")
            Rebuild();
    }

    private void Rebuild()
    {
        // Property changes before initialisation are ignored, and OnInitialized performs the first
        // build.
        if (!IsInitialized)
            return;

        _host.Children.Clear();
        var text = Text ?? string.Empty;
        if (text.Length == 0)
            return;

        var ranges = ChatSearchHighlight.FindRanges(text, Query);
        if (ranges.Count == 0)
        {
            _host.Children.Add(MakeRun(text, false));
            return;
        }

        var cursor = 0;
        // The cursor walks the ranges in order. For "hello world" with a single range at Start 6,
        // Length 5, the loop emits "hello " plain, then "world" highlighted, and leaves no tail.
        foreach (var range in ranges)
        {
            if (range.Start > cursor)
                _host.Children.Add(MakeRun(text[cursor..range.Start], false));

            _host.Children.Add(MakeRun(text.Substring(range.Start, range.Length), true));
            cursor = range.Start + range.Length;
        }

        // Any text after the last range becomes a final plain run.
        if (cursor < text.Length)
            _host.Children.Add(MakeRun(text[cursor..], false));
    }

    /// <summary>
    /// Each run copies the control's current FontSize, FontFamily and Foreground, which is why
    /// those changes trigger a full rebuild.
    /// </summary>
    private TextBlock MakeRun(string text, bool highlight) => new()
    {
        Text = text,
        FontSize = FontSize,
        FontFamily = FontFamily,
        Foreground = highlight ? (ViewFill)HighlightForeground : Foreground,
        Background = highlight ? (ViewFill)HighlightBackground : (ViewFill)"Transparent",
        IsHitTestVisible = false
    };
}
