// 替身（stand-in）：苹果 Foundation 框架（macOS）的基础对象，值用 .NET 的类型保存；只有 004_evmetia 调用的成员。
using System.Text;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        // 没有 Cocoa 主线程：同步执行，和真的 InvokeOnMainThread 一样等到执行完
        public void InvokeOnMainThread(Action action) => action();

        public virtual void Dispose() { }
    }

    public class NSRunLoop : NSObject
    {
        public static NSRunLoop Main { get; } = new();
    }

    public class NSOperationQueue : NSObject
    {
        public static NSOperationQueue MainQueue { get; } = new();
    }

    public enum NSStringEncoding { UTF8 = 4 }

    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string value) => this.value = value;

        public static NSString? FromData(NSData data, NSStringEncoding encoding)
        {
            // The encoding argument is ignored: bytes are always decoded as strict UTF-8, giving
            // null on invalid input.
            try { return new NSString(new UTF8Encoding(false, true).GetString(data.ToArray())); }
            catch (DecoderFallbackException) { return null; }
        }

        public static explicit operator string(NSString text) => text.value;
        public override string ToString() => value;
        public override bool Equals(object? obj) => obj is NSString other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public class NSData : NSObject
    {
        internal readonly MemoryStream bytes = new();

        public static NSData FromArray(byte[] buffer)
        {
            var data = new NSData();
            data.bytes.Write(buffer);
            return data;
        }

        public byte[] ToArray() => bytes.ToArray();
    }

    public class NSMutableData : NSData
    {
        public void AppendData(NSData data) => data.bytes.WriteTo(bytes);
    }

    public class NSDictionary : NSObject
    {
        private protected readonly Dictionary<NSObject, NSObject?> items = new();

        public nuint Count => (nuint)items.Count;
        public NSObject[] Keys => items.Keys.ToArray();
        public NSObject? this[NSObject key] => items.GetValueOrDefault(key);
        public NSObject? this[string key] => this[new NSString(key)];
    }

    public class NSMutableDictionary : NSDictionary
    {
        public new NSObject? this[NSObject key] { get => base[key]; set => items[key] = value; }
        public new NSObject? this[string key] { get => base[key]; set => items[new NSString(key)] = value; }
    }

    public class NSUrl : NSObject
    {
        internal readonly Uri Uri;

        private NSUrl(Uri uri) => Uri = uri;

        /// <summary>
        /// Relative strings give null here, whereas Apple's URLWithString accepts them as relative
        /// URLs.
        /// </summary>
        public static NSUrl? FromString(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? new NSUrl(uri) : null;
        public override string ToString() => Uri.AbsoluteUri;
    }

    public class NSError : NSObject
    {
        public static NSString UnderlyingErrorKey { get; } = new("NSUnderlyingError");

        public NSError(string domain, nint code, string description, NSDictionary? userInfo = null)
        {
            Domain = domain;
            Code = code;
            LocalizedDescription = description;
            UserInfo = userInfo ?? new NSDictionary();
        }

        public string Domain { get; }
        public nint Code { get; }
        public string LocalizedDescription { get; }
        public NSDictionary UserInfo { get; }

        // .NET 的网络异常换成 NSURLErrorDomain 的错误（-999 取消，-1 其他）
        internal static NSError FromException(Exception ex, NSUrl url)
        {
            var info = new NSMutableDictionary { ["NSErrorFailingURLStringKey"] = new NSString(url.ToString()) };
            if (ex.InnerException != null)
            {
                info[UnderlyingErrorKey] = new NSString(ex.InnerException.Message);
            }
            return new NSError("NSURLErrorDomain", ex is OperationCanceledException ? -999 : -1, ex.Message, info);
        }
    }
}
