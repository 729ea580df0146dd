// 替身（stand-in）：苹果 Foundation 框架（macOS）的 NSURLSession 代理和身份验证质询；只有 004_evmetia 调用和重写的成员。
using Security;

namespace Foundation
{
    public enum NSUrlSessionAuthChallengeDisposition { UseCredential = 0, PerformDefaultHandling = 1 }

    public class NSUrlProtectionSpace : NSObject
    {
        public const string AuthenticationMethodServerTrust = "NSURLAuthenticationMethodServerTrust";

        internal NSUrlProtectionSpace(SecTrust trust) => ServerSecTrust = trust;

        /// <summary>
        /// AuthenticationMethod always reports server trust here; on Apple platforms it gives the
        /// challenge's actual method, such as HTTP Basic or client certificate.
        /// </summary>
        public string AuthenticationMethod => AuthenticationMethodServerTrust;
        public SecTrust? ServerSecTrust { get; }
    }

    public class NSUrlAuthenticationChallenge : NSObject
    {
        internal NSUrlAuthenticationChallenge(NSUrlProtectionSpace space) => ProtectionSpace = space;

        public NSUrlProtectionSpace ProtectionSpace { get; }
    }

    public class NSUrlCredential : NSObject
    {
        internal SecTrust? Trust { get; private init; }

        public static NSUrlCredential FromTrust(SecTrust trust) => new() { Trust = trust };
    }

    public class NSUrlSessionDelegate : NSObject
    {
        public virtual void DidReceiveChallenge(NSUrlSession session, NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential?> completionHandler)
            => completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);

        public virtual void DidReceiveChallenge(NSUrlSession session, NSUrlSessionTask task, NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential?> completionHandler)
            => completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);

        public virtual void DidCompleteWithError(NSUrlSession session, NSUrlSessionTask task, NSError? error) { }
    }

    public class NSUrlSessionDataDelegate : NSUrlSessionDelegate
    {
        public virtual void DidReceiveResponse(NSUrlSession session, NSUrlSessionDataTask dataTask, NSUrlResponse response, Action<NSUrlSessionResponseDisposition> completionHandler)
            => completionHandler(NSUrlSessionResponseDisposition.Allow);

        public virtual void DidReceiveData(NSUrlSession session, NSUrlSessionDataTask dataTask, NSData data) { }
    }

    public class NSUrlSessionWebSocketDelegate : NSUrlSessionDelegate
    {
        public virtual void DidOpen(NSUrlSession session, NSUrlSessionWebSocketTask webSocketTask, string? protocol) { }

        public virtual void DidClose(NSUrlSession session, NSUrlSessionWebSocketTask webSocketTask, NSUrlSessionWebSocketCloseCode closeCode, NSData? reason) { }
    }
}
