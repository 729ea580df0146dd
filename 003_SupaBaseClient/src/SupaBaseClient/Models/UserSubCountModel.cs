/*
 * Plain rows from the usersubcount procedure: each gives one sub-account's new-customer count for
 * an hour, weekday and month.
 */
namespace TransApp.SupabaseClient.Models
{
    /// <summary>
    /// 存储过程 usersubcount 的结果：各子账户按时间段新增的客户数
    /// </summary>
    public class UserSubCountModel
    {
        public string user_name { get; set; }
        public int hour_of_day { get; set; }
        public int day_of_week { get; set; }
        public int month_of_year { get; set; }
        public int customer_count { get; set; }
    }
}
