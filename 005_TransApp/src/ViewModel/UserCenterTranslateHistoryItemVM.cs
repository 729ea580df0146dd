using CPF;

namespace TransApp.ViewModel
{
    /// <summary>
    /// One row of the translation-history list, built by UserCenterVM.QueryTranslateHistory. Text
    /// fields there are set to empty rather than null. createdAt is a "yyyy-MM-dd HH:mm:ss" string,
    /// so text order matches time order. Succeeded holds display text, not a bool. Tokens is always
    /// filled with 0 there.
    /// </summary>
    internal class UserCenterTranslateHistoryItemVM : CpfObject
    {
        /// <summary>
        /// 应用类型
        /// </summary>
        public string AppType { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 所属应用
        /// </summary>
        public string AppName { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 客户名称
        /// </summary>
        public string CustomerName { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 翻译走线
        /// </summary>
        public string TranslationRoute { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 源语言
        /// </summary>
        public string SourceLanguage { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 目标语言
        /// </summary>
        public string TargetLanguage { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 原文
        /// </summary>
        public string OriginalText { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 译文
        /// </summary>
        public string TranslatedText { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 原文字数
        /// </summary>
        public int SourceCharCount { get => GetValue<int>(); set => SetValue(value); }

        /// <summary>
        /// 译文字数
        /// </summary>
        public int TargetCharCount { get => GetValue<int>(); set => SetValue(value); }

        /// <summary>
        /// Tokens
        /// </summary>
        public int Tokens { get => GetValue<int>(); set => SetValue(value); }

        /// <summary>
        /// 翻译耗时（毫秒）
        /// </summary>
        public long ElapsedMilliseconds { get => GetValue<long>(); set => SetValue(value); }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string createdAt { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 状态
        /// </summary>
        public string Succeeded { get => GetValue<string>(); set => SetValue(value); }
    }
}
