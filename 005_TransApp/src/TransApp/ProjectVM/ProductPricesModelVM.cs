/*
 * Plain data holder with no logic; counts and prices appear both as display strings and as numeric
 * fields (character_count_num, price_num), and nothing here keeps the two in step.
 */
namespace TransApp.ViewModel
{
    /// <summary>
    /// 产品价格（ProductPricesModel 的界面项）
    /// </summary>
    public class ProductPricesModelVM
    {
        public int Id { get; set; }
        public string UserType { get; set; }
        public string ProductName { get; set; }
        public string description { get; set; }
        public int character_count_num { get; set; }
        public string CharacterCount { get; set; }
        public string Price { get; set; }
        public decimal price_num { get; set; }
        public string time_limit { get; set; }
        public string supports_subaccount { get; set; }
    }
}
