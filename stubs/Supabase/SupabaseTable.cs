// 替身（stand-in）：Supabase 客户端库的替身，这里是 From<T>() 返回的表：条件、排序、分页、增删改查，以及实时订阅 On。
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.Models;
using Supabase.Realtime.PostgresChanges;

namespace Supabase
{
    public class SupabaseTable<T> : IPostgrestTable<T> where T : BaseModel, new()
    {
        private readonly Store store;
        private readonly TableInfo info = TableInfo.Of(typeof(T));
        private readonly List<Func<JObject, bool>> conditions = new List<Func<JObject, bool>>();
        private readonly List<(string Column, JToken Value)> sets = new List<(string, JToken)>();
        private string orderColumn;
        private Ordering ordering;
        private int skip;
        private int take = int.MaxValue;

        internal SupabaseTable(Store store)
        {
            this.store = store;
        }

        public IPostgrestTable<T> Filter(string columnName, Operator op, object criterion)
        {
            var value = Store.ToToken(criterion);
            conditions.Add(row => Store.Match(row[columnName], op, value));
            return this;
        }

        public IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate)
        {
            var test = predicate.Compile();
            conditions.Add(row => test(info.ToModel<T>(row)));
            return this;
        }

        /// <summary>
        /// A later Order call replaces the earlier column and direction. The library keeps each
        /// Order call as an additional sort key.
        /// </summary>
        public IPostgrestTable<T> Order(string columnName, Ordering ordering)
        {
            orderColumn = columnName;
            this.ordering = ordering;
            return this;
        }

        public IPostgrestTable<T> Range(int from, int to)
        {
            skip = from;
            take = to - from + 1;
            return this;
        }

        public IPostgrestTable<T> Limit(int limit)
        {
            take = limit;
            return this;
        }

        public IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object value)
        {
            var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
            sets.Add((info.ColumnOf(((MemberExpression)body).Member), Store.ToToken(value)));
            return this;
        }

        public Task<ModeledResponse<T>> Get()
        {
            var rows = store.Read(info.Name, all =>
            {
                var matched = all.Where(Matches);
                if (orderColumn != null)
                {
                    var comparer = Comparer<JToken>.Create(Store.Compare);
                    matched = ordering == Ordering.Ascending ? matched.OrderBy(r => r[orderColumn], comparer) : matched.OrderByDescending(r => r[orderColumn], comparer);
                }
                return matched.Skip(skip).Take(take).ToList();
            });
            return Response(rows);
        }

        public async Task<T> Single() => (await Get()).Model;

        /// <summary>
        /// Count ignores the CountType argument and always counts the matching rows exactly, in
        /// memory. The library instead sends the type to the server to choose exact, planned or
        /// estimated counting.
        /// </summary>
        public Task<int> Count(CountType type) => Task.FromResult(store.Read(info.Name, all => all.Count(Matches)));

        public Task<ModeledResponse<T>> Insert(T model, QueryOptions options = null)
        {
            var row = info.ToRow(model);
            Backend.BeforeInsert(store, info.Name, row);
            store.Write(info.Name, all =>
            {
                if (!IsDefault(row[info.Key]) && all.Any(r => Store.Compare(r[info.Key], row[info.Key]) == 0))
                {
                    throw new PostgrestException(409, "23505", $"duplicate key value violates unique constraint {info.Name}_pkey");
                }
                AddRow(all, row);
                return 0;
            });
            return Response(options?.Returning == QueryOptions.ReturnType.Minimal ? new List<JObject>() : new List<JObject> { row });
        }

        // 按主键整行更新
        public Task<ModeledResponse<T>> Update(T model)
        {
            var row = info.ToRow(model);
            var updated = store.Write(info.Name, all =>
            {
                var index = all.FindIndex(r => Store.Compare(r[info.Key], row[info.Key]) == 0 && Matches(r));
                if (index < 0) return new List<JObject>();
                all[index] = row;
                return new List<JObject> { row };
            });
            store.Updated(info.Name, updated);
            return Response(updated);
        }

        // 按条件更新 Set 指定的列
        public Task<ModeledResponse<T>> Update()
        {
            var updated = store.Write(info.Name, all =>
            {
                var rows = all.Where(Matches).ToList();
                foreach (var row in rows)
                {
                    foreach (var (column, value) in sets) row[column] = value.DeepClone();
                }
                return rows;
            });
            store.Updated(info.Name, updated);
            return Response(updated);
        }

        public Task<ModeledResponse<T>> Upsert(T model)
        {
            var row = info.ToRow(model);
            var inserted = false;
            store.Write(info.Name, all =>
            {
                var index = IsDefault(row[info.Key]) ? -1 : all.FindIndex(r => Store.Compare(r[info.Key], row[info.Key]) == 0);
                if (index >= 0)
                {
                    all[index] = row;
                }
                else
                {
                    Backend.BeforeInsert(store, info.Name, row);
                    AddRow(all, row);
                    inserted = true;
                }
                return 0;
            });
            if (!inserted) store.Updated(info.Name, new List<JObject> { row });
            return Response(new List<JObject> { row });
        }

        public Task<ModeledResponse<T>> Delete(T model)
        {
            var key = info.ToRow(model)[info.Key];
            var deleted = store.Write(info.Name, all =>
            {
                var rows = all.Where(r => Store.Compare(r[info.Key], key) == 0 && Matches(r)).ToList();
                all.RemoveAll(rows.Contains);
                return rows;
            });
            return Response(deleted);
        }

        /// <summary>
        /// The listenType argument is not used, so the handler is registered with store.Listen for
        /// the table whatever event type is asked for. The library subscribes the handler only to
        /// the chosen insert, update or delete events.
        /// </summary>
        public Task<IRealtimeChannel> On(PostgresChangesOptions.ListenType listenType, IRealtimeChannel.PostgresChangesHandler handler)
        {
            var channel = new RealtimeChannel();
            store.Listen(info.Name, row => handler(channel, new PostgresChangesResponse(row)));
            return Task.FromResult<IRealtimeChannel>(channel);
        }

        private bool Matches(JObject row) => conditions.All(c => c(row));

        // 主键留空时由存储生成：整数取最大值加一，其余用新 GUID
        private void AddRow(List<JObject> all, JObject row)
        {
            if (IsDefault(row[info.Key]))
            {
                row[info.Key] = KeyIsNumber()
                    ? all.Select(r => r[info.Key]?.Type == JTokenType.Integer ? (long)r[info.Key] : 0L).DefaultIfEmpty(0L).Max() + 1
                    : Guid.NewGuid().ToString();
            }
            all.Add(row);
        }

        private bool KeyIsNumber() => info.KeyType == typeof(int) || info.KeyType == typeof(long);

        private static bool IsDefault(JToken key)
        {
            return key == null || key.Type == JTokenType.Null || key.ToString() is "" or "0" or "00000000-0000-0000-0000-000000000000";
        }

        private Task<ModeledResponse<T>> Response(List<JObject> rows)
        {
            return Task.FromResult(new ModeledResponse<T>(rows.Select(info.ToModel<T>).ToList()));
        }
    }
}
