/*
 * Supplies the macOS steps of the app's platform setup. InitPlatform registers the CPF Mac
 * platform with a Skia drawing factory and ties CEF runtime shutdown to app termination.
 * AddToDeskTop asks Finder, through osascript, to create a desktop alias of the installed bundle.
 * Both do nothing on other systems.
 */
using CPF.Drawing;
using CPF.Platform;
using CPF.Skia;
using MonoMac;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TransApp.Core;

namespace WelvoTecApp.OSX
{
    public class OSXPlatformOptions : IPlatformOptions
    {
        private string appName = "TransApp.OSX";
        private string appPath = "/Applications/TransApp.OSX.app";

        public void AddToDeskTop()
        {
            // The alias is skipped when a desktop entry with this name already exists or the
            // bundle is not at appPath, so repeated calls create at most one alias.
            var desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appName + ".app");

            // 检查桌面是否已存在同名快捷方式
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !File.Exists(desktopPath) && Directory.Exists(appPath))
            {
                // 使用 AppleScript 创建桌面别名，避免直接创建软链接
                string appleScript = $@"
tell application ""Finder""
    make new alias file to POSIX file ""{appPath}"" at desktop
end tell";

                var psi = new ProcessStartInfo
                {
                    FileName = "osascript",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                // 分割参数（避免直接拼接导致空格问题）
                psi.ArgumentList.Add("-e");
                // The script goes in as one argument, so spaces in the path or script are not
                // split by argument parsing.
                psi.ArgumentList.Add(appleScript);

                using var process = Process.Start(psi);
                if (process == null)
                {
                    return;
                }
                // Blocks the calling thread until osascript exits; its exit code is not read.
                process.WaitForExit();
            }
        }

        public void InitPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                CPF.Platform.Application.Initialize(new[]{new ValueTuple<OperatingSystemType, RuntimePlatform, DrawingFactory>(OperatingSystemType.OSX,
                new MacPlatform(), new SkiaDrawingFactory() {  ClearType =true})});
                // Each InitPlatform call adds one more subscription to the terminating event.
                MonoMac.AppDelegate.Terminating += TransApp.Core.CoreApplication.ShutdownCefRuntime;
            }
        }
    }
}
