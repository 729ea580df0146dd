// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是写入选项（是否返回写入的行）。
namespace Supabase.Postgrest
{
    public class QueryOptions
    {
        public enum ReturnType { Minimal, Representation }

        public ReturnType Returning { get; set; } = ReturnType.Representation;
    }
}
