/*
 * Seven values, numbered 0 to 6 in declaration order because none is set explicitly.
 */
namespace TransApp.ViewModel
{
    /// <summary>
    /// 主窗体右侧栏显示的视图
    /// </summary>
    public enum enumRightView
    {
        AITrans,
        QuickReply,
        TranslationSettings,
        FanRemark,
        ProxySettings,
        AutoReply,
        GroupMessage
    }
}
