/*
 * Shows a count on the app's Dock icon for the overlay-icon interface. SetOverlayIcon normalises
 * the text first. Then, on the main thread, it either clears the badge or, for a non-empty label,
 * checks notification settings and asks for badge permission while the status is undecided. Clear
 * always empties the badge. Every badge write goes through SetBadgeLabel on the main thread, which
 * logs the outcome and swallows errors.
 */
using AppKit;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using TransApp.Core;
using UserNotifications;

namespace WelvoTecApp.OSX
{
    /// <summary>
    /// Dock 图标角标实现
    /// </summary>
    public class TaskbarOverlay : IOverlayIcon
    {
        public void SetOverlayIcon(Window window, Image icon, string desc) // desc = "1", "2" 等
        {
            // Normalisation happens before the hop to the main thread, so only the final label is
            // captured.
            string label = NormalizeBadgeLabel(desc);
            string logMessage = "SetOverlayIcon: " + desc;
            Foundation.NSRunLoop.Main.InvokeOnMainThread(() =>
            {
                // An empty label clears the badge without consulting notification permission.
                if (string.IsNullOrEmpty(label))
                {
                    SetBadgeLabel(label, logMessage);
                    return;
                }

                SetBadgeLabelAfterAuthorization(label, logMessage);
            });
        }

        private static void SetBadgeLabelAfterAuthorization(string label, string logMessage)
        {
            var center = UNUserNotificationCenter.Current;
            center.GetNotificationSettings(settings =>
            {
                // Any decided status, including denied, goes straight to setting the label; only
                // an undecided status prompts.
                if (settings.AuthorizationStatus != UNAuthorizationStatus.NotDetermined)
                {
                    Foundation.NSRunLoop.Main.InvokeOnMainThread(() => SetBadgeLabel(label, logMessage));
                    return;
                }

                // The settings and authorization handlers are re-dispatched to the main thread
                // before the Dock tile is touched.
                center.RequestAuthorization(UNAuthorizationOptions.Badge, (approved, error) =>
                {
                    // On error or refusal nothing is set and nothing is retried; a later call
                    // finds the status decided and sets the label directly.
                    if (error != null)
                    {
                        Console.WriteLine("申请 Dock 图标角标权限失败: " + error.LocalizedDescription);
                        return;
                    }

                    if (approved)
                    {
                        Foundation.NSRunLoop.Main.InvokeOnMainThread(() => SetBadgeLabel(label, logMessage));
                    }
                });
            });
        }

        public void Clear(Window window)
        {
            Foundation.NSRunLoop.Main.InvokeOnMainThread(() => SetBadgeLabel(string.Empty, "ClearOverlayIcon"));
        }

        private static void SetBadgeLabel(string label, string logMessage)
        {
            try
            {
                var dockTile = AppKit.NSApplication.SharedApplication?.DockTile;
                if (dockTile == null)
                {
                    Console.WriteLine(logMessage + " dockTile is null");
                    return;
                }

                // Display makes the tile redraw with the new label; an empty string removes the
                // badge.
                dockTile.BadgeLabel = label;
                dockTile.Display();
                Console.WriteLine(logMessage + " label=" + label);
            }
            catch (Exception ex)
            {
                Console.WriteLine(logMessage + " failed: " + ex);
            }
        }

        /// <summary>
        /// Examples: " 5 " gives "5", "0" or "-3" gives "", "150" gives "99+", a non-numeric "new"
        /// stays "new", and null gives "".
        /// </summary>
        private static string NormalizeBadgeLabel(string desc)
        {
            var text = desc?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            if (int.TryParse(text, out var count))
            {
                if (count <= 0)
                {
                    return string.Empty;
                }

                return count <= 99 ? count.ToString() : "99+";
            }

            return text;
        }
    }
}
