// 替身（stand-in）：Supabase 客户端库的替身，这里是入口 Supabase.Client：表（From）、存储过程（Rpc）、认证（Auth）。
// 不连网络：url 和 key 只是收下，数据都在本地存储（见 Store）。
using Newtonsoft.Json.Linq;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Supabase.Postgrest.Models;

namespace Supabase
{
    public class SupabaseOptions
    {
        public bool AutoConnectRealtime { get; set; }
        public bool AutoRefreshToken { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }

    public class Client
    {
        private readonly Store store;

        /// <summary>
        /// The options are ignored here, unlike the library, which applies their headers and
        /// token-refresh setting.
        /// </summary>
        public Client(string supabaseUrl, string supabaseKey, SupabaseOptions options = null)
        {
            store = Store.Open();
            Auth = new GotrueClient(store);
        }

        public IGotrueClient<User, Session> Auth { get; }

        public Task<Client> InitializeAsync() => Task.FromResult(this);

        public SupabaseTable<T> From<T>() where T : BaseModel, new() => new SupabaseTable<T>(store);

        public Task<TResult> Rpc<TResult>(string procedureName, object parameters)
        {
            return Task.FromResult(Backend.Call(store, procedureName, JObject.FromObject(parameters)).ToObject<TResult>(Store.Json));
        }
    }
}
