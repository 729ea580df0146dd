using CPF;

namespace TransApp.View
{
    /// <summary>
    /// 自定义附加属性
    /// </summary>
    static class AttachedExtenstions
    {
        /// <summary>输入框是否为空（空时显示占位提示）</summary>
        public static Attached<bool> IsEmpty = new Attached<bool>(nameof(IsEmpty), true);
    }
}
