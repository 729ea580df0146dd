// 替身（stand-in）：CPF 界面框架的元素树、路由事件与生命周期（不绘制，逻辑照常工作）。
using System.Collections;
using System.Reflection;
using CPF.Controls;
using CPF.Drawing;
using CPF.Effects;
using CPF.Input;
using CPF.Threading;

namespace CPF
{
    /// <summary>
    /// Models a CPF element tree without drawing or layout. Adding an element to Children first
    /// removes it from any other parent, then attaches it, and initializes it at once if the new
    /// parent is already initialized. DataContext and CommandContext fall back to the parent's
    /// value unless set locally, and a change is pushed down to every child that has no local
    /// value. Initialize runs once per element; a Collapsed element waits until it becomes visible
    /// under an initialized parent. Mouse, key and drag events bubble to Parent.
    /// </summary>
    public enum Visibility { Visible, Hidden, Collapsed }

    public class RoutedEventArgs : EventArgs
    {
        public RoutedEventArgs(object source) { Source = OriginalSource = source; }
        public RoutedEventArgs() { }
        public object Source { get; set; }
        public object OriginalSource { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>长度：像素、百分比或 Auto</summary>
    public struct FloatField
    {
        public FloatField(float value, Unit unit = Unit.Default) { Value = value; Unit = unit; IsAuto = false; }
        public float Value { get; }
        public Unit Unit { get; }
        public bool IsAuto { get; private set; }
        public static FloatField Auto => new FloatField { IsAuto = true };
        public static implicit operator FloatField(float v) => new(v);
        public static implicit operator FloatField(int v) => new(v);
        public static implicit operator FloatField(double v) => new((float)v);
        public static implicit operator FloatField(string s)
        {
            s = s?.Trim() ?? "";
            var pc = s.EndsWith("%");
            return float.TryParse(s.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? (pc ? new FloatField(v / 100, Unit.Percent) : new FloatField(v)) : Auto;
        }
        public override string ToString() => IsAuto ? "Auto" : Unit == Unit.Percent ? Value * 100 + "%" : Value.ToString();
    }

    public enum Unit { Default, Percent }

    public struct SizeField
    {
        public SizeField(FloatField width, FloatField height) { Width = width; Height = height; }
        public FloatField Width { get; }
        public FloatField Height { get; }
        public static SizeField Fill => new("100%", "100%");
    }

    public struct Thickness
    {
        public Thickness(float all) : this(all, all, all, all) { }
        public Thickness(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }
        public static implicit operator Thickness(float v) => new(v);
        public static implicit operator Thickness(string s)
        {
            var p = s.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return p.Length == 4 ? new(p[0], p[1], p[2], p[3]) : p.Length == 2 ? new(p[0], p[1], p[0], p[1]) : new(p[0]);
        }
    }

    /// <summary>四边长度（外边距）</summary>
    public struct ThicknessField
    {
        public ThicknessField(FloatField all) : this(all, all, all, all) { }
        public ThicknessField(FloatField left, FloatField top, FloatField right, FloatField bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public FloatField Left { get; set; }
        public FloatField Top { get; set; }
        public FloatField Right { get; set; }
        public FloatField Bottom { get; set; }
        public static implicit operator ThicknessField(float v) => new(v);
    }

    /// <summary>填充（颜色、画刷或图片地址）</summary>
    public class ViewFill
    {
        public ViewFill(Brush brush) { Brush = brush; }
        protected ViewFill() { }
        /// <summary>按区域与缩放生成画笔（渲染时调用）</summary>
        public virtual Brush CreateBrush(in Rect rect, in float renderScaling) => Brush;
        public Brush Brush { get; }
        public static implicit operator ViewFill(string s) => s == null ? null : new ViewFill(!s.Contains("://") ? new SolidColorBrush(Color.Parse(s)) : new TextureFill(s));
        public static implicit operator ViewFill(Color c) => new(new SolidColorBrush(c));
        public static implicit operator ViewFill(Brush b) => b == null ? null : new(b);
        public override string ToString() => Brush?.ToString();
    }

    /// <summary>样式类名（逗号或空格分隔）</summary>
    public class Classes : List<string>
    {
        public Classes() { }
        public Classes(string s) { if (s != null) AddRange(s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
        public static implicit operator Classes(string s) => new(s);
        public override string ToString() => string.Join(",", this);
    }

    public enum Cursors { Arrow, Hand, Ibeam, Wait, SizeWestEast, SizeNorthSouth, SizeAll, Cross, No }

    public class Cursor
    {
        public Cursor(Cursors type) { Type = type; }
        public Cursors Type { get; }
        public static implicit operator Cursor(Cursors c) => new(c);
        public static implicit operator Cursor(string s) => new(Enum.Parse<Cursors>(s, true));
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly UIElement owner;
        public UIElementCollection(UIElement owner) { this.owner = owner; }
        public new T Add<T>(T item) where T : UIElement { base.Add(item); return item; }
        public void Add(IEnumerable<UIElement> items) { foreach (var i in items.ToList()) base.Add(i); }
        protected override void OnInserted(int index, UIElement item)
        {
            if (item.Parent != null && item.Parent != owner) item.Parent.Children.Remove(item);
            owner.Attach(item);
        }
        protected override void OnRemoved(int index, UIElement item) => owner.Detach(item);
    }

    /// <summary>元素模板：类型（无参构造）或工厂</summary>
    public class UIElementTemplate<T> where T : UIElement
    {
        readonly Func<T> factory;
        public UIElementTemplate(Func<T> factory) { this.factory = factory; }
        public T CreateElement() => factory();
        public static implicit operator UIElementTemplate<T>(Type type) => type == null ? null : new(() => (T)Activator.CreateInstance(type, true));
        public static implicit operator UIElementTemplate<T>(Func<T> f) => f == null ? null : new(f);
    }

    public class Visual : CpfObject { }

    public class UIElement : Visual
    {
        UIElementCollection children;
        int initState;

        public UIElement Parent { get; private set; }
        public UIElementCollection Children => children ??= new UIElementCollection(this);
        public UIElement Root { get { var e = this; while (e.Parent != null) e = e.Parent; return e; } }
        public bool IsInitialized => initState == 2;

        public override object DataContext { get => HasLocalValue(nameof(DataContext)) ? GetValue() : Parent?.DataContext; set => SetValue(value); }
        public object CommandContext { get => HasLocalValue(nameof(CommandContext)) ? GetValue() : Parent?.CommandContext; set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        public UIElement PresenterFor { get => GetValue<UIElement>(); set => SetValue(value); }
        public Classes Classes { get => GetValue<Classes>() ?? (Classes = new Classes()); set => SetValue(value); }
        public virtual Visibility Visibility { get => GetValue<Visibility>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool IsEnabled { get => GetValue<bool>(); set => SetValue(value); }
        public FloatField Width { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField Height { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MinWidth { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MinHeight { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MaxWidth { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MaxHeight { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MarginLeft { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MarginTop { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MarginRight { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MarginBottom { get => GetValue<FloatField>(); set => SetValue(value); }
        public ViewFill Background { get => GetValue<ViewFill>(); set => SetValue(value); }
        public object ToolTip { get => GetValue(); set => SetValue(value); }
        public Cursor Cursor { get => GetValue<Cursor>(); set => SetValue(value); }
        public bool ClipToBounds { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsAntiAlias { get => GetValue<bool>(); set => SetValue(value); }
        public bool AllowDrop { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsKeyboardFocusWithin { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsMouseOver { get => GetValue<bool>(); set => SetValue(value); }
        public object Tag { get => GetValue(); set => SetValue(value); }
        public SizeField Size { get => GetValue<SizeField>(); set => SetValue(value); }
        public ThicknessField Margin { get => GetValue<ThicknessField>(); set => SetValue(value); }
        public bool IsDragOver { get => GetValue<bool>(); set => SetValue(value); }
        public Styling.TriggerCollection Triggers { get; } = new();
        public bool DesignMode => false;
        public bool IsRootInDesignMode => false;
        public bool IsGroup { get => GetValue<bool>(); set => SetValue(value); }
        [PropertyMetadata(1f)] public float Opacity { get => GetValue<float>(); set => SetValue(value); }
        public Effect Effect { get => GetValue<Effect>(); set => SetValue(value); }
        public ContextMenu ContextMenu { get => GetValue<ContextMenu>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool IsHitTestVisible { get => GetValue<bool>(); set => SetValue(value); }
        public int ZIndex { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>布局后的大小：不排版，取 Width/Height 的绝对值（百分比与 auto 为 0）</summary>
        public Size ActualSize => new(Width.Unit == Unit.Default ? Width.Value : 0, Height.Unit == Unit.Default ? Height.Value : 0);
        public event EventHandler LayoutUpdated { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseEventArgs> MouseMove { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseEventArgs> MouseEnter { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseEventArgs> MouseLeave { add => AddHandler(value); remove => RemoveHandler(value); }
        /// <summary>相对根元素的偏移（不排版：0,0）</summary>
        public Point ActualOffset => default;
        protected virtual void OnMouseMove(MouseEventArgs e) => RaiseEvent(e, nameof(MouseMove));
        protected virtual void OnMouseLeave(MouseEventArgs e) => RaiseEvent(e, nameof(MouseLeave));
        protected virtual void OnLayoutUpdated() => RaiseEvent(EventArgs.Empty, nameof(LayoutUpdated));
        /// <summary>排列子元素；不排版的替身只返回给定大小</summary>
        protected virtual Size ArrangeOverride(in Size finalSize) => finalSize;
        public void Arrange(in Rect rect) { ArrangeOverride(new Size(rect.Width, rect.Height)); OnLayoutUpdated(); }
        public void InvalidateArrange() => Arrange(new Rect(0, 0, ActualSize.Width, ActualSize.Height));

        /// <summary>附加属性值（对象初始化器中 [Grid.RowIndex] = 1）</summary>
        public object this[Attached attached] { get => attached.GetBoxed(this); set => attached.SetBoxed(this, value); }

        public event EventHandler<MouseButtonEventArgs> MouseDown { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseButtonEventArgs> MouseUp { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseButtonEventArgs> PreviewMouseDown { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<MouseButtonEventArgs> DoubleClick { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<KeyEventArgs> KeyDown { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<KeyEventArgs> KeyUp { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<RoutedEventArgs> LostFocus { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<DragEventArgs> DragEnter { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<DragEventArgs> Drop { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler Initialized { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<RoutedEventArgs> Loaded { add => AddHandler(value); remove => RemoveHandler(value); }

        internal override CpfObject EventParent(object eventArgs) => eventArgs is MouseEventArgs || eventArgs is KeyEventArgs || eventArgs is DragEventArgs ? Parent : null;

        // ---- 元素树 ----
        internal void Attach(UIElement child)
        {
            child.SetParent(this);
            if (initState == 2) child.Initialize();
        }

        internal void Detach(UIElement child)
        {
            if (child.Parent == this) child.SetParent(null);
        }

        // 换父元素：继承来的 DataContext / CommandContext 变了才通知
        void SetParent(UIElement parent)
        {
            object dc = DataContext, cc = CommandContext;
            Parent = parent;
            if (HasLocalValue(nameof(DataContext))) RefreshBindings();
            else if (!ReferenceEquals(dc, DataContext)) OnPropertyChanged(nameof(DataContext), dc, DataContext, GetPropertyMetadata(nameof(DataContext)));
            if (!HasLocalValue(nameof(CommandContext)) && !ReferenceEquals(cc, CommandContext)) OnPropertyChanged(nameof(CommandContext), cc, CommandContext, GetPropertyMetadata(nameof(CommandContext)));
        }

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (propertyName == nameof(DataContext) || propertyName == nameof(CommandContext))
            {
                if (propertyName == nameof(DataContext)) RefreshBindings();
                foreach (var c in GetChildren().ToArray())
                    if (!c.HasLocalValue(propertyName)) c.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            }
            // 折叠的元素在变为可见时才初始化（与布局时初始化一致）
            if (propertyName == nameof(Visibility) && initState == 0 && Visibility != Visibility.Collapsed && Parent?.IsInitialized == true) Initialize();
        }

        public virtual IEnumerable<UIElement> GetChildren() => children ?? (IEnumerable<UIElement>)Array.Empty<UIElement>();

        /// <summary>所有后代中的 T（深度优先）</summary>
        public IEnumerable<T> Find<T>() where T : UIElement
        {
            foreach (var c in GetChildren().ToArray())
            {
                if (c is T t) yield return t;
                foreach (var d in c.Find<T>()) yield return d;
            }
        }

        public T FindPresenterByName<T>(string name) where T : UIElement
            => Find<T>().FirstOrDefault(e => e.Name == name && e.PresenterFor == this) ?? Find<T>().FirstOrDefault(e => e.Name == name);

        // ---- 生命周期 ----
        /// <summary>初始化一次：InitializeComponent，子元素，OnInitialized，Initialized/Loaded 事件；折叠（Collapsed）的元素推迟到变为可见</summary>
        internal void Initialize()
        {
            if (initState != 0 || Visibility == Visibility.Collapsed) return;
            initState = 1;
            OnInitializing();
            initState = 2;
            RefreshBindings();
            foreach (var c in GetChildren().ToArray()) c.Initialize();
            OnInitialized();
            RaiseEvent(new RoutedEventArgs(this), nameof(Initialized));
            RaiseEvent(new RoutedEventArgs(this), nameof(Loaded));
        }

        internal virtual void OnInitializing() { }
        protected virtual void OnInitialized() { }

        /// <summary>
        /// Only reports IsEnabled; no element gains keyboard focus here, unlike CPF, where Focus
        /// tries to move keyboard focus to the element.
        /// </summary>
        public bool Focus() => IsEnabled;

        public void Invoke(Action action) => Dispatcher.MainThread.Invoke(action);
        public void BeginInvoke(Action action) => Dispatcher.MainThread.BeginInvoke(action);
    }
}
