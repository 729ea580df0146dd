/*
 * Lets a Windows window accept files dragged from the shell and turns the resulting drop handle
 * into a list of file paths. Accept registers or unregisters the window. PathsFromDrop reads the
 * paths and then releases the handle, while PathsFromHandle can leave releasing it to the caller.
 * On other platforms, or with a zero handle, both do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SignalCpf.Controls.Helpers;

/// <summary>CPF on Windows does not translate WM_DROPFILES into DataTransfer file items, so we accept
/// file drops at the Win32 level and read the dropped file paths from the drop handle.</summary>
internal static class NativeFileDrop
{
    /// <summary>The Win32 "files were dropped onto a window" notification.</summary>
    public const uint WmDropFiles = 0x0233;

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(nint hWnd, bool fAccept);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint hDrop, uint iFile, nint lpszFile, uint cch);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(nint hDrop);

    public static void Accept(nint hwnd, bool accept)
    {
        if (!OperatingSystem.IsWindows() || hwnd == 0) return;
        DragAcceptFiles(hwnd, accept);
    }

    public static IReadOnlyList<string> PathsFromDrop(nint hDrop) => PathsFromHandle(hDrop, finish: true);

    public static IReadOnlyList<string> PathsFromHandle(nint hDrop, bool finish)
    {
        if (!OperatingSystem.IsWindows() || hDrop == 0) return System.Array.Empty<string>();
        try
        {
            // Passing uint.MaxValue as the index asks shell32 for the number of dropped files
            // rather than for a path.
            var count = DragQueryFile(hDrop, uint.MaxValue, 0, 0);
            if (count == 0) return System.Array.Empty<string>();

            var paths = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                // With a null buffer the call returns the path length in characters without the
                // terminator, so an entry of length zero is skipped.
                var len = DragQueryFile(hDrop, i, 0, 0);
                if (len == 0) continue;
                // UTF-16 takes two bytes per char, and the extra char holds the terminating NUL;
                // for example, a 10-char path gets 22 bytes and cch 11.
                var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(len + 1) * 2);
                try
                {
                    if (DragQueryFile(hDrop, i, buffer, len + 1) == 0) continue;
                    var path = System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer);
                    if (!string.IsNullOrWhiteSpace(path)) paths.Add(path);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }
            return paths;
        }
        finally
        {
            // Runs even if reading throws, so when finish is true the drop handle is released
            // once.
            if (finish) DragFinish(hDrop);
        }
    }
}
