namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the composer's Enter-to-send accelerator: default Enter sends;
/// newline uses Shift+Enter.
/// </summary>
public static class ComposeSendKeys
{
    /// <param name="isEnter"><see langword="true"/> when the key is Enter / Return.</param>
    /// <param name="shift">Shift is held (Shift+Enter → newline).</param>
    /// <param name="controlOrCommand">Ctrl / ⌘ is held (explicit send; ignored when send-with-Enter is on).</param>
    public static bool ShouldSend(bool enterSends, bool isEnter, bool shift, bool controlOrCommand, bool alt = false)
    {
        // Shift or Alt always blocks sending, regardless of the send-with-Enter setting.
        if (!isEnter || shift || alt)
        {
            return false;
        }

        // With enterSends off, only Ctrl/⌘+Enter sends.
        return enterSends || controlOrCommand;
    }
}
