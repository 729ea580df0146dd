// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是表操作失败时抛出的异常（消息是后端返回的 JSON）。
namespace Supabase.Postgrest.Exceptions
{
    public class PostgrestException : Exception
    {
        public PostgrestException(int status, string code, string message)
            : base($"{{\"code\":\"{code}\",\"status\":{status},\"message\":\"{message}\"}}") { }
    }
}
