/*
 * Pages a list of TotalItems records. The two buttons call GoTo with CurrentPage plus or minus
 * one. GoTo moves only within 1..PageCount, then raises PageChanged with the new page and the page
 * size. PageCount and PageText recompute whenever the properties named in their Computed
 * attributes change, and PageText feeds the page label. When TotalItems shrinks, CurrentPage is
 * pulled back to the last page directly, without raising PageChanged.
 */
using CPF;
using CPF.Controls;
using System;

namespace TransApp.View
{
    /// <summary>
    /// 分页：TotalItems 条记录按 PageSize 分页，翻页时引发 PageChanged（page 从 1 开始）
    /// </summary>
    public class PageControl : Control
    {
        public event EventHandler<PageChangedEventArgs> PageChanged { add => AddHandler(value); remove => RemoveHandler(value); }

        public int TotalItems { get => GetValue<int>(); set => SetValue(value); }

        [PropertyMetadata(10)]
        public int PageSize { get => GetValue<int>(); set => SetValue(value); }

        [PropertyMetadata(1)]
        public int CurrentPage { get => GetValue<int>(); set => SetValue(value); }

        [Computed(nameof(TotalItems), nameof(PageSize))]
        public int PageCount => Math.Max(1, (TotalItems + PageSize - 1) / PageSize);

        [Computed(nameof(CurrentPage), nameof(TotalItems), nameof(PageSize))]
        public string PageText => $"{CurrentPage} / {PageCount}";

        protected override void InitializeComponent()
        {
            Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Name = "total", Bindings = { { nameof(TextBlock.Text), nameof(TotalItems), this, BindingMode.OneWay, (int n) => T.L("PageControl", "共") + n + T.L("PageControl", "条") } } },
                    NewButton("prev", "上一页", -1),
                    new TextBlock { Name = "page", MarginLeft = 8, Bindings = { { nameof(TextBlock.Text), nameof(PageText), this } } },
                    NewButton("next", "下一页", 1)
                }
            });
        }

        Button NewButton(string name, string content, int step)
        {
            var button = new Button { Name = name, Content = content, MarginLeft = 8 };
            button.Click += (s, e) => GoTo(CurrentPage + step);
            return button;
        }

        /// <summary>翻到第 page 页（超出范围时不动）</summary>
        public void GoTo(int page)
        {
            if (page < 1 || page > PageCount || page == CurrentPage)
                return;
            CurrentPage = page;
            RaiseEvent(new PageChangedEventArgs(page, PageSize), nameof(PageChanged));
        }

        [PropertyChanged(nameof(TotalItems))]
        void OnTotalItemsChanged(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            // For example, on page 3, if TotalItems drops from 25 to 15, PageCount becomes 2 and
            // the page moves to 2.
            if (CurrentPage > PageCount)
                CurrentPage = PageCount;
        }
    }

    public class PageChangedEventArgs : RoutedEventArgs
    {
        public PageChangedEventArgs(int page, int pagesize)
        {
            this.page = page;
            this.pagesize = pagesize;
        }

        public int page { get; }
        public int pagesize { get; }
    }
}
