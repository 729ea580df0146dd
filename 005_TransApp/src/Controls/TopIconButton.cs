/*
 * Extends ElButton with one stored IsSelected flag and adds no behavior of its own.
 */
namespace TransApp.Controls
{
    /// <summary>图标在上、文字在下的按钮（右侧栏），IsSelected 为当前项</summary>
    public class TopIconButton : ElButton
    {
        public bool IsSelected { get => GetValue<bool>(); set => SetValue(value); }
    }
}
