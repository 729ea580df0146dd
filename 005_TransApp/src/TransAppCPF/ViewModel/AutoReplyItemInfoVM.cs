/*
 * Holds one keyword rule of an auto-reply entry: its index, keyword and whole-word flag.
 */
using CPF;
using System;

namespace TransApp.ViewModel
{
    /// <summary>
    /// AutoReplyVM gives Index the value of the parent entry's Index times 10000 plus a running
    /// number.
    /// </summary>
    public class AutoReplyItemInfoVM : CpfObject
    {
        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get => (int)GetValue(); set => SetValue(value); }
        /// <summary>
        /// 关键词
        /// </summary>
        public string KeyWord { get => (string)GetValue(); set => SetValue(value); }
        /// <summary>
        /// 全词匹配
        /// </summary>
        public bool AllEquals { get => (bool)GetValue(); set => SetValue(value); }
      
    }
}
