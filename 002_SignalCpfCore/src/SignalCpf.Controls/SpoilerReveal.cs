/*
 * Interfaces for a username copy delegate and for per-index spoiler reveal state.
 */
namespace SignalCpf.Controls;

public interface IUsernameCopyActions
{
    System.Action CopyUsername { get; }
}

public interface ISpoilerRevealTarget
{
    bool IsSpoilerRevealed(int index);

    void RevealSpoiler(int index);
}
