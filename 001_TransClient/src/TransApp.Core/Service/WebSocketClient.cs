/*
 * Wraps a single ClientWebSocket held in one shared field. ConnectAsync opens the socket with a
 * 10-second handshake timeout and a custom certificate check, raises Connected, and then starts a
 * background loop that prints incoming frames. SendMessageAsync and CloseAsync act only while the
 * socket is Open. Disconnected fires after a failed connect or an explicit close.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using TransApp.Core.Utils;

namespace TransApp.Core
{
    public class WebSocketClient
    {
        /// <summary>
        /// This field gets a new instance on every ConnectAsync call unless the current socket is
        /// still Connecting.
        /// </summary>
        private ClientWebSocket _client;


        // 新增事件
        public event EventHandler Connected;
        public event EventHandler Disconnected;




        private void OnConnected()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        private void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        // 补充状态管理属性
        public bool IsConnected => _client?.State == WebSocketState.Open;
        public string ConnectedUrl { get; private set; }


        public async Task ConnectAsync(string url)
        {
            if (_client != null)
            {
                // Only the Connecting state returns early. Every other state, including Open,
                // falls through and creates a new socket.
                if ( _client?.State == WebSocketState.Connecting)
                {
                    return;
                }
            }
              _client = new ClientWebSocket();

            // Certificate checks use the same CertUtil callback that the RestSharp client in
            // AccessTokenService uses.
            _client.Options.RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation();

            try
            {
                // The token cancels only the handshake after 10 seconds. The receive loop started
                // below uses CancellationToken.None, so disposing this source does not stop it.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    await _client.ConnectAsync(new Uri(url), cts.Token);
                    ConnectedUrl = url; // 保存连接 URL
                    OnConnected(); // 触发连接成功事件
                    Console.WriteLine($"连接状态: {_client.State}");  // 添加日志
                    // The receive loop runs on the thread pool without being awaited, so
                    // ConnectAsync returns as soon as the handshake succeeds.
                    _ = Task.Run(ReceiveMessagesAsync);
                }
            }
            catch (Exception ex) {
                // Any exception, including a bad URL from the Uri constructor or the 10-second
                // timeout, is swallowed and reported only through Disconnected.
                OnDisconnected(); // 触发断开事件
            }
        }

        public async Task SendMessageAsync(string message)
        {
            // When the socket is not Open, the message is dropped and only a console line is
            // written; no exception is thrown.
            if (_client?.State == WebSocketState.Open) { // 添加状态检查
                byte[] buffer = Encoding.UTF8.GetBytes(message);
                await _client.SendAsync(new ArraySegment<byte>(buffer),
                    WebSocketMessageType.Text, true, CancellationToken.None);
            }    else
                       Console.WriteLine("连接未就绪");
        }

        public async Task ReceiveMessagesAsync()
        {
            // Each ReceiveAsync fills at most 4096 bytes. A longer message arrives over several
            // loop iterations, and each chunk is decoded and printed on its own.
            var buffer = new byte[4096];
            // The loop exits once the state leaves Open, for example after a close handshake or
            // after _client is replaced.
            while (_client?.State == WebSocketState.Open)
            {
                var result = await _client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.Count > 0)
                {
                    var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    Console.WriteLine("收到消息: " + message);
                }
            }
        }

        public async Task CloseAsync()
        {
            if (_client?.State == WebSocketState.Open) { // 添加状态检查
                // The close handshake is awaited before Disconnected is raised, so handlers see
                // the socket already closed.
                await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by client", CancellationToken.None);
                OnDisconnected(); // 触发显式模拟的断开
                Console.WriteLine("关闭状态: " + _client.CloseStatusDescription);
            }
        }
    }
}
