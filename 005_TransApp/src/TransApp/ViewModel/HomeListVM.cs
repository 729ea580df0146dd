/*
 * Holds one home-list entry as four bindable string properties kept in CPF's property store, with
 * no logic beyond getting and setting them.
 */
using CPF;

namespace TransApp.ViewModel
{
    public class HomeListVM : CpfObject
    {
        public string id { get { return this.GetValue<string>(); } set { this.SetValue(value); } }
        public string Title { get { return this.GetValue<string>(); } set { this.SetValue(value); } }
        //必读文件
        public string PromotionNotice { get { return this.GetValue<string>(); } set { this.SetValue(value); } }
        public string CratedTime { get { return this.GetValue<string>(); } set { this.SetValue(value); } }
    }
}
