/*
 * Two placements: None hides the icon and Left puts it before the text.
 */
namespace TransApp.Controls
{
    /// <summary>图标相对文字的位置</summary>
    public enum IconPostion
    {
        None,
        Left
    }
}
