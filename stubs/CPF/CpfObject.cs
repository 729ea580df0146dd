// 替身（stand-in）：CPF 界面框架的属性系统、绑定与命令（不绘制，逻辑照常工作）。
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CPF
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class PropertyMetadataAttribute : Attribute
    {
        public PropertyMetadataAttribute() { }
        public PropertyMetadataAttribute(object defaultValue) { DefaultValue = defaultValue; }
        public object DefaultValue { get; set; }
        public string PropertyName { get; internal set; }
        public Type PropertyType { get; internal set; }
        internal bool TwoWay;
    }

    [Flags]
    public enum UIPropertyOptions { None = 0, AffectsMeasure = 1, AffectsArrange = 2, AffectsRender = 4, Inherits = 8 }

    public class UIPropertyMetadataAttribute : PropertyMetadataAttribute
    {
        public UIPropertyMetadataAttribute(object defaultValue, UIPropertyOptions options) : base(defaultValue) { Options = options; }
        public UIPropertyMetadataAttribute(object defaultValue) : base(defaultValue) { }
        public UIPropertyOptions Options { get; }
    }

    /// <summary>输入类属性：绑定未指明模式时为 TwoWay</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class TwoWayAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class PropertyChangedAttribute : Attribute
    {
        public PropertyChangedAttribute(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ComputedAttribute : Attribute
    {
        public ComputedAttribute(params string[] properties) { Properties = properties; }
        public string[] Properties { get; }
    }

    public class CPFPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public CPFPropertyChangedEventArgs(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata) : base(propertyName)
        {
            OldValue = oldValue; NewValue = newValue; PropertyMetadata = propertyMetadata;
        }
        public object OldValue { get; }
        public object NewValue { get; }
        public PropertyMetadataAttribute PropertyMetadata { get; }
    }

    /// <summary>每个类型的属性元数据、[PropertyChanged] 回调与 [Computed] 依赖</summary>
    internal class TypeMeta
    {
        static readonly ConcurrentDictionary<Type, TypeMeta> cache = new();
        public readonly Dictionary<string, PropertyMetadataAttribute> Props = new();
        public readonly Dictionary<string, PropertyInfo> Infos = new();
        public readonly Dictionary<string, List<MethodInfo>> Callbacks = new();
        public readonly Dictionary<string, List<string>> Computed = new();

        public static TypeMeta Of(Type type) => cache.GetOrAdd(type, t => new TypeMeta(t));

        TypeMeta(Type type)
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var p in t.GetProperties(F))
                {
                    if (p.GetIndexParameters().Length > 0 || Infos.ContainsKey(p.Name)) continue;
                    Infos[p.Name] = p;
                    // 重写（override）的属性沿用基类声明上的特性
                    var a = (PropertyMetadataAttribute)Attribute.GetCustomAttribute(p, typeof(PropertyMetadataAttribute), true);
                    var m = new PropertyMetadataAttribute { PropertyName = p.Name, PropertyType = p.PropertyType, TwoWay = Attribute.IsDefined(p, typeof(TwoWayAttribute), true) };
                    if (a != null) m.DefaultValue = Conv.To(a.DefaultValue, p.PropertyType);
                    else if (p.PropertyType.IsValueType) m.DefaultValue = Activator.CreateInstance(p.PropertyType);
                    Props[p.Name] = m;
                    foreach (var c in p.GetCustomAttributes<ComputedAttribute>())
                        foreach (var dep in c.Properties)
                            (Computed.TryGetValue(dep, out var l) ? l : Computed[dep] = new()).Add(p.Name);
                }
                foreach (var mi in t.GetMethods(F))
                    foreach (var a in mi.GetCustomAttributes<PropertyChangedAttribute>())
                        (Callbacks.TryGetValue(a.PropertyName, out var l) ? l : Callbacks[a.PropertyName] = new()).Add(mi);
            }
        }
    }

    public class CpfObject : INotifyPropertyChanged
    {
        readonly Dictionary<string, object> values = new();
        BindingCollection bindings;
        CommandCollection commands;
        AttachedCollection attacheds;
        internal readonly Dictionary<string, object> AttachedValues = new();

        public event EventHandler<CPFPropertyChangedEventArgs> PropertyChanged;
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add => npc += value;
            remove => npc -= value;
        }
        PropertyChangedEventHandler npc;

        public Type Type => GetType();

        /// <summary>数据上下文（UIElement 上从父元素继承）</summary>
        public virtual object DataContext { get => GetValue(); set => SetValue(value); }

        // ---- 事件：AddHandler/RemoveHandler/RaiseEvent（事件名默认取调用者名，OnXxx 视为 Xxx）----
        readonly Dictionary<string, List<Delegate>> handlers = new();

        static string EventName(string name) => name != null && name.Length > 2 && name.StartsWith("On") && char.IsUpper(name[2]) ? name[2..] : name;

        public void AddHandler(Delegate handler, [CallerMemberName] string eventName = null)
        {
            if (handler == null) return;
            lock (handlers) (handlers.TryGetValue(eventName, out var l) ? l : handlers[eventName] = new()).Add(handler);
        }

        public void RemoveHandler(Delegate handler, [CallerMemberName] string eventName = null)
        {
            lock (handlers) if (handlers.TryGetValue(eventName, out var l)) l.Remove(handler);
        }

        /// <summary>引发事件（UIElement 上鼠标与键盘事件向父元素冒泡，直到 Handled）</summary>
        public void RaiseEvent<TEventArgs>(ref TEventArgs eventArgs, [CallerMemberName] string eventName = null)
        {
            eventName = EventName(eventName);
            var r = eventArgs as RoutedEventArgs;
            if (r != null && r.OriginalSource == null) r.OriginalSource = this;
            for (var o = this; o != null; o = o.EventParent(eventArgs))
            {
                if (r != null) r.Source = o;
                Delegate[] hs;
                lock (o.handlers) hs = o.handlers.TryGetValue(eventName, out var l) ? l.ToArray() : Array.Empty<Delegate>();
                foreach (var h in hs)
                {
                    try { h.DynamicInvoke(o, eventArgs); }
                    catch (TargetInvocationException x) when (x.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(x.InnerException); }
                }
                if (r != null && r.Handled) break;
            }
        }

        public void RaiseEvent<TEventArgs>(TEventArgs eventArgs, string eventName) => RaiseEvent(ref eventArgs, eventName);

        internal virtual CpfObject EventParent(object eventArgs) => null;

        public BindingCollection Bindings => bindings ??= new BindingCollection(this);
        public CommandCollection Commands => commands ??= new CommandCollection(this);
        public AttachedCollection Attacheds => attacheds ??= new AttachedCollection(this);

        internal TypeMeta Meta => TypeMeta.Of(GetType());
        internal void RefreshBindings() => bindings?.RefreshInherited();

        internal PropertyMetadataAttribute GetPropertyMetadata(string propertyName) => Meta.Props.TryGetValue(propertyName, out var m) ? m : null;

        public object GetValue([CallerMemberName] string propertyName = null)
        {
            lock (values)
                if (values.TryGetValue(propertyName, out var v)) return v;
            return GetPropertyMetadata(propertyName)?.DefaultValue;
        }

        public T GetValue<T>([CallerMemberName] string propertyName = null)
        {
            var v = GetValue(propertyName);
            return v is T t ? t : v == null ? default : (T)Conv.To(v, typeof(T));
        }

        public bool SetValue<T>(T value, [CallerMemberName] string propertyName = null)
        {
            object old, nv = value;
            var meta = GetPropertyMetadata(propertyName);
            if (meta != null && nv != null && !meta.PropertyType.IsInstanceOfType(nv)) nv = Conv.To(nv, meta.PropertyType);
            lock (values)
            {
                old = values.TryGetValue(propertyName, out var o) ? o : meta?.DefaultValue;
                if (Equals(old, nv)) return false;
                values[propertyName] = nv;
            }
            OnPropertyChanged(propertyName, old, nv, meta);
            return true;
        }

        internal bool HasLocalValue(string propertyName) { lock (values) return values.ContainsKey(propertyName); }

        /// <summary>属性值改变：调用 [PropertyChanged] 回调、通知事件、[Computed] 属性、双向绑定与属性命令</summary>
        protected virtual void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            if (Meta.Callbacks.TryGetValue(propertyName, out var cbs))
                foreach (var mi in cbs)
                {
                    var args = new object[] { newValue, oldValue, propertyMetadata };
                    mi.Invoke(this, args.Take(mi.GetParameters().Length).ToArray());
                }
            RaisePropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (Meta.Computed.TryGetValue(propertyName, out var deps))
                foreach (var d in deps) NotifyPropertyChanged(d);
        }

        /// <summary>只发出改变通知（[Computed] 等没有存储值的属性）</summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            var v = ReadProperty(this, propertyName);
            RaisePropertyChanged(propertyName, null, v, GetPropertyMetadata(propertyName));
            if (Meta.Computed.TryGetValue(propertyName, out var deps))
                foreach (var d in deps) NotifyPropertyChanged(d);
        }

        void RaisePropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute meta)
        {
            var e = new CPFPropertyChangedEventArgs(propertyName, oldValue, newValue, meta);
            bindings?.TargetChanged(propertyName);
            commands?.PropertyChanged(propertyName, e);
            PropertyChanged?.Invoke(this, e);
            npc?.Invoke(this, e);
        }

        // 反射读写（绑定与模板用）
        internal static PropertyInfo FindProperty(Type t, string name)
            => typeof(CpfObject).IsAssignableFrom(t) ? (TypeMeta.Of(t).Infos.TryGetValue(name, out var p) ? p : null)
               : t.GetProperties().FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);

        internal static object ReadProperty(object source, string path)
        {
            foreach (var part in path.Split('.'))
            {
                if (source == null) return null;
                var p = FindProperty(source.GetType(), part);
                if (p != null && p.CanRead) source = p.GetValue(source);
                else if (source is CpfObject c) source = c.GetValue(part);
                else
                {
                    var f = source.GetType().GetField(part);
                    if (f == null) return null;
                    source = f.GetValue(source);
                }
            }
            return source;
        }

        internal static void WriteProperty(object target, string path, object value)
        {
            var i = path.LastIndexOf('.');
            if (i > 0) { target = ReadProperty(target, path[..i]); path = path[(i + 1)..]; }
            if (target == null) return;
            var p = FindProperty(target.GetType(), path);
            if (p != null && p.CanWrite) p.SetValue(target, Conv.To(value, p.PropertyType));
            else if (p == null && target is CpfObject c) c.SetValue(value, path);
            else target.GetType().GetField(path)?.SetValue(target, value);
        }
    }

    /// <summary>值转换：隐式运算符、枚举、IConvertible、ToString</summary>
    internal static class Conv
    {
        public static object To(object value, Type type)
        {
            if (type == null || type == typeof(object)) return value;
            var u = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null) return type.IsValueType && u == type ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value.ToString();
            var vt = value.GetType();
            foreach (var m in u.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(vt.GetMethods(BindingFlags.Public | BindingFlags.Static)))
                if ((m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == u && m.GetParameters()[0].ParameterType.IsAssignableFrom(vt))
                    return m.Invoke(null, new[] { value });
            if (u.IsEnum)
                return value is string s ? Enum.Parse(u, s, true) : Enum.ToObject(u, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(u))
            {
                if (value is string s && string.IsNullOrEmpty(s) && u != typeof(string)) return Activator.CreateInstance(u);
                return Convert.ChangeType(value, u, System.Globalization.CultureInfo.InvariantCulture);
            }
            // 数字经 float 转换（如 int → Thickness）
            if (value is IConvertible && u.GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == "op_Implicit" && m.ReturnType == u && m.GetParameters()[0].ParameterType == typeof(float)))
                return To(Convert.ToSingle(value), type);
            return value;
        }
    }

    public enum BindingMode { OneWay, TwoWay, OneTime, OneWayToSource }

    public class Binding
    {
        internal BindingMode? mode;
        public Binding(string targetPropertyName, string sourcePropertyName, object source = null, BindingMode mode = BindingMode.OneWay)
        {
            TargetPropertyName = targetPropertyName; SourcePropertyName = sourcePropertyName; Source = source; this.mode = mode;
        }
        internal Binding(string target, string path, object source, BindingMode? mode, Func<object, object> convert, Func<object, object> convertBack)
        {
            TargetPropertyName = target; SourcePropertyName = path; Source = source; this.mode = mode; Convert = convert; ConvertBack = convertBack;
        }
        public string TargetPropertyName { get; }
        public string SourcePropertyName { get; }
        public object Source { get; }
        public BindingMode BindingMode => mode ?? BindingMode.OneWay;
        public Func<object, object> Convert { get; set; }
        public Func<object, object> ConvertBack { get; set; }
        public CpfObject Owner { get; private set; }
        internal Func<UIElement, UIElement> SourceFinder;
        internal Attached attached;

        object current;
        INotifyPropertyChanged watched;
        bool updating;

        internal void Attach(CpfObject owner)
        {
            Owner = owner;
            if (mode == null)
                mode = owner.GetPropertyMetadata(TargetPropertyName)?.TwoWay == true ? BindingMode.TwoWay : BindingMode.OneWay;
            Refresh();
        }

        internal void Detach()
        {
            if (watched != null) watched.PropertyChanged -= SourceChanged;
            watched = null; current = null;
        }

        /// <summary>重新取数据源并按模式传值</summary>
        internal void Refresh()
        {
            object src = Source ?? (Owner as UIElement)?.DataContext;
            // 按元素查找的数据源：元素树还没建好时为空，初始化时再取
            if (SourceFinder != null && Owner is UIElement u)
                try { src = SourceFinder(u); } catch (InvalidOperationException) { src = null; }
            if (!ReferenceEquals(src, current))
            {
                Detach();
                current = src;
                if (BindingMode != BindingMode.OneTime && src is INotifyPropertyChanged n) { watched = n; n.PropertyChanged += SourceChanged; }
            }
            if (src == null) return;
            if (BindingMode == BindingMode.OneWayToSource) UpdateSource(); else UpdateTarget();
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (BindingMode == BindingMode.OneWayToSource) return;
            var first = SourcePropertyName.Split('.')[0];
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == first) UpdateTarget();
        }

        public void UpdateTarget()
        {
            if (updating || current == null) return;
            updating = true;
            try
            {
                var v = string.IsNullOrEmpty(SourcePropertyName) ? current : CpfObject.ReadProperty(current, SourcePropertyName);
                if (Convert != null) v = Convert(v);
                if (attached != null) attached.SetBoxed(Owner, v);
                else CpfObject.WriteProperty(Owner, TargetPropertyName, v);
            }
            finally { updating = false; }
        }

        public void UpdateSource()
        {
            if (updating || current == null || attached != null || string.IsNullOrEmpty(SourcePropertyName)) return;
            updating = true;
            try
            {
                var v = CpfObject.ReadProperty(Owner, TargetPropertyName);
                if (ConvertBack != null) v = ConvertBack(v);
                CpfObject.WriteProperty(current, SourcePropertyName, v);
            }
            finally { updating = false; }
        }

        internal static Func<object, object> Wrap<TIn, TOut>(Func<TIn, TOut> f) => f == null ? null : v => f((TIn)Conv.To(v, typeof(TIn)));
    }

    public class BindingCollection : IEnumerable
    {
        readonly CpfObject owner;
        internal readonly List<Binding> List = new();
        internal BindingCollection(CpfObject owner) { this.owner = owner; }

        public void Add(Binding binding) { List.Add(binding); binding.Attach(owner); }
        public Binding Add(string propertyName, string sourcePropertyName) => AddAndReturn(new Binding(propertyName, sourcePropertyName, null, null, null, null));
        public Binding Add(string propertyName, string sourcePropertyName, object source) => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, null, null, null));
        public Binding Add(string propertyName, string sourcePropertyName, object source, BindingMode bindingMode) => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, bindingMode, null, null));
        public Binding Add<TIn, TOut>(string propertyName, string sourcePropertyName, object source, BindingMode bindingMode, Func<TIn, TOut> convert, Func<TOut, TIn> convertBack = null)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, bindingMode, Binding.Wrap(convert), Binding.Wrap(convertBack)));
        public Binding Add<TIn, TOut>(string propertyName, string sourcePropertyName, Func<TIn, TOut> convert)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, null, null, Binding.Wrap(convert), null));
        // 未标类型的转换 lambda：参数为 dynamic
        public Binding Add(string propertyName, string sourcePropertyName, Func<dynamic, object> convert)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, null, null, Dyn(convert), null));
        public Binding Add(string propertyName, string sourcePropertyName, object source, Func<dynamic, object> convert)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, null, Dyn(convert), null));
        public Binding Add(string propertyName, string sourcePropertyName, object source, BindingMode bindingMode, Func<dynamic, object> convert, Func<dynamic, object> convertBack = null,
            Action<Binding, object, Exception> sourceToTargetError = null, Action<Binding, object, Exception> targetToSourceError = null)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, bindingMode, Dyn(convert), Dyn(convertBack)));
        public Binding Add(string propertyName, string sourcePropertyName, object source, Func<dynamic, object> convert, Func<dynamic, object> convertBack,
            Action<Binding, object, Exception> sourceToTargetError, Action<Binding, object, Exception> targetToSourceError, object tag, BindingMode bindingMode)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, source, bindingMode, Dyn(convert), Dyn(convertBack)));

        // 不给源（用继承的 DataContext）只给模式的形式：{ "Prop", "Path", BindingMode.OneWay[, a => ...] }
        public Binding Add(string propertyName, string sourcePropertyName, BindingMode mode)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, null, mode, null, null));
        public Binding Add(string propertyName, string sourcePropertyName, BindingMode mode, Func<dynamic, object> convert)
            => AddAndReturn(new Binding(propertyName, sourcePropertyName, null, mode, Dyn(convert), null));

        static Func<object, object> Dyn(Func<dynamic, object> f) => f == null ? null : v => f(v);

        Binding AddAndReturn(Binding b) { Add(b); return b; }

        internal void TargetChanged(string propertyName)
        {
            foreach (var b in List.ToArray())
                if (b.TargetPropertyName == propertyName && b.attached == null && (b.BindingMode == BindingMode.TwoWay || b.BindingMode == BindingMode.OneWayToSource))
                    b.UpdateSource();
        }

        internal void RefreshInherited()
        {
            foreach (var b in List.ToArray())
                if (b.Source == null) b.Refresh();
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public enum CommandParameter { EventSender, EventArgs }

    public class Command
    {
        public string Name { get; internal set; }
        public string MethodName { get; internal set; }
        public object Target { get; internal set; }
        public object[] Params { get; internal set; }
        public Action<CpfObject, object> Action { get; internal set; }
        internal Func<UIElement, UIElement> Find;
        internal bool IsEvent;

        /// <summary>执行命令：lambda，或目标（显式、查找、继承的 CommandContext）上的同名方法</summary>
        public void Invoke(CpfObject owner, object sender, object args)
        {
            if (Action != null) { Action(sender as CpfObject ?? owner, args); return; }
            var target = Target ?? (Find != null && owner is UIElement u ? Find(u) : (owner as UIElement)?.CommandContext ?? owner);
            if (target == null) throw new InvalidOperationException($"命令 {Name} 找不到 {MethodName} 的对象");
            var ms = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Where(m => m.Name == MethodName).ToList();
            if (ms.Count == 0) throw new MissingMethodException(target.GetType().FullName, MethodName);
            object[] ps;
            MethodInfo mi;
            if (Params != null && Params.Length > 0)
            {
                ps = Params.Select(p => p is CommandParameter c ? (c == CommandParameter.EventSender ? sender : args) : p).ToArray();
                mi = ms.FirstOrDefault(m => m.GetParameters().Length == ps.Length)
                    ?? throw new MissingMethodException($"{target.GetType().FullName}.{MethodName} 没有 {ps.Length} 个参数的重载");
            }
            else
            {
                mi = ms.OrderByDescending(m => m.GetParameters().Length).FirstOrDefault(m => m.GetParameters().Length <= 2) ?? ms[0];
                ps = new[] { sender, args };
            }
            var pi = mi.GetParameters();
            var call = new object[pi.Length];
            for (int i = 0; i < pi.Length; i++)
                call[i] = i < ps.Length ? Conv.To(ps[i], pi[i].ParameterType) : (pi[i].HasDefaultValue ? pi[i].DefaultValue : null);
            try { mi.Invoke(mi.IsStatic ? null : target, call); }
            catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
        }
    }

    public class CommandCollection : IEnumerable
    {
        readonly CpfObject owner;
        internal readonly List<Command> List = new();
        internal CommandCollection(CpfObject owner) { this.owner = owner; }

        public void Add(string eventName, Action<CpfObject, object> action) => Add(new Command { Name = eventName, Action = action });
        public void Add(string eventName, string methodName, object obj = null, params object[] ps) => Add(new Command { Name = eventName, MethodName = methodName, Target = obj, Params = ps });
        public void Add(string eventName, string methodName, Func<UIElement, UIElement> find, params object[] ps) => Add(new Command { Name = eventName, MethodName = methodName, Find = find, Params = ps });

        void Add(Command c)
        {
            List.Add(c);
            var ev = owner.GetType().GetEvent(c.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ev == null) return;
            c.IsEvent = true;
            ev.AddMethod.Invoke(owner, new object[] { MakeHandler(ev.EventHandlerType, (s, e) => c.Invoke(owner, s, e)) });
        }

        /// <summary>为任意事件委托类型生成处理器：第一个参数为 sender，第二个为事件参数</summary>
        internal static Delegate MakeHandler(Type delegateType, Action<object, object> fire)
        {
            var ps = delegateType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression arg(int i) => ps.Length > i ? Expression.Convert(ps[i], typeof(object)) : Expression.Constant(null);
            var body = Expression.Invoke(Expression.Constant(fire), arg(0), arg(1));
            return Expression.Lambda(delegateType, body, ps).Compile();
        }

        internal void PropertyChanged(string propertyName, CPFPropertyChangedEventArgs e)
        {
            foreach (var c in List.ToArray())
                if (!c.IsEvent && c.Name == propertyName) c.Invoke(owner, owner, e);
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    /// <summary>附加属性</summary>
    public abstract class Attached
    {
        public string Name { get; protected set; }
        internal abstract object Default { get; }
        internal abstract Type ValueType { get; }
        internal void SetBoxed(CpfObject obj, object value)
        {
            value = Conv.To(value, ValueType);
            lock (obj.AttachedValues) obj.AttachedValues[Name] = value;
        }
        internal object GetBoxed(CpfObject obj) { lock (obj.AttachedValues) return obj.AttachedValues.TryGetValue(Name, out var v) ? v : Default; }
    }

    public class Attached<T> : Attached
    {
        readonly T defaultValue;
        public Attached(string name, T defaultValue = default) { Name = name; this.defaultValue = defaultValue; }
        internal override object Default => defaultValue;
        internal override Type ValueType => typeof(T);
        public T Invoke(CpfObject obj) => (T)GetBoxed(obj);
        public void Invoke(CpfObject obj, T value) => SetBoxed(obj, value);
    }

    public class AttachedCollection : IEnumerable
    {
        readonly CpfObject owner;
        internal AttachedCollection(CpfObject owner) { this.owner = owner; }
        public void Add<T>(Attached<T> attached, T value) => attached.SetBoxed(owner, value);
        /// <summary>绑定到附加属性：source 为查找元素的函数（null 为 DataContext）</summary>
        public void Add<T, TIn, TOut>(Attached<T> attached, T value, string sourceProperty, Func<UIElement, UIElement> source, BindingMode mode, Func<TIn, TOut> convert)
        {
            attached.SetBoxed(owner, value);
            var b = new Binding(attached.Name, sourceProperty, null, mode, Binding.Wrap(convert), null) { SourceFinder = source, attached = attached };
            owner.Bindings.Add(b);
        }
        public IEnumerator GetEnumerator() => owner.AttachedValues.GetEnumerator();
    }

    public enum CollectionChangedAction { Add, Remove, Replace, Move, Reset }

    public class CollectionChangedEventArgs<T> : EventArgs
    {
        public CollectionChangedEventArgs(CollectionChangedAction action, T newItem, T oldItem, int index) { Action = action; NewItem = newItem; OldItem = oldItem; Index = index; }
        public CollectionChangedAction Action { get; }
        public T NewItem { get; }
        public T OldItem { get; }
        public int Index { get; }
    }

    /// <summary>可观察集合：CollectionChanged 逐项报告（也实现 INotifyCollectionChanged）</summary>
    public class Collection<T> : IList<T>, IList, INotifyCollectionChanged
    {
        readonly List<T> list = new();
        public Collection() { }
        public Collection(IEnumerable<T> items) { list.AddRange(items); }

        public event EventHandler<CollectionChangedEventArgs<T>> CollectionChanged;
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged { add => ncc += value; remove => ncc -= value; }
        NotifyCollectionChangedEventHandler ncc;

        void Changed(CollectionChangedAction action, T newItem, T oldItem, int index)
        {
            CollectionChanged?.Invoke(this, new CollectionChangedEventArgs<T>(action, newItem, oldItem, index));
            ncc?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public T this[int index]
        {
            get => list[index];
            set { var old = list[index]; list[index] = value; OnReplaced(index, value, old); Changed(CollectionChangedAction.Replace, value, old, index); }
        }
        public int Count => list.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => Insert(list.Count, item);
        public void Insert(int index, T item) { list.Insert(index, item); OnInserted(index, item); Changed(CollectionChangedAction.Add, item, default, index); }
        public bool Remove(T item) { var i = list.IndexOf(item); if (i < 0) return false; RemoveAt(i); return true; }
        public void RemoveAt(int index) { var old = list[index]; list.RemoveAt(index); OnRemoved(index, old); Changed(CollectionChangedAction.Remove, default, old, index); }
        public void Clear() { foreach (var i in list.ToArray().Reverse()) Remove(i); Changed(CollectionChangedAction.Reset, default, default, -1); }
        public void Move(int oldIndex, int newIndex) { var i = list[oldIndex]; list.RemoveAt(oldIndex); list.Insert(newIndex, i); Changed(CollectionChangedAction.Move, i, i, newIndex); }
        public bool Contains(T item) => list.Contains(item);
        public int IndexOf(T item) => list.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        public void AddRange(IEnumerable<T> items) { foreach (var i in items.ToList()) Add(i); }
        public T Find(Predicate<T> match) => list.Find(match);
        public int FindIndex(Predicate<T> match) => list.FindIndex(match);
        public bool Exists(Predicate<T> match) => list.Exists(match);
        public void Sort(Comparison<T> comparison)
        {
            var l = list.ToList(); l.Sort(comparison);
            for (int i = 0; i < l.Count; i++) { var j = list.IndexOf(l[i]); if (j != i) Move(j, i); }
        }

        protected virtual void OnInserted(int index, T item) { }
        protected virtual void OnRemoved(int index, T item) { }
        protected virtual void OnReplaced(int index, T item, T old) { OnRemoved(index, old); OnInserted(index, item); }

        object IList.this[int index] { get => this[index]; set => this[index] = (T)value; }
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => list;
        int IList.Add(object value) { Add((T)value); return Count - 1; }
        bool IList.Contains(object value) => value is T t && Contains(t);
        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        void IList.Insert(int index, object value) => Insert(index, (T)value);
        void IList.Remove(object value) { if (value is T t) Remove(t); }
        void ICollection.CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
    }
}
