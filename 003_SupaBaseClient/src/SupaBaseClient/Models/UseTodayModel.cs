namespace TransApp.SupabaseClient.Models
{
    /// <summary>
    /// 存储过程 gettodaytextcharnew 的结果：今日消耗（type 为 "token" 时是 token 数，否则是字符数）
    /// </summary>
    public class UseTodayModel
    {
        public long total { get; set; }
    }
}
