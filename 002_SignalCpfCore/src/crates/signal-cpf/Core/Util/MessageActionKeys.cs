/*
 * Decides message-action shortcuts. Control/Command+Shift with R, S or D means reply, forward or
 * delete. The context menu opens on Apps alone, Shift+F10 or Control/Command+F12. Holding Alt
 * blocks every one of these.
 */
namespace SignalCpf.Core.Util;

public static class MessageActionKeys
{
    public static bool ShouldReply(bool isR, bool controlOrCommand, bool shift, bool alt) =>
        isR && controlOrCommand && shift && !alt;

    public static bool ShouldForward(bool isS, bool controlOrCommand, bool shift, bool alt) =>
        isS && controlOrCommand && shift && !alt;

    public static bool ShouldDelete(bool isD, bool controlOrCommand, bool shift, bool alt) =>
        isD && controlOrCommand && shift && !alt;

    public static bool ShouldOpenContextMenu(
        bool isF10,
        bool isF12,
        bool isApps,
        bool controlOrCommand,
        bool shift,
        bool alt)
    {
        // Alt is checked first, so no context-menu combination passes while Alt is held.
        if (alt)
        {
            return false;
        }

        if (isApps && !controlOrCommand && !shift)
        {
            return true;
        }

        if (isF10 && shift && !controlOrCommand)
        {
            return true;
        }

        if (isF12 && controlOrCommand && !shift)
        {
            return true;
        }

        return false;
    }
}
