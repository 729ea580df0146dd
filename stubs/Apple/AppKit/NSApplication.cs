// 替身（stand-in）：苹果 AppKit 框架（macOS）的 Dock 图标；没有 Dock，只记下角标文字。只有 004_evmetia 调用的成员。
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new();

        public NSDockTile DockTile { get; } = new();
    }

    public class NSDockTile : NSObject
    {
        public string? BadgeLabel { get; set; }

        public void Display() { }
    }
}
