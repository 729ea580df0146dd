// 替身（stand-in）：CPF.Controls 控件（不绘制；内容、选择、列表模板、窗口与对话框照常工作）。
using System.Collections;
using System.Collections.Specialized;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using CPF.Threading;

namespace CPF.Controls
{
    public enum Orientation { Horizontal, Vertical }
    public enum Dock { Left, Top, Right, Bottom }
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public enum BorderType { BorderThickness, BorderStroke, FillBorder, Flat }
    public enum ScrollBarVisibility { Auto, Visible, Hidden, Disabled }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch, Middle = Center }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum WindowState { Normal, Minimized, Maximized, FullScreen }

    public struct CornerRadius
    {
        public CornerRadius(float all) : this(all, all, all, all) { }
        public CornerRadius(float topLeft, float topRight, float bottomRight, float bottomLeft) { TopLeft = topLeft; TopRight = topRight; BottomRight = bottomRight; BottomLeft = bottomLeft; }
        public float TopLeft { get; }
        public float TopRight { get; }
        public float BottomRight { get; }
        public float BottomLeft { get; }
        public static implicit operator CornerRadius(float v) => new(v);
        /// <summary>
        /// Only the first comma-separated number is read and used for every corner, so "10,0,0,10"
        /// gives 10 on all four here; the CPF type reads each part of a four-part string as its own
        /// corner.
        /// </summary>
        public static implicit operator CornerRadius(string s) => new(float.Parse(s.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture));
    }

    public enum GridUnitType { Auto, Default, Star }

    public struct GridLength
    {
        public GridLength(float value, GridUnitType type = GridUnitType.Default) { Value = value; GridUnitType = type; }
        public float Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
        public static implicit operator GridLength(float v) => new(v);
        public static implicit operator GridLength(string s)
        {
            s = s.Trim();
            if (s.Equals("auto", StringComparison.OrdinalIgnoreCase)) return Auto;
            var star = s.EndsWith("*");
            var v = s.TrimEnd('*') is var n && n == "" ? 1 : float.Parse(n, System.Globalization.CultureInfo.InvariantCulture);
            return new(v, star ? GridUnitType.Star : GridUnitType.Default);
        }
    }

    public class RowDefinition : CpfObject
    {
        [PropertyMetadata("*")] public GridLength Height { get => GetValue<GridLength>(); set => SetValue(value); }
        public FloatField MinHeight { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MaxHeight { get => GetValue<FloatField>(); set => SetValue(value); }
    }

    public class ColumnDefinition : CpfObject
    {
        [PropertyMetadata("*")] public GridLength Width { get => GetValue<GridLength>(); set => SetValue(value); }
        public FloatField MinWidth { get => GetValue<FloatField>(); set => SetValue(value); }
        public FloatField MaxWidth { get => GetValue<FloatField>(); set => SetValue(value); }
    }

    public class Control : UIElement
    {
        public ViewFill Foreground { get => GetValue<ViewFill>(); set => SetValue(value); }
        public ViewFill BorderFill { get => GetValue<ViewFill>(); set => SetValue(value); }
        public Thickness BorderThickness { get => GetValue<Thickness>(); set => SetValue(value); }
        public Stroke BorderStroke { get => GetValue<Stroke>(); set => SetValue(value); }
        public BorderType BorderType { get => GetValue<BorderType>(); set => SetValue(value); }
        public CornerRadius CornerRadius { get => GetValue<CornerRadius>(); set => SetValue(value); }
        public Thickness Padding { get => GetValue<Thickness>(); set => SetValue(value); }
        [PropertyMetadata(14f)] public float FontSize { get => GetValue<float>(); set => SetValue(value); }
        public string FontFamily { get => GetValue<string>(); set => SetValue(value); }
        public FontStyles FontStyle { get => GetValue<FontStyles>(); set => SetValue(value); }
        public TextAlignment TextAlignment { get => GetValue<TextAlignment>(); set => SetValue(value); }
        public VerticalAlignment VerticalAlignment { get => GetValue<VerticalAlignment>(); set => SetValue(value); }
        public HorizontalAlignment HorizontalAlignment { get => GetValue<HorizontalAlignment>(); set => SetValue(value); }

        /// <summary>内容：元素时作为子元素</summary>
        public object Content
        {
            get => GetValue();
            set
            {
                if (GetValue() is UIElement old && old.Parent == this) Children.Remove(old);
                SetValue(value);
                if (value is UIElement e && e.Parent != this) Children.Add(e);
            }
        }

        internal override void OnInitializing() => InitializeComponent();
        protected virtual void InitializeComponent() { }

        /// <summary>载入样式表（res:// 地址，必须存在）</summary>
        public void LoadStyleFile(string url, bool append = false, bool isLiveName = false)
        {
            var css = ResourceManager.Text(url, false);
            if (!append) StyleSheets.Clear();
            StyleSheets.Add(url, css);
        }

        /// <summary>沿用另一控件的样式表</summary>
        public void LoadStyle(UIElement from) { if (from is Control c) foreach (var kv in c.StyleSheets) StyleSheets[kv.Key] = kv.Value; }

        /// <summary>已载入的样式表（地址 → 内容）</summary>
        public readonly Dictionary<string, string> StyleSheets = new();
    }

    public class ContentControl : Control { }

    public class Decorator : Control
    {
        public UIElement Child
        {
            get => GetValue<UIElement>();
            set
            {
                if (Child is UIElement old && old.Parent == this) Children.Remove(old);
                SetValue(value);
                if (value != null) Children.Add(value);
            }
        }
    }

    public class Border : Decorator
    {
        public float ShadowBlur { get => GetValue<float>(); set => SetValue(value); }
        public Color ShadowColor { get => GetValue<Color>(); set => SetValue(value); }
    }

    public class Panel : Control { }

    public class StackPanel : Panel
    {
        [PropertyMetadata(Orientation.Vertical)] public Orientation Orientation { get => GetValue<Orientation>(); set => SetValue(value); }
    }


    /// <summary>停靠面板：子元素按附加的 Dock 停靠，最后一个填充（不排版，只记下停靠方向）</summary>
    public class DockPanel : Panel
    {
        public static Attached<Dock> Dock = new(nameof(Dock), Controls.Dock.Left);
        [PropertyMetadata(true)] public bool LastChildFill { get => GetValue<bool>(); set => SetValue(value); }
    }

    public class WrapPanel : Panel
    {
        public Orientation Orientation { get => GetValue<Orientation>(); set => SetValue(value); }
    }

    public class Grid : Panel
    {
        public static Attached<int> RowIndex = new(nameof(RowIndex));
        public static Attached<int> ColumnIndex = new(nameof(ColumnIndex));
        public static Attached<int> RowSpan = new(nameof(RowSpan), 1);
        public static Attached<int> ColumnSpan = new(nameof(ColumnSpan), 1);
        public static Attached<int> ColumnIndexProperty => ColumnIndex;
        public Collection<RowDefinition> RowDefinitions { get; } = new();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new();
    }

    public enum GridResizeDirection { Auto, Columns, Rows }

    public class GridSplitter : Control
    {
        public GridResizeDirection ResizeDirection { get => GetValue<GridResizeDirection>(); set => SetValue(value); }
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => GetValue<ScrollBarVisibility>(); set => SetValue(value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => GetValue<ScrollBarVisibility>(); set => SetValue(value); }
        public float VerticalOffset { get => GetValue<float>(); set => SetValue(value); }
        public float VerticalMaximum { get => GetValue<float>(); set => SetValue(value); }
        /// <summary>
        /// Does nothing here and VerticalOffset stays as it was; in CPF it scrolls the content to
        /// its bottom.
        /// </summary>
        public void ScrollToEnd() { }
    }

    /// <summary>滚动视图的内容呈现器</summary>
    public class ScrollContentPresenter : Decorator
    {
        /// <summary>
        /// Never set, so it always reads 0 here, whereas CPF updates it as the view scrolls.
        /// </summary>
        public float VerticalOffset { get; private set; }
    }

    public class TextBlock : Control
    {
        public string Text { get => GetValue<string>(); set => SetValue(value); }
        public TextTrimming TextTrimming { get => GetValue<TextTrimming>(); set => SetValue(value); }
        public TextDecoration TextDecoration { get => GetValue<TextDecoration>(); set => SetValue(value); }
        public TextWrapping TextWrapping { get => GetValue<TextWrapping>(); set => SetValue(value); }
    }

    public enum TextTrimming { None, CharacterEllipsis, WordEllipsis }
    public enum TextWrapping { NoWrap, Wrap }

    public class Label : TextBlock { }

    public class Picture : Control
    {
        public object Source { get => GetValue(); set => SetValue(value); }
        public Stretch Stretch { get => GetValue<Stretch>(); set => SetValue(value); }
    }

    public class ButtonBase : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click { add => AddHandler(value); remove => RemoveHandler(value); }

        /// <summary>点击：引发 Click（ToggleButton 先切换 IsChecked）</summary>
        protected virtual void OnClicked(RoutedEventArgs e) => RaiseEvent(e, nameof(Click));
        public void PerformClick() { if (IsEnabled) OnClicked(new RoutedEventArgs(this)); }
    }

    public class Button : ButtonBase { }

    public class ToggleButton : ButtonBase
    {
        [TwoWay] public bool? IsChecked { get => GetValue<bool?>(); set => SetValue(value); }
        public event EventHandler<RoutedEventArgs> Checked { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<RoutedEventArgs> Unchecked { add => AddHandler(value); remove => RemoveHandler(value); }

        protected override void OnClicked(RoutedEventArgs e)
        {
            Toggle();
            base.OnClicked(e);
        }

        protected virtual void Toggle() => IsChecked = IsChecked != true;

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (propertyName == nameof(IsChecked))
                RaiseEvent(new RoutedEventArgs(this), (bool?)newValue == true ? nameof(Checked) : nameof(Unchecked));
        }
    }

    public class CheckBox : ToggleButton { }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get => GetValue<string>(); set => SetValue(value); }

        protected override void Toggle() => IsChecked = true;

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            // 同组互斥：IsGroup 的上级（或根）之内同 GroupName；没有 GroupName 时为同一父元素
            if (propertyName == nameof(IsChecked) && (bool?)newValue == true && Parent != null)
            {
                var scope = Parent;
                while (!scope.IsGroup && scope.Parent != null) scope = scope.Parent;
                foreach (var r in scope.Find<RadioButton>().ToArray())
                    if (r != this && r.GroupName == GroupName && (GroupName != null || r.Parent == Parent) && r.IsChecked == true) r.IsChecked = false;
            }
        }
    }

    /// <summary>标记：该属性对应一组单选按钮</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RadioButtonGroupAttribute : Attribute
    {
        public RadioButtonGroupAttribute(string groupName, bool inherits = false) { GroupName = groupName; }
        public string GroupName { get; }
    }

    public class TextBox : Control
    {
        [TwoWay, PropertyMetadata("")] public string Text { get => GetValue<string>(); set => SetValue(value); }
        public bool IsReadOnly { get => GetValue<bool>(); set => SetValue(value); }
        public char PasswordChar { get => GetValue<char>(); set => SetValue(value); }
        public bool AcceptsReturn { get => GetValue<bool>(); set => SetValue(value); }
        public TextWrapping TextWrapping { get => GetValue<TextWrapping>(); set => SetValue(value); }
        public ScrollBarVisibility VScrollBarVisibility { get => GetValue<ScrollBarVisibility>(); set => SetValue(value); }
        public ScrollBarVisibility HScrollBarVisibility { get => GetValue<ScrollBarVisibility>(); set => SetValue(value); }
        public bool WordWarp { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsAllowPasteImage { get => GetValue<bool>(); set => SetValue(value); }
        public Collection<Documents.DocumentStyle> Styles => Document.Styles;
        /// <summary>
        /// Empty here; CPF scrolls the text box to its last line.
        /// </summary>
        public void ScrollToEnd() { }
        public Documents.Document Document => document ??= new Documents.Document(this);
        /// <summary>文档视图元素（替身不生成，为 null）</summary>
        public UIElement TextBoxView => null;
        Documents.Document document;
        /// <summary>
        /// Selects nothing here; CPF selects the whole text, which following typed or pasted input
        /// then replaces.
        /// </summary>
        public void SelectAll() { }
        public void Clear() => Text = "";
    }

    public class ProgressBar : Control
    {
        public float Value { get => GetValue<float>(); set => SetValue(value); }
        [PropertyMetadata(100f)] public float Maximum { get => GetValue<float>(); set => SetValue(value); }
        public bool IsIndeterminate { get => GetValue<bool>(); set => SetValue(value); }
    }

    public class NumericUpDown : Control
    {
        [TwoWay] public double Value { get => GetValue<double>(); set => SetValue(value); }
        [PropertyMetadata(100.0)] public double Maximum { get => GetValue<double>(); set => SetValue(value); }
        [PropertyMetadata(1.0)] public double Increment { get => GetValue<double>(); set => SetValue(value); }
    }

    /// <summary>列表类控件：Items + ItemTemplate 生成元素（DataContext = 项）</summary>
    public class ItemsControl : Control
    {
        IList bound;
        readonly List<UIElement> generated = new();

        public IList Items
        {
            get => GetValue<IList>() ?? (Items = new Collection<object>());
            set => SetValue(value);
        }
        public string DisplayMemberPath { get => GetValue<string>(); set => SetValue(value); }
        public UIElementTemplate<UIElement> ItemTemplate { get => GetValue<UIElementTemplate<UIElement>>(); set => SetValue(value); }

        /// <summary>各项生成的元素（顺序同 Items）</summary>
        public IReadOnlyList<UIElement> ItemElements => generated;

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (propertyName == nameof(Items))
            {
                if (bound is INotifyCollectionChanged o) o.CollectionChanged -= ItemsChanged;
                bound = newValue as IList;
                if (bound is INotifyCollectionChanged n) n.CollectionChanged += ItemsChanged;
                Regenerate();
            }
            else if (propertyName == nameof(ItemTemplate) || propertyName == nameof(DisplayMemberPath)) Regenerate();
        }

        void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.MainThread.CheckAccess()) Regenerate(); else Dispatcher.MainThread.BeginInvoke(Regenerate);
        }

        protected virtual void Regenerate()
        {
            foreach (var g in generated) if (g.Parent == this) Children.Remove(g);
            generated.Clear();
            if (bound == null) return;
            foreach (var item in bound.Cast<object>().ToArray())
            {
                var e = CreateItemElement(item);
                generated.Add(e);
                Children.Add(e);
            }
            OnItemsRegenerated();
        }

        internal virtual void OnItemsRegenerated() { }

        protected virtual UIElement CreateItemElement(object item)
        {
            // 项本身是项容器（ListBoxItem/MenuItem/TabItem），或没有模板时，原样使用；其余元素（如 BaseApp）按模板生成一项
            if (item is UIElement u && (ItemTemplate == null || u is ListBoxItem || u is TabItem)) return u;
            var e = ItemTemplate?.CreateElement() ?? CreateDefaultItem();
            e.DataContext = item;
            if (ItemTemplate == null && e is ContentControl c)
                c.Content = string.IsNullOrEmpty(DisplayMemberPath) ? item?.ToString() : CpfObject.ReadProperty(item, DisplayMemberPath)?.ToString();
            return e;
        }

        protected virtual UIElement CreateDefaultItem() => new ListBoxItem();
    }

    public class ListBoxItem : ContentControl
    {
        public bool IsSelected { get => GetValue<bool>(); set => SetValue(value); }
    }

    /// <summary>可选择的列表：SelectedIndex / SelectedItem / SelectedValue 相互同步，序号变化时引发 SelectionChanged</summary>
    public class Selector : ItemsControl
    {
        bool syncing;
        [PropertyMetadata(-1)][TwoWay] public int SelectedIndex { get => GetValue<int>(); set => SetValue(value); }
        [TwoWay] public object SelectedItem { get => GetValue(); set => SetValue(value); }
        [TwoWay] public object SelectedValue { get => GetValue(); set => SetValue(value); }
        public string SelectedValuePath { get => GetValue<string>(); set => SetValue(value); }

        public event EventHandler<RoutedEventArgs> SelectionChanged { add => AddHandler(value); remove => RemoveHandler(value); }

        object ValueOf(object item) => item == null || string.IsNullOrEmpty(SelectedValuePath) ? item : CpfObject.ReadProperty(item, SelectedValuePath);

        int IndexOfValue(List<object> items, object v)
            => v == null ? -1 : items.FindIndex(i => Equals(ValueOf(i), v) || (v is string || ValueOf(i) is string) && Equals(ValueOf(i)?.ToString(), v.ToString()));

        /// <summary>按序号设定三者；keepValue 时不改 SelectedValue（值暂时不在项中）</summary>
        void Select(int index, bool keepValue)
        {
            var items = Items.Cast<object>().ToList();
            if (index >= items.Count) index = -1;
            var old = SelectedIndex;
            syncing = true;
            try
            {
                var item = index >= 0 ? items[index] : null;
                SelectedIndex = index;
                SelectedItem = item;
                if (!keepValue) SelectedValue = ValueOf(item);
                for (int i = 0; i < ItemElements.Count; i++)
                {
                    if (ItemElements[i] is ListBoxItem li) li.IsSelected = i == index;
                    else if (ItemElements[i] is TabItem ti) ti.IsSelected = i == index;
                }
            }
            finally { syncing = false; }
            if (old != index) RaiseEvent(new RoutedEventArgs(this), nameof(SelectionChanged));
        }

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (syncing) return;
            var items = Items.Cast<object>().ToList();
            if (propertyName == nameof(SelectedIndex)) Select((int)newValue, false);
            else if (propertyName == nameof(SelectedItem)) Select(items.IndexOf(newValue), false);
            else if (propertyName == nameof(SelectedValue)) { var i = IndexOfValue(items, newValue); Select(i, i < 0 && newValue != null); }
        }

        internal override void OnItemsRegenerated()
        {
            // 项变化后按当前值（或当前项）重新定位
            var items = Items.Cast<object>().ToList();
            if (SelectedValue != null) { var i = IndexOfValue(items, SelectedValue); Select(i, i < 0); }
            else Select(items.IndexOf(SelectedItem), false);
        }

        protected override UIElement CreateItemElement(object item)
        {
            var e = base.CreateItemElement(item);
            e.AddHandler(new EventHandler<MouseButtonEventArgs>((s, a) => SelectedItem = item), nameof(MouseDown));
            return e;
        }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// Stored but never read: Select marks just one item whatever the mode, while with Multiple
        /// or Extended CPF lets several items be selected at once.
        /// </summary>
        public SelectionMode SelectionMode { get => GetValue<SelectionMode>(); set => SetValue(value); }
        public Orientation Orientation { get => GetValue<Orientation>(); set => SetValue(value); }
    }

    public enum SelectionMode { Single, Multiple, Extended, Toggle }
    public enum DataGridSelectionMode { Single, Extended }
    public enum DataGridSelectionUnit { Cell, FullRow, CellOrRowHeader }

    public class ComboBox : Selector
    {
        public bool IsDropDownOpen { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsEditable { get => GetValue<bool>(); set => SetValue(value); }
        public string Placeholder { get => GetValue<string>(); set => SetValue(value); }
    }

    public class TabItem : ContentControl
    {
        public object Header { get => GetValue(); set => SetValue(value); }
        public bool IsSelected { get => GetValue<bool>(); set => SetValue(value); }
    }

    public class TabControl : Selector
    {
        public Dock TabStripPlacement { get => GetValue<Dock>(); set => SetValue(value); }
        public new TabItem SelectedItem { get => base.SelectedItem as TabItem; set => base.SelectedItem = value; }
        internal override void OnItemsRegenerated()
        {
            base.OnItemsRegenerated();
            if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        }
    }

    public class MenuItem : ListBoxItem
    {
        public object Header { get => GetValue(); set => SetValue(value); }
        public IList Items { get => GetValue<IList>() ?? (Items = new Collection<object>()); set => SetValue(value); }
        public event EventHandler<RoutedEventArgs> Click { add => AddHandler(value); remove => RemoveHandler(value); }
    }

    public enum PlacementMode { Absolute, Mouse, Margin, Padding, Top, Bottom, Left, Right }

    public class ContextMenu : ItemsControl
    {
        public PlacementMode Placement { get => GetValue<PlacementMode>(); set => SetValue(value); }
        public UIElement PlacementTarget { get => GetValue<UIElement>(); set => SetValue(value); }
        public bool IsOpen { get => GetValue<bool>(); set => SetValue(value); }
    }

    public class Popup : ContentControl
    {
        public UIElement PlacementTarget { get => GetValue<UIElement>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool CanActivate { get => GetValue<bool>(); set => SetValue(value); }
        public PlacementMode Placement { get => GetValue<PlacementMode>(); set => SetValue(value); }
        public bool IsOpen { get; private set; }
        /// <summary>打开着的弹出层（测试读取）</summary>
        public static List<Popup> Popups { get; } = new();
        /// <summary>
        /// Opens without positioning, since Placement and PlacementTarget are not read here; CPF
        /// places the popup relative to its target.
        /// </summary>
        public void Show() { IsOpen = true; if (!Popups.Contains(this)) Popups.Add(this); Initialize(); }
        public void Hide() { IsOpen = false; Popups.Remove(this); }
    }

    // ---- DataGrid ----
    public class DataGridBinding
    {
        public DataGridBinding(string path, BindingMode mode = BindingMode.OneWay) { Path = path; Mode = mode; }
        public string Path { get; }
        public BindingMode Mode { get; }
    }

    public abstract class DataGridColumn : CpfObject
    {
        public object Header { get => GetValue(); set => SetValue(value); }
        public GridLength Width { get => GetValue<GridLength>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool CanUserSort { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsReadOnly { get => GetValue<bool>(); set => SetValue(value); }
        public DataGridBinding Binding { get => GetValue<DataGridBinding>(); set => SetValue(value); }
        internal abstract UIElement CreateCell(object item);
    }

    public class DataGridTextColumn : DataGridColumn
    {
        internal override UIElement CreateCell(object item)
        {
            var t = new TextBlock();
            // Cells are plain text with a one-way binding whatever Binding.Mode and IsReadOnly
            // say; in CPF a text column with a two-way binding can be edited and writes the value
            // back to the item.
            if (Binding != null) t.Bindings.Add(nameof(TextBlock.Text), Binding.Path, null, BindingMode.OneWay);
            return t;
        }
    }

    public class DataGridTemplateColumn : DataGridColumn
    {
        public UIElementTemplate<DataGridCellTemplate> CellTemplate { get => GetValue<UIElementTemplate<DataGridCellTemplate>>(); set => SetValue(value); }
        internal override UIElement CreateCell(object item) => CellTemplate?.CreateElement() ?? new DataGridCellTemplate();
    }

    public class DataGridCellTemplate : Control
    {
        public DataGridColumn Column { get; internal set; }
        public DataGridCell Cell { get; internal set; }
    }

    public class DataGridCell : ContentControl
    {
        public DataGridColumn Column { get; internal set; }
    }

    public class DataGridRow : Control
    {
        public bool IsSelected { get => GetValue<bool>(); set => SetValue(value); }
    }

    public class DataGrid : Selector
    {
        public Collection<DataGridColumn> Columns { get; } = new();
        /// <summary>
        /// Ignored here: only columns added to Columns produce cells, so with an empty Columns each
        /// row has no cells; CPF builds columns from the item's properties when this is true.
        /// </summary>
        public bool AutoGenerateColumns { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsReadOnly { get => GetValue<bool>(); set => SetValue(value); }
        public DataGridSelectionMode SelectionMode { get => GetValue<DataGridSelectionMode>(); set => SetValue(value); }
        public DataGridSelectionUnit SelectionUnit { get => GetValue<DataGridSelectionUnit>(); set => SetValue(value); }
        public int AlternationCount { get => GetValue<int>(); set => SetValue(value); }

        public DataGrid() { Columns.CollectionChanged += (s, e) => Regenerate(); }

        /// <summary>每项一行：DataGridRow（DataContext = 项）里每列一个单元格</summary>
        protected override UIElement CreateItemElement(object item)
        {
            var row = new DataGridRow { DataContext = item };
            foreach (var col in Columns)
            {
                var cell = new DataGridCell { Column = col };
                var content = col.CreateCell(item);
                if (content is DataGridCellTemplate t) { t.Column = col; t.Cell = cell; }
                cell.Content = content;
                row.Children.Add(cell);
            }
            row.AddHandler(new EventHandler<MouseButtonEventArgs>((s, a) => SelectedItem = item), nameof(MouseDown));
            return row;
        }
    }

    // ---- 窗口 ----
    /// <summary>窗口的平台实现：激活即把隐藏的窗口重新显示</summary>
    public class WindowImpl
    {
        readonly Window window;
        internal WindowImpl(Window window) { this.window = window; }
        public void Activate() { if (window.Visibility != Visibility.Visible) window.Show(); }
    }

    public class Window : Control
    {
        WindowImpl viewImpl;
        public WindowImpl ViewImpl => viewImpl ??= new WindowImpl(this);
        static readonly List<Window> windows = new();
        TaskCompletionSource<object> dialog;

        /// <summary>已显示且未关闭的窗口</summary>
        public static IReadOnlyList<Window> Windows { get { lock (windows) return windows.ToList(); } }

        public Window() { Visibility = Visibility.Collapsed; }

        public string Title { get => GetValue<string>(); set => SetValue(value); }
        public Image Icon { get => GetValue<Image>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool CanResize { get => GetValue<bool>(); set => SetValue(value); }
        public WindowState WindowState { get => GetValue<WindowState>(); set => SetValue(value); }
        public object DialogResult { get => GetValue(); set => SetValue(value); }
        public bool TopMost { get => GetValue<bool>(); set => SetValue(value); }
        public Window Owner { get; set; }
        public Screen Screen { get; } = new();
        /// <summary>
        /// Fixed at 1 here; in CPF it is the display's scaling factor, such as 1.5 at 150 percent,
        /// so pixel sizes worked out from it differ on scaled displays.
        /// </summary>
        public float RenderScaling => 1;
        public bool IsClosed { get; private set; }

        public event EventHandler Closed;
        public event EventHandler<ClosingEventArgs> Closing;

        public void Show()
        {
            if (IsClosed) throw new InvalidOperationException("窗口已关闭");
            lock (windows) if (!windows.Contains(this)) windows.Add(this);
            Visibility = Visibility.Visible;
            Initialize();
        }

        /// <summary>
        /// The owner is only recorded here and stays usable; a CPF modal dialog blocks input to its
        /// owner until the dialog closes.
        /// </summary>
        public Task<object> ShowDialog(Window owner = null)
        {
            Owner = owner;
            dialog = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Show();
            return dialog.Task;
        }

        /// <summary>显示为对话框并等到关闭（UI 循环在跑时期间继续处理队列）</summary>
        public object ShowDialogSync(Window owner = null)
        {
            var t = ShowDialog(owner);
            Dispatcher.MainThread.RunUntil(() => t.IsCompleted);
            return t.Result;
        }

        public void Hide() => Visibility = Visibility.Collapsed;
        /// <summary>
        /// Does nothing here; in CPF, called from a mouse-down handler, it lets the user drag the
        /// window with the pointer.
        /// </summary>
        public void DragMove() { }

        public void Close()
        {
            if (IsClosed) return;
            var e = new ClosingEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            IsClosed = true;
            Visibility = Visibility.Collapsed;
            lock (windows) windows.Remove(this);
            OnClosed(EventArgs.Empty);
            dialog?.TrySetResult(DialogResult);
            Dispatcher.MainThread.Wake();
        }

        protected virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);
    }

    public class Screen
    {
        /// <summary>
        /// Fixed to a 1920 by 1080 area at the origin here; CPF reports the bounds of the monitor
        /// the window is on.
        /// </summary>
        public Rect Bounds { get; } = new(0, 0, 1920, 1080);
    }

    public class ClosingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>窗体外框：标题栏与内容</summary>
    public class WindowFrame : ContentControl
    {
        public WindowFrame(Window window, UIElement content) { Window = window; Content = content; }
        public Window Window { get; }
        [PropertyMetadata(true)] public bool MaximizeBox { get => GetValue<bool>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool MinimizeBox { get => GetValue<bool>(); set => SetValue(value); }
        public float ShadowBlur { get => GetValue<float>(); set => SetValue(value); }
    }

    /// <summary>消息框：一个带“确定”“取消”按钮的对话框窗口；确定为 true，取消或关闭为 null</summary>
    public static class MessageBox
    {
        public static Task<object> Show(string message, string title = null, Window owner = null)
        {
            var w = new Window { Title = title, Name = "MessageBox", Owner = owner };
            Button ok = new Button { Name = "ok", Content = "确定" }, cancel = new Button { Name = "cancel", Content = "取消" };
            ok.Click += (s, e) => { w.DialogResult = true; w.Close(); };
            cancel.Click += (s, e) => w.Close();
            w.Children.Add(new StackPanel { Children = { new TextBlock { Text = message }, ok, cancel } });
            return w.ShowDialog();
        }
    }

    public class NotifyIcon : CpfObject
    {
        public string Text { get => GetValue<string>(); set => SetValue(value); }
        public Image Icon { get => GetValue<Image>(); set => SetValue(value); }
        public bool Visible { get => GetValue<bool>(); set => SetValue(value); }
        public ContextMenu ContextMenu { get => GetValue<ContextMenu>(); set => SetValue(value); }
        /// <summary>
        /// Neither event is ever raised and nothing is placed in the system tray here; in CPF they
        /// fire when the user clicks or double-clicks the tray icon.
        /// </summary>
        public event EventHandler DoubleClick;
        public event EventHandler Click;
    }

    public class FileDialogFilter
    {
        public string Name { get; set; }
        public string Extensions { get; set; }
    }

    /// <summary>文件对话框：没有界面，返回预先设定的 Result（测试可设置）</summary>
    public class SaveFileDialog
    {
        public static string NextResult;
        public string Title { get; set; }
        public string InitialFileName { get; set; }
        public string Directory { get; set; }
        public List<FileDialogFilter> Filters { get; set; } = new();
        public Task<string> ShowAsync(Window parent) { var r = NextResult; NextResult = null; return Task.FromResult(r); }
    }

    public class OpenFileDialog
    {
        public static string[] NextResult;
        public string Title { get; set; }
        public bool AllowMultiple { get; set; }
        public List<FileDialogFilter> Filters { get; set; } = new();
        public Task<string[]> ShowAsync(Window parent) { var r = NextResult; NextResult = null; return Task.FromResult(r); }
    }
}
