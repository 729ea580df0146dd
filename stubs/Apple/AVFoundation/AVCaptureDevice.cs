// 替身（stand-in）：苹果 AVFoundation 框架（macOS）的麦克风权限；没有系统对话框，申请即获准，之后状态为已授权。只有 004_evmetia 调用的成员。
using Foundation;

namespace AVFoundation
{
    public enum AVAuthorizationMediaType { Audio = 1 }

    public enum AVAuthorizationStatus { NotDetermined, Restricted, Denied, Authorized }

    public class AVCaptureDevice : NSObject
    {
        private static readonly Dictionary<AVAuthorizationMediaType, AVAuthorizationStatus> statuses = new();

        public static AVAuthorizationStatus GetAuthorizationStatus(AVAuthorizationMediaType mediaType)
        {
            lock (statuses) return statuses.GetValueOrDefault(mediaType);
        }

        public static void RequestAccessForMediaType(AVAuthorizationMediaType mediaType, Action<bool> completion)
        {
            lock (statuses) statuses[mediaType] = AVAuthorizationStatus.Authorized;
            // Calls completion at once on the calling thread, whereas Apple calls it later on
            // another queue.
            completion(true);
        }
    }
}
