// 替身（stand-in）：Supabase 客户端库的替身，这里是实时订阅：表中一行被更新时调用处理器，change.Model<T>() 取出更新后的行。
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Models;

namespace Supabase.Realtime.Interfaces
{
    public interface IRealtimeChannel
    {
        delegate void PostgresChangesHandler(IRealtimeChannel sender, PostgresChangesResponse change);
    }
}

namespace Supabase.Realtime
{
    public sealed class RealtimeChannel : Interfaces.IRealtimeChannel
    {
        internal RealtimeChannel() { }
    }
}

namespace Supabase.Realtime.PostgresChanges
{
    public class PostgresChangesOptions
    {
        /// <summary>
        /// This stub has only Updates, whereas the library's ListenType also has All, Inserts and
        /// Deletes.
        /// </summary>
        public enum ListenType { Updates }
    }
}

namespace Supabase.Realtime.Models
{
    public class PostgresChangesResponse
    {
        private readonly JObject record;

        internal PostgresChangesResponse(JObject record)
        {
            this.record = record;
        }

        public T Model<T>() where T : BaseModel, new() => TableInfo.Of(typeof(T)).ToModel<T>(record);
    }
}
