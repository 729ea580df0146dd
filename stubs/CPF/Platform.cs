// 替身（stand-in）：CPF 的平台、调度器、res:// 资源、样式、输入与剪贴板（不绘制，逻辑照常工作）。
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using CPF.Controls;
using CPF.Drawing;

namespace CPF.Platform
{
    public enum OperatingSystemType { Windows, OSX, Linux, Android, iOS }

    public abstract class RuntimePlatform { }

    public static class Application
    {
        static (OperatingSystemType, RuntimePlatform, DrawingFactory)[] platforms;

        public static OperatingSystemType OperatingSystem { get; } =
            DetectOperatingSystem() ;
        static OperatingSystemType DetectOperatingSystem() => System.OperatingSystem.IsWindows() ? OperatingSystemType.Windows : System.OperatingSystem.IsMacOS() ? OperatingSystemType.OSX : OperatingSystemType.Linux;

        public static float BaseScale { get; set; } = 1;
        public static bool IsInitialized => platforms != null;

        /// <summary>登记平台（此处只保存）</summary>
        public static void Initialize(params (OperatingSystemType, RuntimePlatform, DrawingFactory)[] platforms) => Application.platforms = platforms;

        /// <summary>登记的绘图工厂（此处取第一个平台的）</summary>
        public static DrawingFactory GetDrawingFactory() => platforms?.Length > 0 ? platforms[0].Item3 : null;

        /// <summary>显示窗口，在调用线程上运行调度循环，直到没有打开的窗口</summary>
        public static void Run(Window window) => Threading.Dispatcher.MainThread.Run(window.Show, () => Window.Windows.Count > 0);
    }
}

namespace CPF.Threading
{
    /// <summary>UI 线程调度器：Application.Run 的线程上执行；在该线程上或没有循环时直接执行</summary>
    public class Dispatcher
    {
        public static Dispatcher MainThread { get; } = new();
        readonly BlockingCollection<Action> queue = new();
        volatile Thread thread;

        public bool IsRunning => thread != null;
        public bool CheckAccess() => thread == null || Thread.CurrentThread == thread;

        public void Invoke(Action action)
        {
            if (CheckAccess()) { action(); return; }
            var done = new TaskCompletionSource();
            queue.Add(() => { try { action(); done.SetResult(); } catch (Exception e) { done.SetException(e); } });
            done.Task.GetAwaiter().GetResult();
        }

        public T Invoke<T>(Func<T> func) { T r = default; Invoke(() => { r = func(); }); return r; }

        public void BeginInvoke(Action action)
        {
            if (thread == null) action(); else queue.Add(action);
        }

        /// <summary>在 UI 线程上处理队列直到条件成立（对话框同步等待）；其它线程上只等待</summary>
        internal void RunUntil(Func<bool> done)
        {
            while (!done())
                if (thread != null && Thread.CurrentThread == thread) { if (queue.TryTake(out var a, 20)) try { a(); } catch (Exception e) { Console.Error.WriteLine(e); } }
                else Thread.Sleep(20);
        }

        internal void Wake() { if (thread != null) queue.Add(() => { }); }

        internal void Run(Action start, Func<bool> keepRunning)
        {
            var old = SynchronizationContext.Current;
            thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            try
            {
                start();
                while (keepRunning())
                    if (queue.TryTake(out var a, 50))
                    {
                        try { a(); }
                        catch (Exception e) { Console.Error.WriteLine("未处理的异常：" + e); }
                    }
            }
            finally
            {
                thread = null;
                SynchronizationContext.SetSynchronizationContext(old);
                while (queue.TryTake(out var a)) try { a(); } catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        class Context : SynchronizationContext
        {
            readonly Dispatcher d;
            public Context(Dispatcher d) { this.d = d; }
            public override void Post(SendOrPostCallback cb, object state) { if (d.thread == null) ThreadPool.QueueUserWorkItem(_ => cb(state)); else d.queue.Add(() => cb(state)); }
            public override void Send(SendOrPostCallback cb, object state) => d.Invoke(() => cb(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace CPF.Styling
{
    /// <summary>res://程序集/路径 → 该程序集的嵌入资源（逻辑名 "程序集/路径" 或 "程序集.路径"）；找不到即异常</summary>
    public static class ResourceManager
    {
        static readonly ConcurrentDictionary<string, object> cache = new();

        public static Task<Stream> GetStream(string url) => Task.FromResult(Open(url));

        internal static Stream Open(string url)
        {
            if (url == null || !url.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
                return File.Exists(url) ? File.OpenRead(url) : throw new FileNotFoundException("找不到资源：" + url, url);
            var rest = url[6..];
            var i = rest.IndexOf('/');
            if (i <= 0) throw new ArgumentException("资源地址无效：" + url);
            var asmName = rest[..i];
            var path = Uri.UnescapeDataString(rest[(i + 1)..]);
            // CPF 自带库（如 CPF_ElementUI）的资源放在本替身程序集里
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
            if (asm == null && asmName.StartsWith("CPF")) asm = typeof(ResourceManager).Assembly;
            if (asm == null)
                try { asm = Assembly.Load(asmName); } catch (Exception e) { throw new FileNotFoundException("找不到资源所在的程序集：" + url, url, e); }
            var s = asm.GetManifestResourceStream(asmName + "/" + path) ?? asm.GetManifestResourceStream(asmName + "." + path.Replace('/', '.'));
            return s ?? throw new FileNotFoundException("找不到资源：" + url, url);
        }

        public static Task<string> GetText(string url, bool cache = false) => Task.FromResult(Text(url, cache));

        public static void GetText(string url, Action<string> action) => action(Text(url, true));

        internal static string Text(string url, bool cache)
        {
            if (cache && ResourceManager.cache.TryGetValue(url, out var c)) return (string)c;
            using var r = new StreamReader(Open(url));
            var text = r.ReadToEnd();
            if (cache) ResourceManager.cache[url] = text;
            return text;
        }

        public static Task<Image> GetImage(string url, bool cache = false)
        {
            if (cache && ResourceManager.cache.TryGetValue(url, out var c)) return Task.FromResult((Image)c);
            using var s = Open(url);
            var img = new Image(s);
            if (cache) ResourceManager.cache[url] = img;
            return Task.FromResult(img);
        }
    }

    public enum Relation { Me, Parent, Children }

    public class TriggerCollection : Collection<Trigger>
    {
        public void Add(string property, Relation relation, Func<object, bool> propertyConditions, params (string, object)[] setters)
        {
            var t = new Trigger(property, relation, propertyConditions);
            foreach (var (p, v) in setters) t.Setters.Add(p, v);
            Add(t);
        }
    }

    public class SetterCollection : IEnumerable
    {
        internal readonly Dictionary<string, object> Values = new();
        public void Add(string property, object value) => Values[property] = value;
        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }

    /// <summary>属性触发器：满足条件时设置属性，不满足时恢复</summary>
    public class Trigger
    {
        public Trigger() { }
        public Trigger(string property, Relation relation, Func<object, bool> propertyConditions = null) { Property = property; TargetRelation = relation; PropertyConditions = propertyConditions; }
        public string Property { get; set; }
        public Relation TargetRelation { get; set; }
        public Func<object, bool> PropertyConditions { get; set; }
        public SetterCollection Setters { get; set; } = new();
    }
}

namespace CPF.Input
{
    public enum MouseButton { None, Left, Middle, Right }
    public enum MouseButtonState { Released, Pressed }
    [Flags] public enum InputModifiers { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8, LeftMouseButton = 16, RightMouseButton = 32 }
    public enum Keys { None, Back, Tab, Enter, Escape, Space, Delete, Left, Up, Right, Down, A, C, J, M, N, V, X, Z, OemComma }
    public enum DataFormat { Text, Html, RTF, Image, FileNames }
    [Flags] public enum DragDropEffects { None = 0, Copy = 1, Move = 2, Link = 4 }

    public class MouseEventArgs : RoutedEventArgs
    {
        public MouseEventArgs(object source) : base(source) { }
        public Point Location { get; set; }
        public MouseButtonState LeftButton { get; set; }
        public MouseButtonState RightButton { get; set; }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public MouseButtonEventArgs(object source, MouseButton button = MouseButton.Left) : base(source) { MouseButton = button; if (button == MouseButton.Left) LeftButton = MouseButtonState.Pressed; }
        public MouseButton MouseButton { get; }
        public int ClickCount { get; set; } = 1;
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(object source, Keys key, InputModifiers modifiers = InputModifiers.None) : base(source) { Key = key; Modifiers = modifiers; }
        public Keys Key { get; }
        public InputModifiers Modifiers { get; }
    }

    public class DataObject
    {
        readonly Dictionary<DataFormat, object> data = new();
        public DataObject(params (DataFormat, object)[] items) { foreach (var (f, v) in items) data[f] = v; }
        public object GetData(DataFormat format) => data.TryGetValue(format, out var v) ? v : null;
        public bool Contains(DataFormat format) => data.ContainsKey(format);
    }

    public class DragEventArgs : RoutedEventArgs
    {
        public DragEventArgs(object source, DataObject data) : base(source) { Data = data; }
        public DataObject Data { get; }
        public DragDropEffects DragEffects { get; set; }
    }

    /// <summary>拖放：记下拖动的数据（没有界面；测试用 Current 引发 Drop）</summary>
    public static class DragDrop
    {
        public static DataObject Current { get; private set; }
        /// <summary>
        /// Only records the data and returns None at once. No drag runs and allowedEffects is
        /// ignored, unlike CPF, which runs the platform drag operation.
        /// </summary>
        public static DragDropEffects DoDragDrop(DragDropEffects allowedEffects, params (DataFormat, object)[] data) { Current = new DataObject(data); return DragDropEffects.None; }
    }

    /// <summary>进程内剪贴板</summary>
    public static class Clipboard
    {
        static readonly Dictionary<DataFormat, object> data = new();
        /// <summary>
        /// Clears every format before storing the new ones. This store lives only in this process,
        /// whereas CPF's Clipboard uses the operating system clipboard.
        /// </summary>
        public static void SetData(params (DataFormat, object)[] items) { lock (data) { data.Clear(); foreach (var (f, v) in items) data[f] = v; } }
        public static object GetData(DataFormat format) { lock (data) return data.TryGetValue(format, out var v) ? v : null; }
        public static bool Contains(DataFormat format) { lock (data) return data.ContainsKey(format); }
        public static void Clear() { lock (data) data.Clear(); }
    }
}

namespace CPF.Skia
{
    public class SkiaDrawingFactory : DrawingFactory
    {
        public bool ClearType { get; set; }
    }
}

namespace MonoMac
{
    public class MacPlatform : CPF.Platform.RuntimePlatform { }

    public static class AppDelegate
    {
        /// <summary>程序退出前（此处由 RaiseTerminating 引发）</summary>
        public static event EventHandler Terminating;
        public static void RaiseTerminating() => Terminating?.Invoke(null, EventArgs.Empty);
    }
}

namespace CPF.Animation { internal static class _ { } }
namespace CPF.Linq { internal static class _ { } }
namespace CPF.Mvvm { internal static class _ { } }
