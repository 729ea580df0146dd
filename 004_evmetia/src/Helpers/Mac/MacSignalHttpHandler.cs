/*
 * Sends HttpClient requests through an NSUrlSession data task, so server-trust challenges are
 * answered by MacSignalTls. SendAsync copies the method, headers and body into an
 * NSMutableUrlRequest and registers a TaskCompletionSource in the shared delegate's Pending map
 * under the task identifier. It then starts the task. The nested SessionDelegate, called on the
 * main operation queue, fills that entry as response and data callbacks arrive and completes it
 * when the task ends. SendAsync turns the collected response and bytes into an HttpResponseMessage
 * and always removes the entry afterwards.
 */
using Foundation;
using Security;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoTecApp.OSX.Helpers.Mac
{
    public sealed class MacSignalHttpHandler : HttpMessageHandler
    {
        private readonly NSUrlSession _session;
        /// <summary>
        /// One delegate serves every request of this handler; its Pending dictionary is the only
        /// link between SendAsync and the native callbacks.
        /// </summary>
        private readonly SessionDelegate _sessionDelegate = new SessionDelegate();

        public MacSignalHttpHandler(SignalCpf.Core.Options.SignalServerOptions options)
        {
            // An ephemeral configuration keeps no cookies, cache or credentials on disk, and with
            // the reload policy every request goes to the network.
            var configuration = NSUrlSessionConfiguration.EphemeralSessionConfiguration;
            configuration.RequestCachePolicy = NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData;
            // Both values are seconds: the request timeout limits idle time between data, while
            // the resource timeout limits the whole transfer, so any transfer longer than two
            // minutes fails.
            configuration.TimeoutIntervalForRequest = 120;
            configuration.TimeoutIntervalForResource = 120;
            // Delegate callbacks are queued on the main operation queue, so a request completes
            // only when the main run loop is free to process them.
            _session = NSUrlSession.FromConfiguration(configuration, _sessionDelegate, NSOperationQueue.MainQueue);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A missing URI is rejected before any native object is created.
            if (request.RequestUri == null)
            {
                throw new InvalidOperationException("Request URI is required");
            }

            // AbsoluteUri gives the escaped form; NSUrl.FromString returns null for strings
            // Foundation cannot parse.
            var url = NSUrl.FromString(request.RequestUri.AbsoluteUri);
            if (url == null)
            {
                throw new InvalidOperationException("Invalid request URI");
            }
            // AssumesHttp3Capable = false stops the task from trying HTTP/3 first.
            var nsRequest = new NSMutableUrlRequest(url)
            {
                HttpMethod = request.Method.Method,
                CachePolicy = NSUrlRequestCachePolicy.ReloadIgnoringLocalAndRemoteCacheData,
                AssumesHttp3Capable = false
            };
            // Multi-valued headers are joined with commas, e.g. Accept values "a" and "b" become
            // "a,b"; content headers are added later and replace a request header with the same
            // key.
            var headers = new NSMutableDictionary();
            foreach (var header in request.Headers)
            {
                headers[header.Key] = new NSString(string.Join(",", header.Value));
            }

            if (request.Content != null)
            {
                foreach (var header in request.Content.Headers)
                {
                    headers[header.Key] = new NSString(string.Join(",", header.Value));
                }

                // The whole body is buffered in memory before sending, and reading it honours the
                // cancellation token.
                nsRequest.Body = NSData.FromArray(await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            }

            if (headers.Count > 0)
            {
                nsRequest.Headers = headers;
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the delegate callback on the main queue.
            var completion = new TaskCompletionSource<Tuple<NSHttpUrlResponse, NSData>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = _session.CreateDataTask(nsRequest);
            var taskIdentifier = task.TaskIdentifier;

            // The entry must exist before Resume, or callbacks from a fast task could miss it and
            // the await would never finish.
            _sessionDelegate.Pending[taskIdentifier] = new PendingRequest(completion);
            task.Resume();

            // Cancelling stops the native task and ends the await as canceled; the task's later
            // error callback then calls TrySetException, which has no effect on a completed
            // source.
            using (cancellationToken.Register(() =>
            {
                task.Cancel();
                completion.TrySetCanceled(cancellationToken);
            }))
            {
                try
                {
                    var completed = await completion.Task.ConfigureAwait(false);
                    // The native status code is cast straight through, so codes without an
                    // HttpStatusCode member keep their numeric value.
                    var response = new HttpResponseMessage((HttpStatusCode)(int)completed.Item1.StatusCode)
                    {
                        RequestMessage = request,
                        Content = new ByteArrayContent(completed.Item2.ToArray())
                    };

                    // Each header goes to response headers first; names those reject, such as
                    // Content-Type, fall back to the content headers.
                    var headersDictionary = completed.Item1.AllHeaderFields;
                    if (headersDictionary != null)
                    {
                        foreach (var key in headersDictionary.Keys)
                        {
                            var name = key?.ToString();
                            var value = headersDictionary[key]?.ToString();
                            if (string.IsNullOrEmpty(name) || value == null)
                            {
                                continue;
                            }

                            if (!response.Headers.TryAddWithoutValidation(name, value))
                            {
                                response.Content.Headers.TryAddWithoutValidation(name, value);
                            }
                        }
                    }

                    return response;
                }
                finally
                {
                    // Removing the entry on success, error or cancel keeps Pending from growing,
                    // and later callbacks for this task find nothing and return.
                    _sessionDelegate.Pending.TryRemove(taskIdentifier, out _);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // InvalidateAndCancel cancels outstanding tasks and releases the delegate; the
                // session cannot be used after this.
                _session.InvalidateAndCancel();
                _session.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a one-line message shaped as "Apple HTTP &lt;domain&gt; &lt;code&gt;:
        /// &lt;description&gt;", followed by " | key=value" for each of the three userInfo keys
        /// that is present.
        /// </summary>
        private static string FormatAppleError(Foundation.NSError error)
        {
            var message = error.LocalizedDescription;
            var userInfo = error.UserInfo;
            if (userInfo != null)
            {
                var keys = new[]
                {
                    (string)NSError.UnderlyingErrorKey,
                    "NSErrorFailingURLStringKey",
                    "NSLocalizedFailureReason"
                };
                foreach (var key in keys)
                {
                    var value = userInfo[key];
                    if (value != null)
                    {
                        message = message + " | " + key + "=" + value.ToString();
                    }
                }
            }

            return "Apple HTTP " + error.Domain + " " + error.Code.ToString() + ": " + message;
        }

        /// <summary>
        /// Per-request state: the completion to signal, the body collected so far and the HTTP
        /// response once received.
        /// </summary>
        private sealed class PendingRequest
        {
            public PendingRequest(TaskCompletionSource<Tuple<NSHttpUrlResponse, NSData>> completion)
            {
                Completion = completion;
            }

            public TaskCompletionSource<Tuple<NSHttpUrlResponse, NSData>> Completion { get; }
            /// <summary>
            /// Chunks from successive DidReceiveData calls are appended here in arrival order.
            /// </summary>
            public NSMutableData Body { get; } = new NSMutableData();
            public NSHttpUrlResponse Response { get; set; }
        }

        private sealed class SessionDelegate : NSUrlSessionDataDelegate
        {
            /// <summary>
            /// Keyed by the native task identifier, which is unique within the session.
            /// </summary>
            public ConcurrentDictionary<nuint, PendingRequest> Pending { get; } = new ConcurrentDictionary<nuint, PendingRequest>();

            /// <summary>
            /// Session-level and task-level challenges go through the same trust logic.
            /// </summary>
            public override void DidReceiveChallenge(NSUrlSession session, NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
            {
                MacSignalTls.CompleteChallenge(challenge, completionHandler);
            }

            public override void DidReceiveChallenge(NSUrlSession session, NSUrlSessionTask task, NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
            {
                MacSignalTls.CompleteChallenge(challenge, completionHandler);
            }

            public override void DidReceiveResponse(NSUrlSession session, NSUrlSessionDataTask dataTask, NSUrlResponse response, Action<NSUrlSessionResponseDisposition> completionHandler)
            {
                // A non-HTTP response is not stored, which later makes DidCompleteWithError report
                // "Missing HTTP response"; the task is allowed to continue either way so data can
                // flow.
                if (response is NSHttpUrlResponse http && Pending.TryGetValue(dataTask.TaskIdentifier, out var pending))
                {
                    pending.Response = http;
                }

                completionHandler(NSUrlSessionResponseDisposition.Allow);
            }

            public override void DidReceiveData(NSUrlSession session, NSUrlSessionDataTask dataTask, NSData data)
            {
                // Data for a task with no entry, such as one already removed after cancellation,
                // is dropped.
                if (Pending.TryGetValue(dataTask.TaskIdentifier, out var pending))
                {
                    pending.Body.AppendData(data);
                }
            }

            /// <summary>
            /// Checks run in order: a transport error wins, then a missing HTTP response, and only
            /// otherwise is the response paired with the collected body as the result.
            /// </summary>
            public override void DidCompleteWithError(NSUrlSession session, NSUrlSessionTask task, NSError error)
            {
                if (!Pending.TryGetValue(task.TaskIdentifier, out var pending))
                {
                    return;
                }

                if (error != null)
                {
                    pending.Completion.TrySetException(new HttpRequestException(FormatAppleError(error)));
                    return;
                }

                if (pending.Response == null)
                {
                    pending.Completion.TrySetException(new HttpRequestException("Missing HTTP response"));
                    return;
                }

                pending.Completion.TrySetResult(Tuple.Create(pending.Response, (NSData)pending.Body));
            }
        }
    }
}
