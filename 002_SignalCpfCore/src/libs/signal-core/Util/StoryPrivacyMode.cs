/*
 * StoryPrivacyMode.AllConnections is zero, so default(StoryPrivacyMode) is AllConnections.
 */
namespace SignalCpf.Core.Util;

public enum StoryPrivacyMode
{
    AllConnections,
    HideFrom,
    OnlyShareWith,
}
