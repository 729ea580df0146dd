// 替身（stand-in）：Supabase 后端的替身。每张表一个 JSON 文件，放在环境变量 SUPABASE_STORE_DIR 指定的文件夹
// （默认：本地应用数据/WelvoTec/supabase）；同一文件夹在进程内共用一个 Store，行更新时通知实时订阅。
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Constants;

namespace Supabase
{
    internal class Store
    {
        private static readonly Dictionary<string, Store> open = new Dictionary<string, Store>();
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateParseHandling = DateParseHandling.None };
        internal static readonly JsonSerializer Json = JsonSerializer.Create(Settings);
        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d\d-\d\dT");
        private readonly List<(string Table, Action<JObject> Handler)> listeners = new List<(string, Action<JObject>)>();
        internal readonly string Dir;

        private Store(string dir)
        {
            Dir = dir;
            Directory.CreateDirectory(dir);
        }

        internal static Store Open()
        {
            var dir = Environment.GetEnvironmentVariable("SUPABASE_STORE_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoTec", "supabase");
            }
            dir = Path.GetFullPath(dir);
            lock (open)
            {
                if (!open.TryGetValue(dir, out var store))
                {
                    open[dir] = store = new Store(dir);
                }
                return store;
            }
        }

        internal R Read<R>(string table, Func<List<JObject>, R> query)
        {
            lock (this) return query(Load(table));
        }

        // 读出整张表交给 change 修改，再整表写回
        internal R Write<R>(string table, Func<List<JObject>, R> change)
        {
            lock (this)
            {
                var rows = Load(table);
                var result = change(rows);
                var path = Path.Combine(Dir, table + ".json");
                File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(rows, Formatting.Indented, Settings));
                File.Move(path + ".tmp", path, true);
                return result;
            }
        }

        private List<JObject> Load(string table)
        {
            var path = Path.Combine(Dir, table + ".json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(path), Settings) : new List<JObject>();
        }

        internal void Listen(string table, Action<JObject> handler)
        {
            lock (listeners) listeners.Add((table, handler));
        }

        // 行被更新后，异步通知订阅了这张表的处理器（像实时推送一样不阻塞写入方）
        internal void Updated(string table, List<JObject> rows)
        {
            List<Action<JObject>> handlers;
            lock (listeners) handlers = listeners.Where(l => l.Table == table).Select(l => l.Handler).ToList();
            foreach (var row in rows)
            {
                foreach (var handler in handlers)
                {
                    var copy = (JObject)row.DeepClone();
                    Task.Run(() => handler(copy));
                }
            }
        }

        internal static JToken ToToken(object value)
        {
            return value == null ? JValue.CreateNull() : JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(value, Settings), Settings);
        }

        internal static bool Match(JToken value, Operator op, JToken criterion)
        {
            if (value == null || value.Type == JTokenType.Null) return false;
            switch (op)
            {
                case Operator.Like:
                    // In this stub only % and _ act as wildcards and a backslash is matched
                    // literally, whereas PostgreSQL LIKE treats a backslash as its default escape
                    // character.
                    var pattern = "^" + Regex.Escape(Str(criterion)).Replace("%", ".*").Replace("_", ".") + "$";
                    return Regex.IsMatch(Str(value), pattern, RegexOptions.Singleline);
                case Operator.NotEqual:
                    return Compare(value, criterion) != 0;
                default:
                    return Compare(value, criterion) == 0;
            }
        }

        // 按列的类型比较：布尔、数字、ISO 时间，其余按文本；空值最大（升序排最后）
        internal static int Compare(JToken a, JToken b)
        {
            bool an = a == null || a.Type == JTokenType.Null, bn = b == null || b.Type == JTokenType.Null;
            if (an || bn) return an.CompareTo(bn);
            string x = Str(a), y = Str(b);
            if (a.Type == JTokenType.Boolean || b.Type == JTokenType.Boolean)
            {
                return Bool(x).CompareTo(Bool(y));
            }
            if ((a.Type == JTokenType.Integer || a.Type == JTokenType.Float || b.Type == JTokenType.Integer || b.Type == JTokenType.Float)
                && decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                && decimal.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
            {
                return dx.CompareTo(dy);
            }
            if (IsoDate.IsMatch(x) && IsoDate.IsMatch(y))
            {
                return DateTimeOffset.Parse(x, CultureInfo.InvariantCulture).CompareTo(DateTimeOffset.Parse(y, CultureInfo.InvariantCulture));
            }
            return string.CompareOrdinal(x, y);
        }

        internal static DateTime Time(JToken t) => t.ToObject<DateTime>(Json);

        private static string Str(JToken t) => t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);

        private static bool Bool(string s) => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "t" || s == "1";
    }
}
