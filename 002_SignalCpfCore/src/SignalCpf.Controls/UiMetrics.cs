/*
 * Fixed layout sizes shared by the controls, all as float constants: default and minimum window
 * size, rail, column and row sizes, avatar and composer sizes, bubble width and corner radii.
 */
namespace SignalCpf.Controls;

public static class UiMetrics
{
    public const float WindowDefaultWidth = 1100f;
    public const float WindowDefaultHeight = 720f;
    /// <summary>
    /// At the minimum width of 760, the nav rail (56) plus the conversation column (280) leaves 424
    /// for the rest of the window.
    /// </summary>
    public const float WindowMinWidth = 760f;
    public const float WindowMinHeight = 520f;
    public const float NavRailWidth = 56f;
    public const float NavButtonSize = 40f;
    public const float ConversationColumnWidth = 280f;
    public const float ToolbarHeight = 52f;
    public const float SearchAreaHeight = 48f;
    public const float ConversationRowHeight = 64f;
    public const float ConversationAvatarSize = 44f;
    public const float HeaderAvatarSize = 32f;
    public const float ComposerActionSize = 32f;
    public const float ComposerInputHeight = 32f;
    public const float MessageBubbleMaxWidth = 400f;
    public const float RadiusSmall = 6f;
    public const float RadiusMedium = 8f;
    public const float RadiusLarge = 12f;
    public const float RadiusBubble = 16f;
}
