// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是函数调用结果行的基类。
namespace Supabase.Functions.Responses
{
    public class BaseResponse
    {
    }
}
