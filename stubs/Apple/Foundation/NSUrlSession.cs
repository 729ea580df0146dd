// 替身（stand-in）：苹果 Foundation 框架（macOS）的 NSURLSession；数据任务交给 .NET 的 HttpClient，WebSocket 任务交给 ClientWebSocket，
// 证书校验时照样问会话代理（DidReceiveChallenge）。只有 004_evmetia 调用的成员。
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Security;

namespace Foundation
{
    public enum NSUrlRequestCachePolicy { ReloadIgnoringLocalAndRemoteCacheData = 4 }
    public enum NSUrlSessionResponseDisposition { Allow = 1 }
    public enum NSUrlSessionWebSocketMessageType { Data, String }
    public enum NSUrlSessionWebSocketCloseCode { NormalClosure = 1000 }

    public class NSUrlSessionConfiguration : NSObject
    {
        public static NSUrlSessionConfiguration DefaultSessionConfiguration => new();
        /// <summary>
        /// Returns the same kind of object as the default configuration, whereas Apple's ephemeral
        /// configuration keeps caches, cookies and credentials in memory only.
        /// </summary>
        public static NSUrlSessionConfiguration EphemeralSessionConfiguration => new();

        public NSUrlRequestCachePolicy RequestCachePolicy { get; set; }
        public double TimeoutIntervalForRequest { get; set; } = 60;
        public double TimeoutIntervalForResource { get; set; } = 604800;
    }

    public class NSMutableUrlRequest : NSObject
    {
        public NSMutableUrlRequest(NSUrl url) => Url = url;

        public NSUrl Url { get; }
        public string HttpMethod { get; set; } = "GET";
        /// <summary>
        /// CachePolicy and AssumesHttp3Capable are never read by the tasks here; requests go out
        /// with HttpClient's default HTTP version.
        /// </summary>
        public NSUrlRequestCachePolicy CachePolicy { get; set; }
        public bool AssumesHttp3Capable { get; set; }
        public NSDictionary? Headers { get; set; }
        public NSData? Body { get; set; }

        internal IEnumerable<(string Name, string Value)> HeaderPairs =>
            Headers == null ? [] : Headers.Keys.Select(k => (k.ToString()!, Headers[k]?.ToString() ?? ""));
    }

    public class NSUrlResponse : NSObject { }

    public class NSHttpUrlResponse : NSUrlResponse
    {
        internal NSHttpUrlResponse(HttpResponseMessage response)
        {
            StatusCode = (int)response.StatusCode;
            var headers = new NSMutableDictionary();
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                headers[header.Key] = new NSString(string.Join(", ", header.Value));
            }
            AllHeaderFields = headers;
        }

        public nint StatusCode { get; }
        public NSDictionary AllHeaderFields { get; }
    }

    public class NSUrlSession : NSObject
    {
        private readonly NSUrlSessionConfiguration configuration;
        private readonly CancellationTokenSource invalidated = new();
        private HttpClient? http;
        private long lastTaskId;

        private NSUrlSession(NSUrlSessionConfiguration configuration, NSUrlSessionDelegate? sessionDelegate)
        {
            this.configuration = configuration;
            Delegate = sessionDelegate;
        }

        internal NSUrlSessionDelegate? Delegate { get; }

        /// <summary>
        /// Only the resource timeout is applied, as HttpClient's whole-request limit.
        /// TimeoutIntervalForRequest and RequestCachePolicy are never read, whereas Apple uses the
        /// request timeout as an idle limit while waiting for more data.
        /// </summary>
        internal HttpClient Http => http ??= new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, chain, errors) => Trusts(cert, chain, errors) }
        })
        { Timeout = TimeSpan.FromSeconds(configuration.TimeoutIntervalForResource) };

        /// <summary>
        /// delegateQueue is ignored, so delegate callbacks run on thread-pool threads rather than
        /// on the given queue as with Apple.
        /// </summary>
        public static NSUrlSession FromConfiguration(NSUrlSessionConfiguration configuration, NSUrlSessionDelegate? sessionDelegate, NSOperationQueue? delegateQueue)
            => new(configuration, sessionDelegate);

        public NSUrlSessionDataTask CreateDataTask(NSMutableUrlRequest request) => new(this, request);
        public NSUrlSessionWebSocketTask CreateWebSocketTask(NSMutableUrlRequest request) => new(this, request);

        /// <summary>
        /// This only cancels running and later tasks; no invalidation callback reaches the
        /// delegate, as it would from Apple.
        /// </summary>
        public void InvalidateAndCancel() => invalidated.Cancel();

        public override void Dispose() => http?.Dispose();

        internal nuint NextTaskId() => (nuint)Interlocked.Increment(ref lastTaskId);
        internal CancellationTokenSource NewTaskCancellation() => CancellationTokenSource.CreateLinkedTokenSource(invalidated.Token);

        // 服务器证书交给代理评估，和苹果一样：UseCredential 表示代理信任了，PerformDefaultHandling 按系统的结论
        internal bool Trusts(X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
        {
            if (Delegate == null || cert == null)
            {
                return errors == SslPolicyErrors.None;
            }
            var trust = new SecTrust(new X509Certificate2(cert), chain, errors);
            var trusted = false;
            // Any disposition other than UseCredential falls back to the system verdict, so a
            // cancel or reject answer does not fail the connection as it would with Apple. The
            // handler must be called before DidReceiveChallenge returns; a later call has no
            // effect, and the certificate is refused.
            Delegate.DidReceiveChallenge(this, new NSUrlAuthenticationChallenge(new NSUrlProtectionSpace(trust)), (disposition, credential) =>
                trusted = disposition == NSUrlSessionAuthChallengeDisposition.UseCredential ? credential?.Trust == trust : errors == SslPolicyErrors.None);
            return trusted;
        }
    }

    public class NSUrlSessionTask : NSObject
    {
        private protected readonly NSUrlSession session;
        private protected readonly NSMutableUrlRequest request;
        private protected readonly CancellationTokenSource cancelled;

        private protected NSUrlSessionTask(NSUrlSession session, NSMutableUrlRequest request)
        {
            this.session = session;
            this.request = request;
            cancelled = session.NewTaskCancellation();
            TaskIdentifier = session.NextTaskId();
        }

        public nuint TaskIdentifier { get; }

        public void Cancel() => cancelled.Cancel();

        private protected void Complete(Exception? ex) =>
            session.Delegate?.DidCompleteWithError(session, this, ex == null ? null : NSError.FromException(ex, request.Url));
    }

    public class NSUrlSessionDataTask : NSUrlSessionTask
    {
        internal NSUrlSessionDataTask(NSUrlSession session, NSMutableUrlRequest request) : base(session, request) { }

        public void Resume() => _ = Task.Run(RunAsync);

        private async Task RunAsync()
        {
            var dataDelegate = session.Delegate as NSUrlSessionDataDelegate;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url.Uri);
                if (request.Body != null)
                {
                    message.Content = new ByteArrayContent(request.Body.ToArray());
                }
                foreach (var (name, value) in request.HeaderPairs)
                {
                    if (!message.Headers.TryAddWithoutValidation(name, value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(name, value);
                    }
                }
                using var response = await session.Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancelled.Token);
                // The completion handler passed here is ignored and body data follows at once,
                // whereas Apple holds the data until the delegate calls the handler.
                dataDelegate?.DidReceiveResponse(session, this, new NSHttpUrlResponse(response), _ => { });
                using var body = await response.Content.ReadAsStreamAsync(cancelled.Token);
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancelled.Token)) > 0)
                {
                    dataDelegate?.DidReceiveData(session, this, NSData.FromArray(buffer[..read]));
                }
            }
            catch (Exception ex)
            {
                Complete(ex);
                return;
            }
            Complete(null);
        }
    }

    public class NSUrlSessionWebSocketMessage : NSObject
    {
        public NSUrlSessionWebSocketMessage(NSData data)
        {
            Data = data;
            Type = NSUrlSessionWebSocketMessageType.Data;
        }

        public NSUrlSessionWebSocketMessage(string @string)
        {
            String = @string;
            Type = NSUrlSessionWebSocketMessageType.String;
        }

        public NSUrlSessionWebSocketMessageType Type { get; }
        public string? String { get; }
        public NSData? Data { get; }
    }

    public class NSUrlSessionWebSocketTask : NSUrlSessionTask
    {
        private readonly ClientWebSocket socket = new();
        private Task connected = Task.CompletedTask;
        private Task sending = Task.CompletedTask;

        internal NSUrlSessionWebSocketTask(NSUrlSession session, NSMutableUrlRequest request) : base(session, request) { }

        public nint MaximumMessageSize { get; set; } = 1024 * 1024;

        public void Resume()
        {
            lock (socket) sending = connected = Task.Run(ConnectAsync);
        }

        private async Task ConnectAsync()
        {
            try
            {
                socket.Options.RemoteCertificateValidationCallback = (_, cert, chain, errors) => session.Trusts(cert, chain, errors);
                foreach (var (name, value) in request.HeaderPairs)
                {
                    socket.Options.SetRequestHeader(name, value);
                }
                await socket.ConnectAsync(request.Url.Uri, cancelled.Token);
            }
            catch (Exception ex)
            {
                Complete(ex);
                return;
            }
            (session.Delegate as NSUrlSessionWebSocketDelegate)?.DidOpen(session, this, socket.SubProtocol);
        }

        // 发送按调用的顺序排队，一次只发一条（ClientWebSocket 不许并发发送）
        public void SendMessage(NSUrlSessionWebSocketMessage message, Action<NSError?> completionHandler)
        {
            lock (socket) sending = SendAsync(sending, message, completionHandler);
        }

        private async Task SendAsync(Task previous, NSUrlSessionWebSocketMessage message, Action<NSError?> completionHandler)
        {
            NSError? error = null;
            try
            {
                await previous;
                var text = message.Type == NSUrlSessionWebSocketMessageType.String;
                var bytes = text ? Encoding.UTF8.GetBytes(message.String!) : message.Data!.ToArray();
                await socket.SendAsync(bytes, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, cancelled.Token);
            }
            catch (Exception ex)
            {
                error = NSError.FromException(ex, request.Url);
            }
            completionHandler(error);
        }

        public void ReceiveMessage(Action<NSUrlSessionWebSocketMessage?, NSError?> completionHandler) => _ = ReceiveAsync(completionHandler);

        private async Task ReceiveAsync(Action<NSUrlSessionWebSocketMessage?, NSError?> completionHandler)
        {
            NSUrlSessionWebSocketMessage? message = null;
            NSError? error = null;
            try
            {
                await connected;
                using var data = new MemoryStream();
                var buffer = new byte[16384];
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(), cancelled.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        (session.Delegate as NSUrlSessionWebSocketDelegate)?.DidClose(session, this, (NSUrlSessionWebSocketCloseCode)(int)(socket.CloseStatus ?? WebSocketCloseStatus.Empty), null);
                        // The close reason is passed as null even when the peer sent one, whereas
                        // Apple hands it over as data.
                        throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Socket is not connected");
                    }
                    data.Write(buffer, 0, result.Count);
                    if (data.Length > MaximumMessageSize)
                    {
                        throw new WebSocketException(WebSocketError.Faulted, "Message too long");
                    }
                }
                while (!result.EndOfMessage);
                message = result.MessageType == WebSocketMessageType.Text
                    ? new NSUrlSessionWebSocketMessage(Encoding.UTF8.GetString(data.ToArray()))
                    : new NSUrlSessionWebSocketMessage(NSData.FromArray(data.ToArray()));
            }
            catch (Exception ex)
            {
                error = NSError.FromException(ex, request.Url);
            }
            completionHandler(message, error);
        }

        // 排在已提交的发送之后发出关闭帧，然后结束任务
        public void Cancel(NSUrlSessionWebSocketCloseCode closeCode, NSData? reason)
        {
            lock (socket) sending = CloseAsync(sending, closeCode, reason);
        }

        private async Task CloseAsync(Task previous, NSUrlSessionWebSocketCloseCode closeCode, NSData? reason)
        {
            try
            {
                await previous;
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var text = reason == null ? null : Encoding.UTF8.GetString(reason.ToArray());
                    await socket.CloseOutputAsync((WebSocketCloseStatus)(int)closeCode, text, timeout.Token);
                }
            }
            catch (Exception)
            {
            }
            cancelled.Cancel();
            socket.Dispose();
        }
    }
}
