// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是表模型的特性：表名、主键、列名。
namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        // shouldInsert=false：主键由后端生成（留空时存储生成）
        public PrimaryKeyAttribute(string columnName, bool shouldInsert = false) { ColumnName = columnName; ShouldInsert = shouldInsert; }
        public string ColumnName { get; }
        public bool ShouldInsert { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Takes only the column name, unlike the library's attribute, which also accepts null
        /// handling and ignore-on-insert/update flags.
        /// </summary>
        public ColumnAttribute(string columnName) { ColumnName = columnName; }
        public string ColumnName { get; }
    }
}
