namespace SignalCpf.Core.Util;

public enum SignalAppLinkKind
{
    None,
    Phone,
    Username,
    Group,
    CallLink,
}

public enum StoryPrivacyMode
{
    AllConnections,
    HideFrom,
    OnlyShareWith,
}
