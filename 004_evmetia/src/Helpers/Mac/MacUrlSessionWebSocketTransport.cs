/*
 * Wraps an NSUrlSession WebSocket task behind IClientWebSocketTransport and turns the platform's
 * callback-based open, send and receive into awaitable tasks through TaskCompletionSource objects.
 * Headers set with SetRequestHeader must be set before ConnectAsync, which copies them into the
 * request, starts the task on a session owned by a private delegate, and waits until the delegate
 * reports open or failure. ReceiveAsync fetches whole messages and hands them out in buffer-sized
 * pieces, keeping the unread rest in _pending and _pendingOffset so later calls drain it before
 * asking for a new message. Closing and disposing cancel the task with a normal closure code and
 * set the state to Closed.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SignalCpf.Net.WebSocket;
using Foundation;

namespace WelvoTecApp.OSX.Helpers.Mac
{
    public sealed class MacUrlSessionWebSocketTransport : IClientWebSocketTransport, IAsyncDisposable
    {
        /// <summary>
        /// Keys ignore case, so setting "Authorization" and then "authorization" leaves a single
        /// entry holding the later value.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly SessionDelegate _sessionDelegate = new SessionDelegate();
        private NSUrlSession? _session;
        private NSUrlSessionWebSocketTask? _task;
        private WebSocketState _state;
        /// <summary>
        /// Bytes of the current received message that have not yet been copied out, read from
        /// _pendingOffset onward; null when no message is in progress.
        /// </summary>
        private byte[]? _pending;
        private int _pendingOffset;

        public WebSocketState State => _state;

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            var url = NSUrl.FromString(uri.AbsoluteUri);
            if (url == null)
            {
                throw new InvalidOperationException("Invalid WebSocket URI: " + uri);
            }

            var request = new NSMutableUrlRequest(url);
            if (_headers.Count > 0)
            {
                var headers = new NSMutableDictionary();
                foreach (var header in _headers)
                {
                    headers[new NSString(header.Key)] = new NSString(header.Value);
                }
                request.Headers = headers;
            }

            // Delegate callbacks, including the open signal, arrive on the main operation queue.
            _session = NSUrlSession.FromConfiguration(
                NSUrlSessionConfiguration.DefaultSessionConfiguration,
                _sessionDelegate,
                NSOperationQueue.MainQueue);

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the delegate callback that completes this source.
            var opened = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Opened is assigned before Resume so that a DidOpen or failure callback always finds
            // the source to complete.
            _sessionDelegate.Opened = opened;
            _task = _session.CreateWebSocketTask(request);
            // Caps each incoming message at 512 * 1024 = 524,288 bytes.
            _task.MaximumMessageSize = 512 * 1024;
            _task.Resume();
            _state = WebSocketState.Connecting;

            // Cancelling the token only ends this wait with a cancellation exception, and _state
            // then stays at Connecting.
            using (cancellationToken.Register(() => opened.TrySetCanceled(cancellationToken)))
            {
                await opened.Task.ConfigureAwait(false);
            }

            _state = WebSocketState.Open;
        }

        public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken cancellationToken)
        {
            if (_task == null)
            {
                throw new InvalidOperationException("WebSocket is not connected");
            }

            // The bytes are copied into an array and sent as one message per call.
            var nsData = NSData.FromArray(data.ToArray());
            NSUrlSessionWebSocketMessage message;
            if (type == WebSocketMessageType.Text)
            {
                // The platform's text message takes a string, so text frames are decoded from
                // UTF-8 here; FromData gives null when the bytes are not valid UTF-8.
                var text = NSString.FromData(nsData, NSStringEncoding.UTF8);
                if (text == null)
                {
                    throw new InvalidOperationException("Invalid UTF-8 WebSocket text");
                }
                message = new NSUrlSessionWebSocketMessage((string)text);
            }
            else
            {
                message = new NSUrlSessionWebSocketMessage(nsData);
            }

            var sent = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The completion handler gets a null error on success; any error faults the wait with
            // its localized description.
            _task.SendMessage(
                message,
                error =>
                {
                    if (error == null)
                    {
                        sent.TrySetResult(null);
                        return;
                    }
                    sent.TrySetException(new WebSocketException(error.LocalizedDescription));
                });

            using (cancellationToken.Register(() => sent.TrySetCanceled(cancellationToken)))
            {
                await sent.Task.ConfigureAwait(false);
            }
        }

        public async Task<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Leftover bytes from an earlier, partly read message are returned before another
            // message is requested.
            if (_pending != null && _pendingOffset < _pending.Length)
            {
                return CopyPending(buffer);
            }

            if (_task == null)
            {
                throw new InvalidOperationException("WebSocket is not connected");
            }

            // The message and the error travel together so that both can be inspected after the
            // await.
            var received = new TaskCompletionSource<Tuple<NSUrlSessionWebSocketMessage, NSError>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _task.ReceiveMessage(
                (message, error) =>
                {
                    received.TrySetResult(Tuple.Create(message, error));
                });

            Tuple<NSUrlSessionWebSocketMessage, NSError> result;
            using (cancellationToken.Register(() => received.TrySetCanceled(cancellationToken)))
            {
                result = await received.Task.ConfigureAwait(false);
            }

            var receivedMessage = result.Item1;
            var receivedError = result.Item2;
            // Any receive error is reported to the caller as a zero-length Close result and marks
            // the transport Closed.
            if (receivedError != null)
            {
                _state = WebSocketState.Closed;
                return new ValueWebSocketReceiveResult(0, WebSocketMessageType.Close, endOfMessage: true);
            }

            if (receivedMessage == null)
            {
                return new ValueWebSocketReceiveResult(0, WebSocketMessageType.Close, endOfMessage: true);
            }

            // String messages are encoded back to UTF-8 bytes; CopyPending reports every piece as
            // Binary, whether the message came in as text or as data.
            if (receivedMessage.Type == NSUrlSessionWebSocketMessageType.String)
            {
                _pending = Encoding.UTF8.GetBytes(receivedMessage.String ?? string.Empty);
            }
            else
            {
                _pending = receivedMessage.Data == null ? Array.Empty<byte>() : receivedMessage.Data.ToArray();
            }
            _pendingOffset = 0;

            // An empty message ends at once as a zero-byte Binary result; the empty array left in
            // _pending fails the length check on the next call, so that call requests a new
            // message.
            if (_pending.Length == 0)
            {
                return new ValueWebSocketReceiveResult(0, WebSocketMessageType.Binary, endOfMessage: true);
            }

            return CopyPending(buffer);
        }

        private ValueWebSocketReceiveResult CopyPending(Memory<byte> buffer)
        {
            var source = _pending ?? Array.Empty<byte>();
            // For a 10-byte message read with a 4-byte buffer, successive calls return 4, 4 and 2
            // bytes, and only the third has endOfMessage set, which also clears the pending state.
            var count = Math.Min(source.Length - _pendingOffset, buffer.Length);
            source.AsSpan(_pendingOffset, count).CopyTo(buffer.Span);
            _pendingOffset += count;
            var endOfMessage = _pendingOffset >= source.Length;
            if (endOfMessage)
            {
                _pending = null;
                _pendingOffset = 0;
            }
            return new ValueWebSocketReceiveResult(count, WebSocketMessageType.Binary, endOfMessage);
        }

        public Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken cancellationToken)
        {
            // The given status and description are not passed on; the task is always cancelled
            // with NormalClosure and no reason data.
            _task?.Cancel(NSUrlSessionWebSocketCloseCode.NormalClosure, null);
            _state = WebSocketState.Closed;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            // An exception from cancelling the task is swallowed so the session is still
            // invalidated and the fields are cleared.
            try
            {
                _task?.Cancel(NSUrlSessionWebSocketCloseCode.NormalClosure, null);
            }
            catch
            {
            }
            _session?.InvalidateAndCancel();
            _session?.Dispose();
            _session = null;
            _task = null;
            _state = WebSocketState.Closed;
            return default;
        }

        /// <summary>
        /// Completes the Opened source from session events and passes authentication challenges on
        /// to MacSignalTls.
        /// </summary>
        private sealed class SessionDelegate : NSUrlSessionWebSocketDelegate
        {
            public TaskCompletionSource<object?>? Opened { get; set; }

            public override void DidReceiveChallenge(
                NSUrlSession session,
                NSUrlAuthenticationChallenge challenge,
                Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
            {
                // Session-level and task-level challenge overloads both call the same helper, so
                // both kinds of challenge are answered the same way.
                MacSignalTls.CompleteChallenge(challenge, completionHandler);
            }

            public override void DidReceiveChallenge(
                NSUrlSession session,
                NSUrlSessionTask task,
                NSUrlAuthenticationChallenge challenge,
                Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
            {
                MacSignalTls.CompleteChallenge(challenge, completionHandler);
            }

            public override void DidOpen(NSUrlSession session, NSUrlSessionWebSocketTask webSocketTask, string protocol)
            {
                // TrySetResult makes this a no-op if the source already failed or was cancelled.
                Opened?.TrySetResult(null);
            }

            public override void DidClose(NSUrlSession session, NSUrlSessionWebSocketTask webSocketTask, NSUrlSessionWebSocketCloseCode closeCode, NSData? reason)
            {
                // A close that comes before open fails ConnectAsync with the close code; after a
                // successful open, the source has already completed and this has no effect.
                Opened?.TrySetException(new WebSocketException("WebSocket closed: " + closeCode));
            }

            public override void DidCompleteWithError(NSUrlSession session, NSUrlSessionTask task, NSError? error)
            {
                // A null error means the task finished without failure, so the open wait is left
                // as it is.
                if (error != null)
                {
                    Opened?.TrySetException(new WebSocketException(error.LocalizedDescription));
                }
            }
        }
    }
}
