/*
 * Immutable line of story send-state text, marked as header or not; ToString returns the text.
 */
namespace SignalCpf.Controls.ViewModels;

public sealed class StorySendStateLineViewModel
{
    public StorySendStateLineViewModel(string text, bool isHeader)
    {
        Text = text;
        IsHeader = isHeader;
    }

    public string Text { get; }

    public bool IsHeader { get; }

    public override string ToString() => Text;
}
