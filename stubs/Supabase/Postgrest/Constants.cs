// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是查询用的常量。
namespace Supabase.Postgrest.Constants
{
    /// <summary>
    /// This stub has only three operators, whereas the library's Operator enum has many more, such
    /// as GreaterThan, ILike and In.
    /// </summary>
    public enum Operator { Equals, NotEqual, Like }

    public enum Ordering { Ascending, Descending }

    public enum CountType { Exact }
}
