using System;
using CPF;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 粉丝备注条目（用于 remarkPanel 的 ItemsSource，包含备注名和创建时间）
    /// </summary>
    public class FanRemarkItemVM : CpfObject
    {
        /// <summary>备注名</summary>
        public string Remake { get => (string)this.GetValue("Remake"); set => SetValue(value, "Remake"); }
        /// <summary>备注创建时间</summary>
        public DateTime createdAt { get => (DateTime)this.GetValue("createdAt"); set => SetValue(value, "createdAt"); }
    }
}
