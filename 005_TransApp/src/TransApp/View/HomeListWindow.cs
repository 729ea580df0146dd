/*
 * Shows a notice window that renders Markdown text as HTML in an embedded browser, with a confirm
 * button that closes it. The constructor stores the text, InitializeComponent builds the controls
 * including a browser named "webBrowser", and OnInitialized finds that browser by name and loads
 * the converted HTML into it.
 */
using CPF.Controls;
using CPF.CefGlue;
using Markdig;
using System;
using TransApp.Core;

namespace TransApp.View
{
    class HomeListWindow : Window
    {
        protected MyWebBrowser webBrowser;

        public string PromotionNotice { get { return (string)GetValue("PromotionNotice"); } set { SetValue(value, "PromotionNotice"); } }

        public HomeListWindow(string content)
        {
            this.PromotionNotice = content;
        }
        protected override async void InitializeComponent()
        {
            DataContext = CommandContext = this;
            LoadStyleFile("res://TransApp/View/MainWindow.light.css");
            Title = "公告";


            #region 实现窗体无边框
            "#ACACAC".BrushConverter();
            "255,255,255,40".BrushConverter();
            #endregion
            Width = 800;
            Height = 600f; //窗体的高度
            CornerRadius = "3,3,3,3";

            // 构建整个主面板
            var mainPanel = new CPF.Controls.Panel
            {
                Width = "100%",
                Height = "100%",
            };
            var scrollViewer = new ScrollViewer
            {
                VerticalOffset = 80,
                Width = "100%",
                MarginTop = 0,
                MarginBottom = 40,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Content = new MyWebBrowser
                {
                    ID = "HomeListWindow",
                    Name = "webBrowser",
                    PresenterFor = this,
                    Width = "100%",
                    Height = "100%",
                },
            };
            var button = new Button
            {
                MarginBottom = 10.1f,
                MarginRight = 21.1f,
                Classes = "primary",
                Content = "确认",
                Width = 53.5f,
                Height = 25.9f,
            };
            button.OnClick(delegate
            {
                this.Close();
            });
            mainPanel.Children.Add(scrollViewer);
            mainPanel.Children.Add(button);
            // 添加到控件树并处理无边框
            Children.Add(new WindowFrame(this, mainPanel)
            {
                ShadowBlur = 1,
            });
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The lookup depends on the Name "webBrowser" given in InitializeComponent.
            webBrowser = this.FindPresenterByName<MyWebBrowser>("webBrowser");
            // A null notice leaves the browser blank.
            if (this.PromotionNotice != null)
            {
                // DisableHtml keeps raw HTML in the notice from being passed through as HTML.
                var pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();
                var outhtml = Markdown.ToHtml(this.PromotionNotice, pipeline);
                LoadHtmlBase64(outhtml);
            }
        }

        private void LoadHtmlBase64(string html)
        {
            // Base64 over UTF-8 bytes keeps non-ASCII text and characters such as # or % intact
            // inside the data URL.
            string base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html ?? string.Empty));
            string dataUrl = "data:text/html;charset=utf-8;base64," + base64;
            webBrowser.Url = dataUrl;
        }
    }
}
