/*
 * Immutable story-send target holding an id, a display title and a kind that defaults to MyStory;
 * ToString yields only the title.
 */
namespace SignalCpf.Controls.ViewModels;

public sealed class StoryComposerTargetViewModel
{
    public StoryComposerTargetViewModel(string id, string title, StoryComposerTargetKind kind = StoryComposerTargetKind.MyStory)
    {
        Id = id;
        Title = title;
        Kind = kind;
    }

    public string Id { get; }

    public string Title { get; }

    public StoryComposerTargetKind Kind { get; }

    public override string ToString() => Title;
}
