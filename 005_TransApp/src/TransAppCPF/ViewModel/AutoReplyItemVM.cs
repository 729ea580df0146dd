/*
 * Holds one auto-reply entry with its note, group flag and list of keyword rules.
 */
using CPF;

namespace TransApp.ViewModel
{
    public class AutoReplyItemVM : CpfObject
    {
        /// <summary>
        /// Datas is created here, so AutoReplyVM can subscribe to its CollectionChanged right after
        /// construction.
        /// </summary>
        public AutoReplyItemVM()
        {
            Datas = new Collection<AutoReplyItemInfoVM>();
        }
        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get => (int)GetValue(); set => SetValue(value); }
        /// <summary>
        /// 关系备注
        /// </summary>
        public string Notes { get => (string)GetValue(); set => SetValue(value); }


        /// <summary>
        /// 群聊可用
        /// </summary>
        public bool UseGroup { get => (bool)GetValue(); set => SetValue(value); }


        /// <summary>
        /// 规则列表
        /// </summary>
        public CPF.Collection<AutoReplyItemInfoVM> Datas { get => (CPF.Collection<AutoReplyItemInfoVM>)GetValue(); set => SetValue(value); }
    }
}
