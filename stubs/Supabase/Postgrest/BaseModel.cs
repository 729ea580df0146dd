// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是表模型的基类。
namespace Supabase.Postgrest.Models
{
    /// <summary>
    /// Empty in this stub, whereas the library's BaseModel has Update and Delete methods for the
    /// model's row.
    /// </summary>
    public abstract class BaseModel
    {
    }
}
