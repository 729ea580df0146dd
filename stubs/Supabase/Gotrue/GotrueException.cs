// 替身（stand-in）：Supabase 客户端库的替身，这里是认证失败时抛出的异常（消息是认证服务返回的 JSON）。
namespace Supabase.Gotrue.Exceptions
{
    public class GotrueException : Exception
    {
        public GotrueException(int status, string errorCode, string message)
            : base($"{{\"code\":{status},\"error_code\":\"{errorCode}\",\"msg\":\"{message}\"}}") { }
    }
}
