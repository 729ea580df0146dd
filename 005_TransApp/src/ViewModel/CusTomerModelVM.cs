/*
 * Holds one customer's profile fields as a CPF object. Each property reads and writes the object's
 * value store through GetValue and SetValue under a string key, so bound views can follow changes
 * to any field. The fields include two separate selection flags, IsChecked and mIsChecked, the
 * second one for the mobile layout. The class has no logic of its own; it only carries data
 * between whatever fills it and the views that bind to it.
 */
using CPF;

using System;




namespace TransApp.ViewModel
{
    /// <summary>
    /// Every property passes its own name as the key. Renaming a property means changing the key in
    /// its getter and its setter together, because a getter and setter with different keys would
    /// read a value other than the one written. The value-type properties (Id, isShare, gender,
    /// IsChecked, mIsChecked, createdAt, IsActive) cast the stored object straight to int, bool or
    /// DateTime. The store must therefore hold exactly that type under the key; a boxed long stored
    /// for Id, for example, fails the cast with an InvalidCastException. isShare and gender are
    /// plain ints with no range check here.
    /// </summary>
    public class CusTomerModelVM : CpfObject
    {
        /// <summary>
        ///  Id
        /// </summary>
        public int Id { get => (int)this.GetValue("Id"); set => SetValue(value, "Id"); }

        /// <summary>
        /// 用户身份Id
        /// </summary>
        public string userId { get => (string)this.GetValue("userId"); set => SetValue(value, "userId"); }

        /// <summary>
        ///  姓名
        /// </summary>
        public string Name { get => (string)this.GetValue("Name"); set => SetValue(value, "Name"); }

        /// <summary>
        ///  电子邮件
        /// </summary>
        public string Email { get => (string)this.GetValue("Email"); set => SetValue(value, "Email"); }

        /// <summary>
        ///  电话号码
        /// </summary>
        public string PhoneNumber { get => (string)this.GetValue("PhoneNumber"); set => SetValue(value, "PhoneNumber"); }

        /// <summary>
        ///  备注
        /// </summary>
        public string Notes { get => (string)this.GetValue("Notes"); set => SetValue(value, "Notes"); }

        /// <summary>
        /// 父ID
        /// </summary>
        public string parentId { get => (string)this.GetValue("parentId"); set => SetValue(value, "parentId"); }

        /// <summary>
        /// 是否共享客户
        /// </summary>
        public int isShare { get => (int)this.GetValue("isShare"); set => SetValue(value, "isShare"); }

        /// <summary>
        /// 备注名
        /// </summary>
        public string reamkeName { get => (string)this.GetValue("reamkeName"); set => SetValue(value, "reamkeName"); }

        /// <summary>
        /// 国家
        /// </summary>
        public string country { get => (string)this.GetValue("country"); set => SetValue(value, "country"); }

        /// <summary>
        /// 性别
        /// </summary>
        public int gender { get => (int)this.GetValue("gender"); set => SetValue(value, "gender"); }

        /// <summary>
        /// 年级
        /// </summary>
        public string grade { get => (string)this.GetValue("grade"); set => SetValue(value, "grade"); }

        /// <summary>
        /// 选择按钮
        /// </summary>
        public bool IsChecked { get => (bool)this.GetValue("IsChecked"); set => SetValue(value, "IsChecked"); }

        /// <summary>
        /// 移动端的选择按钮
        /// </summary>
        public bool mIsChecked { get => (bool)this.GetValue("mIsChecked"); set => SetValue(value, "mIsChecked"); }

        /// <summary>
        /// 订单阶段
        /// </summary>
        public string orderStage { get => (string)this.GetValue("orderStage"); set => SetValue(value, "orderStage"); }

        /// <summary>
        /// 销售阶段
        /// </summary>
        public string saleStage { get => (string)this.GetValue("saleStage"); set => SetValue(value, "saleStage"); }

        /// <summary>
        /// 媒体
        /// </summary>
        public string mediaSources { get => (string)this.GetValue("mediaSources"); set => SetValue(value, "mediaSources"); }

        /// <summary>
        /// 自定义标签
        /// </summary>
        public string customTags { get => (string)this.GetValue("customTags"); set => SetValue(value, "customTags"); }

        /// <summary>
        /// 公司
        /// </summary>
        public string company { get => (string)this.GetValue("company"); set => SetValue(value, "company"); }

        /// <summary>
        /// 职位
        /// </summary>
        public string position { get => (string)this.GetValue("position"); set => SetValue(value, "position"); }

        /// <summary>
        /// 独立备注
        /// </summary>
        public string remake { get => (string)this.GetValue("remake"); set => SetValue(value, "remake"); }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime createdAt { get => (DateTime)this.GetValue("createdAt"); set => SetValue(value, "createdAt"); }

        /// <summary>
        /// 应用名称
        /// </summary>
        public string application { get => (string)this.GetValue("application"); set => SetValue(value, "application"); }

        /// <summary>
        /// 是否活跃
        /// </summary>
        public bool IsActive { get => (bool)this.GetValue("IsActive"); set => SetValue(value, "IsActive"); }
    }
}
