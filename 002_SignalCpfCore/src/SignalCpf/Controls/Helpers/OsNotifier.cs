using System;
using SignalCpf.Services.Security;
using SignalCpf.Services.Traffic;

namespace SignalCpf.Controls.Helpers;

/// <summary>
/// Presents an OS notification for an incoming message.
/// On Windows it raises a <see cref="TrayIcon"/> balloon, or a standalone balloon when no tray icon
/// exists. Elsewhere it hands the notice to <see cref="NonWindows"/>, if set.
/// </summary>
public static class OsNotifier
{
    /// <summary>Whether to notify even if the destination conversation is open. Off by default.</summary>
    public static bool NotifyEvenIfConversationOpen { set; get; }

    /// <summary>Handler that shows notifications on platforms other than Windows.</summary>
    public static Action<OsNotice>? NonWindows { set; get; }

    /// <summary>
    /// This never throws. accountLabel, instanceName and userId reach only the non-Windows handler,
    /// and the standalone balloon gets no conversationId.
    /// </summary>
    public static void Show(string title, string body, string? conversationId = null, bool playSound = false,
        string? accountLabel = null, string? instanceName = null, string? userId = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Other platforms: pass the notice on to the registered handler.
            try { NonWindows?.Invoke(new OsNotice(title, body, conversationId, playSound, accountLabel, instanceName, userId)); } catch { }
            return;
        }
        try
        {
            var tray = TrayIcon.Current;
            if (tray != null) tray.ShowBalloon(title, body, conversationId, playSound);
            // Tray unavailable this session: raise a standalone toast instead.
            else EphemeralBalloon.Show(title, body, playSound);
        }
        catch { /* notification is best-effort; never disrupt message handling */ }
    }

    public readonly record struct OsNotice(string Title, string Body, string? ConversationId, bool PlaySound,
        string? AccountLabel, string? InstanceName, string? UserId);
}
