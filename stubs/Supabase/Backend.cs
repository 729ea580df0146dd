// 替身（stand-in）：Supabase 后端的替身，这里是数据库里的存储过程（Rpc 调用）和插入前的默认值/触发器，都从存储的行算出。
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Exceptions;

namespace Supabase
{
    internal static class Backend
    {
        internal static JArray Call(Store store, string name, JObject args)
        {
            var period = (string)args["p_period"];
            var userId = (string)args["puserid"];
            switch (name)
            {
                case "get_customer_count_by_application1":
                    return CustomerCount(store, "user_id", userId, period, r => (string)r["application"], "application");
                case "get_customer_count_by_user5":
                    return CustomerCount(store, "user_id", userId, period, null, null);
                case "get_customer_count_by_application_sub2":
                    return CustomerCount(store, "parentId", userId, period, r => (string)r["application"], "application");
                case "get_customer_count_by_user_sub1":
                    return CustomerCount(store, "parentId", userId, period, null, null);
                case "usersubcount":
                    var names = store.Read("UserProfiles", rows => rows.ToDictionary(r => (string)r["Id"], r => (string)r["user_name"] ?? (string)r["email"]));
                    return CustomerCount(store, "parentId", userId, period, r => names.GetValueOrDefault((string)r["user_id"]) ?? (string)r["user_id"], "user_name");
                case "gettodaytextcharnew":
                    // type 为 "token" 时合计 AI 的 token，否则合计翻译字符
                    var column = (string)args["type"] == "token" ? "original_text_tokens" : "original_text_char_count";
                    var from = PeriodStart(period);
                    var total = store.Read("Chat_History", rows => rows
                        .Where(r => (string)r["user_id"] == userId && Local(r["created_at"]) >= from)
                        .Sum(r => (long?)r[column] ?? 0));
                    return new JArray(new JObject { ["total"] = total });
                default:
                    throw new PostgrestException(404, "PGRST202", $"Could not find the function public.{name}");
            }
        }

        // 新建客户数：按 column = userId 选出本期（today / this_week / 其余为本月）创建的客户，按分组键与时间段计数。
        // today 按小时，其余按天；month_of_year 是本月的第几天（客户中心按“N日”画本月的图）
        private static JArray CustomerCount(Store store, string column, string userId, string period, Func<JObject, string> key, string keyName)
        {
            var from = PeriodStart(period);
            var rows = store.Read("Customers", all => all.Where(r => (string)r[column] == userId).ToList());
            var result = new JArray();
            foreach (var group in rows
                .Select(r => (Row: r, Time: Local(r["created_at"])))
                .Where(x => x.Time >= from)
                .GroupBy(x => (Key: key?.Invoke(x.Row), Point: period == "today" ? x.Time.Date.AddHours(x.Time.Hour) : x.Time.Date))
                .OrderBy(g => g.Key.Point))
            {
                var point = group.Key.Point;
                var item = new JObject
                {
                    ["customer_count"] = group.Count(),
                    ["time_point"] = point,
                    ["hour_of_day"] = point.Hour,
                    ["day_of_week"] = (int)point.DayOfWeek,
                    ["month_of_year"] = point.Day,
                };
                if (keyName != null) item[keyName] = group.Key.Key;
                result.Add(item);
            }
            return result;
        }

        private static DateTime PeriodStart(string period)
        {
            var today = DateTime.Today;
            switch (period)
            {
                case "today": return today;
                case "this_week": return today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                default: return new DateTime(today.Year, today.Month, 1);
            }
        }

        private static DateTime Local(JToken time) => time == null || time.Type == JTokenType.Null ? DateTime.MinValue : Store.Time(time).ToLocalTime();

        // 列默认值与触发器：created_at 留空取当前时间；客户的 parentId 取所属用户的上级账号
        internal static void BeforeInsert(Store store, string table, JObject row)
        {
            if (row.TryGetValue("created_at", out var created) && (created.Type == JTokenType.Null || Store.Time(created).Year == 1))
            {
                row["created_at"] = Store.ToToken(DateTime.UtcNow);
            }
            if (table == "Customers" && string.IsNullOrEmpty((string)row["parentId"]))
            {
                var userId = (string)row["user_id"];
                row["parentId"] = store.Read("UserProfiles", rows => (string)rows.FirstOrDefault(r => (string)r["Id"] == userId)?["parent"]);
            }
        }
    }
}
