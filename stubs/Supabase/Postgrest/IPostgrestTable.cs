// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是表查询接口（条件、排序、分页、读写）。
using System.Linq.Expressions;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest.Interfaces
{
    public interface IPostgrestTable<T> where T : BaseModel, new()
    {
        IPostgrestTable<T> Filter(string columnName, Operator op, object criterion);
        IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate);
        IPostgrestTable<T> Order(string columnName, Ordering ordering);
        IPostgrestTable<T> Range(int from, int to);
        IPostgrestTable<T> Limit(int limit);
        IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object value);
        Task<ModeledResponse<T>> Get();
        Task<T> Single();
        Task<int> Count(CountType type);
        Task<ModeledResponse<T>> Insert(T model, QueryOptions options = null);
        Task<ModeledResponse<T>> Update(T model);
        Task<ModeledResponse<T>> Update();
        Task<ModeledResponse<T>> Upsert(T model);
        Task<ModeledResponse<T>> Delete(T model);
    }
}
