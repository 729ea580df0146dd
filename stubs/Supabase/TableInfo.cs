// 替身（stand-in）：Supabase 客户端库的替身，这里按 [Table]/[PrimaryKey]/[Column] 把模型和表行互相转换。
using System.Collections.Concurrent;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Attributes;

namespace Supabase
{
    internal class TableInfo
    {
        private static readonly ConcurrentDictionary<Type, TableInfo> cache = new ConcurrentDictionary<Type, TableInfo>();
        private readonly List<(PropertyInfo Prop, string Column)> columns = new List<(PropertyInfo, string)>();
        internal readonly string Name;
        internal readonly string Key;
        internal readonly Type KeyType;

        private TableInfo(Type type)
        {
            Name = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
            foreach (var prop in type.GetProperties())
            {
                var primaryKey = prop.GetCustomAttribute<PrimaryKeyAttribute>();
                var column = primaryKey?.ColumnName ?? prop.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
                if (column == null) continue;
                columns.Add((prop, column));
                if (primaryKey != null)
                {
                    Key = column;
                    KeyType = prop.PropertyType;
                }
            }
        }

        internal static TableInfo Of(Type type) => cache.GetOrAdd(type, t => new TableInfo(t));

        internal string ColumnOf(MemberInfo member) => columns.First(c => c.Prop.Name == member.Name).Column;

        /// <summary>
        /// Every mapped column, the key included, is written into the row. The library's
        /// IgnoreOnInsert, IgnoreOnUpdate and primary-key ShouldInsert settings are not consulted
        /// here.
        /// </summary>
        internal JObject ToRow(object model)
        {
            var row = new JObject();
            foreach (var (prop, column) in columns)
            {
                row[column] = Store.ToToken(prop.GetValue(model));
            }
            return row;
        }

        internal T ToModel<T>(JObject row) where T : new()
        {
            var model = new T();
            foreach (var (prop, column) in columns)
            {
                if (row.TryGetValue(column, out var value) && value.Type != JTokenType.Null)
                {
                    prop.SetValue(model, value.ToObject(prop.PropertyType, Store.Json));
                }
            }
            return model;
        }
    }
}
