/*
 * Shows the Windows common Open and Save dialogs, owned by the window in OwnerHwnd, and returns
 * the chosen path. It returns null when the user cancels, the dialog fails, or the platform is not
 * Windows. Each picker allocates a 1024-character unmanaged buffer and passes it to comdlg32
 * through the OpenFileName struct. The dialog fills that buffer, which is then read back as a
 * UTF-16 string and freed in a finally block. OwnerHwnd should be set before a call; a zero value
 * leaves the dialog without an owner.
 */
using System;
using System.Runtime.InteropServices;

namespace SignalCpf.Controls.Helpers;

/// <summary>
/// Native Windows file picker wrappers (comdlg32 Open/Save dialogs) with the owner bound
/// to the current CPF window. Every native declaration in this file is explicitly
/// CharSet.Unicode.
/// </summary>
public static class NativeFilePicker
{
    /// <summary>The CPF window's HWND, used as the parent window of the file dialogs.</summary>
    public static nint OwnerHwnd { get; set; }

    /// <summary>
    /// These are the Win32 OFN_* bits combined into Flags. Open requires the file and its folder to
    /// exist. Save requires the folder to exist and asks before overwriting. Both hide the
    /// read-only checkbox and keep the process's current directory unchanged.
    /// </summary>
    private const int OfnExplorer = 0x00080000;
    private const int OfnFileMustExist = 0x00001000;
    private const int OfnPathMustExist = 0x00000800;
    private const int OfnHideReadOnly = 0x00000004;
    private const int OfnNoChangeDir = 0x00000008;
    private const int OfnOverwritePrompt = 0x00000002;

    public static string? PickOpenFile(string title, string filter)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // nMaxFile below gives this size in characters, so the two values have to change together.
        var buf = Marshal.AllocHGlobal(1024 * sizeof(char)); // room for 1024 chars
        try
        {
            // Start with an empty initial filename.
            Marshal.WriteInt16(buf, 0, 0);
            // lStructSize tells comdlg32 the size of the struct it received. The filter uses the
            // Win32 format of NUL-separated description and pattern pairs, and nFilterIndex 1
            // selects the first pair.
            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = OwnerHwnd,
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = buf,
                nMaxFile = 1024,
                lpstrTitle = title,
                Flags = OfnExplorer | OfnFileMustExist | OfnPathMustExist | OfnHideReadOnly | OfnNoChangeDir
            };
            // A false result covers both cancellation and errors; the two cases are not told apart
            // here.
            if (!GetOpenFileNameW(ref ofn)) return null;
            // The dialog writes the full path into buf with a NUL terminator, and PtrToStringUni
            // stops at that NUL.
            return Marshal.PtrToStringUni(buf);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public static string? PickSaveFile(string title, string filter, string? suggestedName, string? defaultExt)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var buf = Marshal.AllocHGlobal(1024 * sizeof(char)); // room for 1024 chars
        try
        {
            // Zero the whole 1024-char wide buffer, then copy in the suggested filename.
            for (var i = 0; i < 1024; i++) Marshal.WriteInt16(buf, i * 2, 0);
            var initial = suggestedName ?? "";
            if (initial.Length >= 1024) initial = initial[..1023]; // leave room for the NUL terminator
            // Copy writes no terminator; the zeroing above supplies it. For example, "notes.txt"
            // fills chars 0 to 8 and char 9 stays NUL.
            if (initial.Length > 0)
                Marshal.Copy(initial.ToCharArray(), 0, buf, initial.Length);

            // The default extension is trimmed of spaces and leading dots, so " .txt " becomes
            // "txt". The dialog appends it when the typed name has no extension, and a blank value
            // stays null, so nothing is appended.
            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = OwnerHwnd,
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = buf,
                nMaxFile = 1024,
                lpstrTitle = title,
                lpstrDefExt = string.IsNullOrWhiteSpace(defaultExt) ? null : defaultExt.Trim().TrimStart('.'),
                Flags = OfnExplorer | OfnPathMustExist | OfnHideReadOnly | OfnNoChangeDir | OfnOverwritePrompt
            };
            if (!GetSaveFileNameW(ref ofn)) return null;
            return Marshal.PtrToStringUni(buf);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetSaveFileNameW(ref OpenFileName ofn);

    /// <summary>
    /// Sequential layout keeps the fields in the order of the Win32 OPENFILENAMEW struct, so
    /// Marshal.SizeOf gives the size comdlg32 checks. The string fields travel as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpstrFilter;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        /// <summary>
        /// This is the caller-owned buffer the dialog fills, and nMaxFile gives its length in
        /// characters.
        /// </summary>
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpstrInitialDir;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
}
