/*
 * Control/Command+N with Shift and Alt released opens a new chat.
 */
namespace SignalCpf.Core.Util;

public static class NewChatKeys
{
    public static bool ShouldOpen(bool isN, bool controlOrCommand, bool shift, bool alt = false) =>
        isN && controlOrCommand && !shift && !alt;
}
