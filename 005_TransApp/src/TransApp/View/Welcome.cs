/*
 * Builds all three login-window pages up front and shows one at a time: each panel's Visibility is
 * bound to the Page string, and links or a successful registration only assign Page. Buttons call
 * async WelcomeVM methods taken from CommandContext, and only a successful sign-in raises the
 * routed Click event to the host.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Controls;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// 登录窗体的内容（WelcomeVM）：邮箱登录（记住密码、自动登录、已保存的账号）、邮箱验证码注册、找回密码；
    /// 登录成功后引发 Click
    /// </summary>
    public class Welcome : Control
    {
        public event EventHandler<RoutedEventArgs> Click { add => AddHandler(value); remove => RemoveHandler(value); }

        /// <summary>当前页：signIn / signUp / reset</summary>
        [PropertyMetadata("signIn")]
        public string Page { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// Null until a WelcomeVM is set as CommandContext; the button handlers assume one is
        /// present.
        /// </summary>
        WelcomeVM VM => CommandContext as WelcomeVM;

        protected override void InitializeComponent()
        {
            Width = 360;
            Height = 460;
            MarginTop = 190;
            Children.Add(PagePanel("signIn",
                new TextBlock { Text = "邮箱登录", FontSize = 20 },
                Input("userName", "请输入邮箱", nameof(WelcomeVM.UserName)),
                new ListBox
                {
                    Name = "savedUsers",
                    Width = 240,
                    ItemTemplate = typeof(SavedUserItem),
                    Bindings = { { nameof(ListBox.Items), nameof(WelcomeVM.UserNameList) } },
                    Commands = { { nameof(ListBox.SelectionChanged), (s, e) => VM.UserName = ((s as ListBox).SelectedItem as WelcomeItemVM)?.UserName ?? VM.UserName } }
                },
                Input("password", "请输入密码", nameof(WelcomeVM.Password), true),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new CheckBox { Name = "rememberPassword", Content = "记住密码", Bindings = { { nameof(CheckBox.IsChecked), nameof(WelcomeVM.RememberPassword) } } },
                        new CheckBox
                        {
                            Name = "autoLogin",
                            Content = "自动登录",
                            MarginLeft = 20,
                            Bindings = { { nameof(CheckBox.IsChecked), nameof(WelcomeVM.AutoLogin) } },
                            Commands = { { nameof(MouseDown), nameof(WelcomeVM.selectEdRememberPassword) } }
                        }
                    }
                },
                new CheckBox { Name = "agree", Content = "我已阅读并同意《用户协议》", Bindings = { { nameof(CheckBox.IsChecked), nameof(WelcomeVM.IsCheckedAgree) } } },
                Action("signIn", "登录", async () =>
                {
                    if (await VM.SignIn())
                        RaiseEvent(new RoutedEventArgs(this), nameof(Click));
                }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { Link("toSignUp", "注册账号", "signUp"), Link("toReset", "忘记密码", "reset") }
                }));

            Children.Add(PagePanel("signUp",
                new TextBlock { Text = "邮箱注册", FontSize = 20 },
                Input("resUserName", "请输入邮箱", nameof(WelcomeVM.ResUserName)),
                Input("resPassword", "请输入密码（至少6个字符）", nameof(WelcomeVM.ResPassword), true),
                Input("resPassword2", "请再次输入密码", nameof(WelcomeVM.ResPassword2), true),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Input("resCode", "请输入验证码", nameof(WelcomeVM.ResCode)),
                        Action("sendCode", "获取验证码", async () =>
                        {
                            if (VM.EmailSignUpCheck() && (await VM.EmailSignUp() || await VM.SignInWithOtp()))
                                await MessageBox.Show(T.L("Welcome", "验证码已发送到邮箱"), T.L("Welcome", "提示"));
                        })
                    }
                },
                new CheckBox { Name = "resAgree", Content = "我已阅读并同意《用户协议》", Bindings = { { nameof(CheckBox.IsChecked), nameof(WelcomeVM.ResIsCheckedAgree) } } },
                Action("signUp", "注册", async () =>
                {
                    if (VM.EmailSignUpCheck() && await VM.EmailVerifyOTP())
                    {
                        //注册成功，回到登录页
                        VM.UserName = VM.ResUserName;
                        VM.Password = VM.ResPassword;
                        VM.IsCheckedAgree = true;
                        Page = "signIn";
                    }
                }),
                Link("backFromSignUp", "返回登录", "signIn")));

            Children.Add(PagePanel("reset",
                new TextBlock { Text = "找回密码", FontSize = 20 },
                Input("forGetUserName", "请输入邮箱", nameof(WelcomeVM.ForGetUserName)),
                Action("reset", "发送重置邮件", async () =>
                {
                    if (await VM.ResetPasswordForEmail())
                        await MessageBox.Show(T.L("Welcome", "重置密码的邮件已发送"), T.L("Welcome", "提示"));
                }),
                Link("backFromReset", "返回登录", "signIn")));
        }

        /// <summary>
        /// The binding source is this control, not the DataContext, so page switching works
        /// whatever view model is attached; every child's MarginTop is overwritten with 12.
        /// </summary>
        StackPanel PagePanel(string page, params UIElement[] children)
        {
            var panel = new StackPanel
            {
                Name = page + "Page",
                Width = "100%",
                Bindings = { { nameof(Visibility), nameof(Page), this, BindingMode.OneWay, (string p) => p == page ? Visibility.Visible : Visibility.Collapsed } }
            };
            foreach (var child in children)
            {
                child.MarginTop = 12;
                panel.Children.Add(child);
            }
            return panel;
        }

        static ElTextBox Input(string name, string placeholder, string path, bool password = false) => new ElTextBox
        {
            Name = name,
            Classes = "single,el-textbox",
            Placeholder = placeholder,
            Width = 240,
            Height = 34,
            PasswordChar = password ? '*' : '\0',
            Bindings = { { nameof(TextBox.Text), path, null, BindingMode.TwoWay } }
        };

        static ElButton Action(string name, string content, System.Func<System.Threading.Tasks.Task> action)
        {
            var button = new ElButton { Name = name, Content = content, Classes = "primary", IconPostion = IconPostion.None, Width = 240, Height = 36 };
            // Awaiting inside the handler lets each flow check one VM result before starting the
            // next call.
            button.Click += async (s, e) => await action();
            return button;
        }

        TextBlock Link(string name, string text, string page) => new TextBlock
        {
            Name = name,
            Text = text,
            MarginRight = 20,
            Foreground = "#409EFF",
            Cursor = Cursors.Hand,
            Commands = { { nameof(MouseDown), (s, e) => Page = page } }
        };

        /// <summary>已保存的账号：账号、最近登录时间与删除（×）</summary>
        class SavedUserItem : ListBoxItem
        {
            /// <summary>
            /// The × passes both its sender and the event arguments as parameters to
            /// WelcomeVM.RemoveUserItem.
            /// </summary>
            protected override void InitializeComponent()
            {
                Children.Add(new Panel
                {
                    Width = "100%",
                    Children =
                    {
                        new TextBlock { Bindings = { { nameof(TextBlock.Text), nameof(WelcomeItemVM.UserName) } } },
                        new TextBlock { MarginLeft = 160, Foreground = "#909399", FontSize = 11, Bindings = { { nameof(TextBlock.Text), nameof(WelcomeItemVM.LastUpdateTime) } } },
                        new TextBlock
                        {
                            Name = "remove",
                            Text = "×",
                            MarginRight = 4,
                            Commands = { { nameof(MouseDown), nameof(WelcomeVM.RemoveUserItem), null, CommandParameter.EventSender, CommandParameter.EventArgs } }
                        }
                    }
                });
            }
        }
    }
}
