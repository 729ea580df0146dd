// 替身（stand-in）：Supabase 客户端库与后端的替身，这里是表操作的应答。
using System.Net;
using System.Net.Http;

namespace Supabase.Postgrest.Responses
{
    public class ModeledResponse<T>
    {
        internal ModeledResponse(List<T> models)
        {
            Models = models;
            // Always a new 200 OK, not a response the server sent.
            ResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
        }

        public List<T> Models { get; }
        public T Model => Models.FirstOrDefault();
        public HttpResponseMessage ResponseMessage { get; }
    }
}
