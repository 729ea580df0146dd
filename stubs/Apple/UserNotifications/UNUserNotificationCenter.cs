// 替身（stand-in）：苹果 UserNotifications 框架（macOS）的通知授权；没有系统对话框，申请即获准，之后状态为已授权。只有 004_evmetia 调用的成员。
using Foundation;

namespace UserNotifications
{
    public enum UNAuthorizationStatus { NotDetermined = 0, Authorized = 2 }

    [Flags]
    public enum UNAuthorizationOptions { Badge = 1 }

    public class UNNotificationSettings : NSObject
    {
        public UNAuthorizationStatus AuthorizationStatus { get; init; }
    }

    public class UNUserNotificationCenter : NSObject
    {
        private UNAuthorizationStatus status;

        public static UNUserNotificationCenter Current { get; } = new();

        /// <summary>
        /// Calls back at once on the caller's thread; macOS calls back later on a background queue.
        /// </summary>
        public void GetNotificationSettings(Action<UNNotificationSettings> completionHandler)
            => completionHandler(new UNNotificationSettings { AuthorizationStatus = status });

        public void RequestAuthorization(UNAuthorizationOptions options, Action<bool, NSError?> completionHandler)
        {
            status = UNAuthorizationStatus.Authorized;
            completionHandler(true, null);
        }
    }
}
