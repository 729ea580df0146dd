/*
 * Contract for drawing an overlay image, with a description, on a window's icon.
 */
using CPF.Controls;
using CPF.Drawing;

namespace TransApp.Core
{
    /// <summary>
    /// 任务栏/Dock 图标角标（各平台的启动项目实现）
    /// </summary>
    public interface IOverlayIcon
    {
        void SetOverlayIcon(Window window, Image icon, string desc);
    }
}
