namespace TransApp.Controls
{
    /// <summary>FontAwesome 图标按钮</summary>
    public class FaButton : ElButton
    {
    }
}
