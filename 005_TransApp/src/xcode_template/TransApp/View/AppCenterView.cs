/*
 * Hosts every chat-account page of the main window, lets the user filter, select, reorder, rename,
 * sleep and delete accounts, and drives a compose box that turns typed or spoken text into a
 * translated reply. AppList holds one BaseApp page per account, and AppListHeader holds the subset
 * in the current category, which both list boxes show. Choosing an account sets CurrentApp and
 * CurrentAppVM, and those feed aITransVM and the translation options. Typing runs TransMsg and
 * incoming messages run OnUserReciveMsg; both leave translated text in send.Tag and raise
 * IsSendMode, so the next Enter sends it. StartBackgroundThread loops forever to refresh the
 * session, the realtime socket and the unread counts.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using Markdig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pv;
using Supabase;
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TransApp.Controls;
using TransApp.Controls.MessageBox;
using TransApp.Core;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Service.impl;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    class AppCenterView: Control
    {
        /// <summary>
        /// Built in the constructor from the resolved Supabase client; EnsureSessionValid uses it
        /// to sign in again with the stored credentials.
        /// </summary>
        private IAuthService authService;
        /// <summary>
        /// Stores one history record per translation attempt, including attempts whose request
        /// threw.
        /// </summary>
        private ITranslateService translateService = new TranslateService();
        /// <summary>
        /// Shared translation-option view model. The option selects bind to it two-way, and its ID
        /// and CurrentContact are rewritten whenever the account or contact changes.
        /// </summary>
        private AITransVM aITransVM = IocUtil.Instance.Resolve<AITransVM>();
        private OpenAiChatVM openAiChatVM = IocUtil.Instance.Resolve<OpenAiChatVM>();
        /// <summary>
        /// Realtime socket. StartBackgroundThread connects or reconnects it on each pass and
        /// mirrors its connection events into Globals.Instance.IsConnected.
        /// </summary>
        private WebSocketClient client = new WebSocketClient();
        private Client supabase = IocUtil.Instance.Resolve<Client>();
        /// <summary>
        /// Cancellation source of the recording session in progress, or null once that session has
        /// been disposed. Releasing the talk button or losing its focus cancels it, and so does
        /// StopAudio.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Created on the first call to ShowVoicePopup and reused afterwards; AudioMsg hides it
        /// once recognition has finished.
        /// </summary>
        private Popup voicePopup;
        /// <summary>
        /// System prompt for suggested replies. OnUserReciveMsg replaces {{lang}} with the send
        /// language, {{langTarget}} with aITransVM.LangTarget and {{ReplyTone}} with the chosen
        /// tone. The reply must come back as two fenced blocks labelled with those two languages,
        /// because StreamParserUtil splits the answer on those labels.
        /// </summary>
        readonly static string prompt = "以下是我和我的朋友进行的聊天内容,我希望你能帮我想一个最合适的回复,尽量口语化并自然,回复内容为{{lang}}，并翻译为{{langTarget}},不要添加无关内容，按照示例格式直接把翻译的结果放入代码块回复即可\n- 示例：\n\n```[{{lang}}]\n{回复结果}\n```\n```[{{langTarget}}]\n{翻译结果}\n```\n\n-给出的回复严格遵循这些规则:\n- 回复的语气应该尽可能友好\n- 回复时仔细考虑上下文内容,注意标点符号和语法,不要偏离主题\n- 回复的语气设定为{{ReplyTone}}";
        /// <summary>
        /// User message that wraps the received chat text between the &lt;&gt; and &lt;/&gt;
        /// markers; {{input}} takes the text, and {{lang}} and {{langTarget}} take the same two
        /// languages as the system prompt.
        /// </summary>
        readonly static string prompt2 = "下面<>和</>内是我和我朋友的聊天内容\n<>\n{{input}}\n</>\n接下来给我{{lang}}的回复结果和{{langTarget}}的翻译结果";
        /// <summary>
        /// Both collections are created here so the bindings and StartBackgroundThread never see a
        /// null list; the pages themselves are added later by TabControlItems.
        /// </summary>
        public AppCenterView()
        {
            var serviceProvider = IocUtil.Instance.Resolve<Supabase.Client>();
            authService = new AuthService(serviceProvider);
            AppList = new Collection<BaseApp>();
            AppListHeader = new Collection<BaseApp>();
        }

        /// <summary>
        /// Every account page created by this view, across all categories. The background loop, the
        /// event handlers and Close go through this list, and each page's DataContext is its
        /// BaseAppVM.
        /// </summary>
        public Collection<BaseApp> AppList
        {
            get { return GetValue<Collection<BaseApp>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The accounts of the selected category, in the order the lists show them. It is rebuilt
        /// from AppList whenever CurrentAppType changes, after a reorder, and when an account is
        /// added or deleted.
        /// </summary>
        public Collection<BaseApp> AppListHeader
        {
            get { return GetValue<Collection<BaseApp>>(); }
            set { SetValue(value); }
        }



        /// <summary>
        /// The selected category. It is either a single app type (IsGroup false, matched on
        /// AppType) or a named group (IsGroup true, matched on AppGroup against AppName). Changing
        /// it runs InitTabControlItems.
        /// </summary>
        public AppItemVM CurrentAppType
        {
            get { return GetValue<AppItemVM>(); }
            set { SetValue(value); }
        }


        /// <summary>
        /// The page currently shown in the content panel. Code that changes it also collapses the
        /// previous page, so only one page is visible at a time.
        /// </summary>
        public BaseApp CurrentApp
        {
            get { return GetValue<BaseApp>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// True while send.Tag holds translated text waiting to be sent. It switches the send
        /// button caption and colour, and editing the input box resets it to false.
        /// </summary>
        [PropertyMetadata(false)]
        public bool IsSendMode
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Moves the handlers from the old view model to the new one, so that only the visible
        /// account's contact changes and incoming messages reach this view. The new account's ID
        /// and contact are copied into aITransVM, and send mode is dropped so text translated for
        /// the previous account cannot be sent to this one.
        /// </summary>
        public BaseAppVM CurrentAppVM
        {
            get { return GetValue<BaseAppVM>(); }
            set
            {
                // Detaching before SetValue matters: once the value has changed, the getter no
                // longer returns the old view model, and its handlers would stay attached.
                if (CurrentAppVM != null)
                {
                    CurrentAppVM.PropertyChanged -= CurrentAppVM_PropertyChanged;
                    CurrentAppVM.UserReciveMsg -= OnUserReciveMsg;
                }
                SetValue(value);
                if (value != null)
                {
                    aITransVM.ID = value.ID;
                    aITransVM.CurrentContact = value.CurrentContact;
                    value.PropertyChanged += CurrentAppVM_PropertyChanged;
                    value.UserReciveMsg += OnUserReciveMsg;
                    if (CurrentContact != value.CurrentContact)
                    {
                        CurrentContact = value.CurrentContact;
                    }
                    IsSendMode = false;
                    UpdateTranslateSettingSource();
                }
                else
                {
                    // With no account selected the contact is cleared, so
                    // UpdateTranslateSettingSource falls back to the global-setting label.
                    CurrentContact = null;
                    UpdateTranslateSettingSource();
                }
            }
        }

        /// <summary>
        /// Builds a suggested reply to a received message and puts it in the compose box. The work
        /// is marshalled through Invoke because the model call, the input box and the buttons are
        /// all touched in it.
        /// </summary>
        private void OnUserReciveMsg(object sender, UserReciveMsgEventArgs e)
        {
            // Taken before Invoke so that ElapsedMilliseconds includes the wait for the UI thread
            // as well as the model call.
            var startTime = DateTime.Now;
            Invoke(async () =>
            {
                string textContent = e.Text; // 获取收到的消息文本

                Picture loading = FindPresenterByName<Picture>("waiting");
                Button send = FindPresenterByName<Button>("send");
                // The send button is only hidden when the loading picture was found; the restore
                // near the end checks the same condition, so the two buttons always swap back
                // together.
                if (loading != null)
                {
                    loading.Visibility = Visibility.Visible;
                    send.Visibility = Visibility.Collapsed;
                }
                List<message> messages = new List<message>();

                // Each placeholder is replaced by plain string substitution. If, for example,
                // SendLangTarget is "en" and LangTarget is "zh", every {{lang}} becomes "en" and
                // every {{langTarget}} becomes "zh", and the code blocks the model returns are
                // expected to carry those same labels.
                messages.Add(new message
                {
                    role = "system",
                    content = prompt.Replace("{{lang}}", CurrentAppVM.SendLangTarget).Replace("{{langTarget}}", aITransVM.LangTarget).Replace("{{ReplyTone}}", aITransVM.ReplyTone)
                });
                messages.Add(new message
                {
                    role = "user",
                    content = prompt2.Replace("{{lang}}", CurrentAppVM.SendLangTarget).Replace("{{langTarget}}", aITransVM.LangTarget).Replace("{{input}}", textContent)
                });
                // Captured once, so the history record names the model that was actually asked
                // even if the selection changes during the await.
                var model = aITransVM.Model;
                var translateHistoryAdd = new TranslateHistoryListModel
                {
                    ID = IdGeneratorUtil.NextId().ToString(),
                    AppId = CurrentApp.ID,
                    AppType = enumAppType.WhatsApp.ToString(),
                    AppName = CurrentApp.AppName,
                    ConversationId = CurrentContact,
                    IsGroup = false,
                    IsSentByMe = true,
                    LangTarget = CurrentAppVM.SendLangTarget,
                    Lang = aITransVM.LangTarget
                };
                StringBuilder sb = new StringBuilder();
                // A failed request leaves sb empty. The parser then yields nothing, sendtext stays
                // null and later falls back to the input text, and the record is still saved with
                // Succeeded set to false.
                try
                {
                    var response = await openAiChatVM.CompletionJson(messages, model, CurrentApp.AppType, CurrentAppVM.SendLangTarget);
                    sb.Append(response);
                }
                catch (Exception)
                {
                    translateHistoryAdd.Succeeded = false;
                }

                var parser = new StreamParserUtil();
                string sendtext = null;
                // Each parsed block is matched by its label with spaces removed, so a label of "zh
                // CN" is compared as "zhCN". The block in the user's language goes into the input
                // box for reading, and the block in the contact's language becomes the text to
                // send. A block whose label matches neither is ignored.
                foreach (var item in parser.Parse(sb.ToString()))
                {
                    string language = item.label;
                    string output = item.content;
                    var tag = language.Replace(" ", "");
                    if (tag == aITransVM.LangTarget)
                    {
                        msgInput.Text = output;
                    }
                    if (tag == CurrentAppVM.SendLangTarget)
                    {
                        sendtext = output;
                    }
                }
                // Message and hash are read back from the input box, so they hold the
                // user-language block when one was parsed, or whatever text the box already held
                // when none was.
                translateHistoryAdd.Message = msgInput.Text;
                var messageHash = Globals.Instance.GenerateHash(CurrentAppVM.SendLangTarget + msgInput.Text);

                translateHistoryAdd.TranslatedText = sendtext;
                translateHistoryAdd.MessageHash = messageHash;
                translateHistoryAdd.TranslationRoute = model;
                translateHistoryAdd.CreatedAt = DateTime.Now;
                translateHistoryAdd.ElapsedMilliseconds = (long)(DateTime.Now - startTime).TotalMilliseconds;

                translateService.AddTranslateHistory(translateHistoryAdd);
                // With no contact-language block, the text in the input box is what gets sent.
                if (string.IsNullOrEmpty(sendtext))
                {
                    sendtext = msgInput.Text;
                }
                // 检查是否启用了拦截中文功能，且消息内容包含中文
                bool isChineseIntercept = CurrentAppVM.SendInterceptChinese &&
                    TranslateHelper.ContainsChinese(sendtext);

                if (isChineseIntercept)
                {
                    // 中文拦截模式下，弹出对话框并自动复制源语言到输入框
                    CurrentAppVM.ForbidChineseInfo(sendtext);
                }
                else
                {
                    // 将原文（翻译后的文本）写入输入框并切换发送按钮模式
                    await CurrentApp.SetMessage(sendtext, msgInput.Text);
                }
                // The raw model answer is logged whether or not any block was parsed.
                Console.WriteLine("applyLine:" + sb.ToString());
                if (loading != null)
                {
                    loading.Visibility = Visibility.Hidden;
                    send.Visibility = Visibility.Visible;
                }
                // 临时回复变量
                send.Tag = sendtext;
                // Raised only after msgInput.Text has been written. Raising it earlier would let
                // the TextChanged handler see send mode and immediately clear the stored reply and
                // the mode.
                IsSendMode = true;

                // 中文拦截模式下不自动聚焦输入框，用户需要主动点击对话框的关闭按钮
                if (!isChineseIntercept)
                {
                    msgInput.Focus();
                }
            });
        }

        /// <summary>
        /// 监听当前账号修改属性值 
        /// </summary>
        private void CurrentAppVM_PropertyChanged(object sender, CPFPropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentContact")
            {
                // Send mode is dropped on a contact switch so a reply prepared for one contact
                // cannot be sent to another.
                IsSendMode = false;
                CurrentContact = (string)e.NewValue;

                // IgnoreUpdate stays true only while aITransVM's ID and contact are overwritten
                // and Init reloads its options, and is set back to false straight afterwards.
                aITransVM.IgnoreUpdate = true;
                aITransVM.ID = CurrentAppVM.ID;
                aITransVM.CurrentContact = CurrentContact;
                aITransVM.Init();
                aITransVM.IgnoreUpdate = false;
                UpdateTranslateSettingSource();
            }
            if (e.PropertyName == "SendLangTarget")
            {
                aITransVM.IgnoreUpdate = true;
                // Writes back only when the view model's value differs from the event's new value
                // and that value appears in Globals.Instance.GetLangCode(); any other value is
                // left unapplied.
                if (CurrentAppVM.SendLangTarget != (string)e.NewValue)
                {
                    if (Globals.Instance.GetLangCode().Contains((string)e.NewValue))
                    {
                        CurrentAppVM.SendLangTarget = (string)e.NewValue;
                    }
                }
                aITransVM.IgnoreUpdate = false;
                UpdateTranslateSettingSource();
            }
            if (e.PropertyName == "LangTarget")
            {
                aITransVM.IgnoreUpdate = true;
                aITransVM.LangTarget = (string)e.NewValue;
                aITransVM.IgnoreUpdate = false;
            }
        }

        /// <summary>
        /// Contact chat identifier of the visible account; it is also written into history records
        /// as ConversationId.
        /// </summary>
        public string CurrentContact
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string TranslateSettingSource
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Chooses the label under the options: the per-contact label only when an account and a
        /// contact are both set and HasCurrentUserConfig is true, otherwise the global label.
        /// Callers run it after every change to the account, the contact or the send language.
        /// </summary>
        private void UpdateTranslateSettingSource()
        {
            if (CurrentAppVM == null || string.IsNullOrEmpty(CurrentContact))
            {
                TranslateSettingSource = "全局设置";
                return;
            }

            TranslateSettingSource = CurrentAppVM.HasCurrentUserConfig ? "当前联系人设置" : "全局设置";
        }

        /// <summary>
        /// Recomputed whenever CurrentContact changes; an empty string counts as having no contact.
        /// </summary>
        [Computed(nameof(CurrentContact))]
        public bool HasCurrentContact => !string.IsNullOrEmpty(CurrentContact);

        /// <summary>
        /// Builds a two-column, two-row grid with two arrangements. In landscape mode a left
        /// account column appears (LeftWidth wide, 140 or 60) and the 58-pixel top strip collapses
        /// to 0; otherwise the column width is 0 and a horizontal account strip fills the top row.
        /// Both account lists bind Items to AppListHeader and send selection to SelectedItem. The
        /// bottom-right cell holds the AppContent panel for account pages, the collapsible AI
        /// options, and the compose box. In that box, Enter without Shift or Control is swallowed
        /// on KeyDown, so no newline is inserted, and runs TransMsg on KeyUp.
        /// </summary>
        protected override void InitializeComponent()
        {
            {
                this.Width = (FloatField)"100%";
                this.MarginTop = 0;
                this.MarginBottom = 2;
                this.Background = null;
            }
            Children.Add(new Grid
            {
                Width = (FloatField)"100%",
                Height = (FloatField)"100%",
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 140F , Bindings = { { nameof(ColumnDefinition.Width), nameof(LeftWidth), this , BindingMode.OneWay , (int a) => CurrentUserUtil.Instance.LandscapeMode ? new CPF.Controls.GridLength(a) : new CPF.Controls.GridLength(0), null } , { nameof(ColumnDefinition.Width), nameof(CurrentUserUtil.Instance.LandscapeMode), CurrentUserUtil.Instance , BindingMode.OneWay , (int a) => CurrentUserUtil.Instance.LandscapeMode ? new CPF.Controls.GridLength(LeftWidth) : new CPF.Controls.GridLength(0), null}}},
                    new ColumnDefinition { Width = (GridLength)"*" }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = 58F , Bindings = { { nameof(RowDefinition.Height), nameof(CurrentUserUtil.Instance.LandscapeMode), CurrentUserUtil.Instance , BindingMode.OneWay , (bool a) => a ? new CPF.Controls.GridLength(0) : new CPF.Controls.GridLength(58), null}}},
                    new RowDefinition { Height = (GridLength)"*" }
                },
                Children =
                {
                    //左边账户列表
                    new Grid
                    {
                        MarginTop = 0,
                        BorderFill = "#DCDFE6",
                        BorderThickness = "1",
                        BorderType = BorderType.BorderThickness,
                        Width = 140,
                        Height = (FloatField)"100%",
                        Background = "#FFFFFF",
                        CornerRadius = "10",
                        Attacheds =
                        {
                            { Grid.RowSpan, 2 }
                        },
                        Bindings = {
                                    {"Width", nameof(LeftWidth), this},
                                    {nameof(Visibility), nameof(CurrentUserUtil.Instance.LandscapeMode), CurrentUserUtil.Instance , BindingMode.OneWay , (bool b) => b? Visibility.Visible : Visibility.Collapsed , null},
                        },
                        RowDefinitions =
                        {
                            new RowDefinition { Height = 110F },
                            new RowDefinition { Height = (GridLength)"*" },
                            new RowDefinition { Height = 40F }
                        },
                        Children =
                        {
                            new TextBox
                            {
                                MarginTop = 25,
                                FontSize = 18,
                                Text = "",
                                Bindings = {{"Width",nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (b) ? "Auto" : "20" , null },{"Text",nameof(CurrentAppType), this,BindingMode.OneWay , (AppItemVM b) => b != null? b.AppName : "" , null }}
                            },
                            //按钮隐藏菜单
                            new FaButton
                            {
                                MarginTop = 5
                                ,MarginRight = 2
                                ,IconPostion = Controls.IconPostion.Left
                                ,Text = ('\uF0A8'.ToString())
                                ,Classes    = "primary"
                                ,FontSize = 26
                                ,Foreground="#409EFF"
                                ,ToolTip = "显示/隐藏"
                                ,Height = 30
                                ,Background= null
                                ,BorderFill = null,
                                Bindings = {{"Text",nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (!b) ? '\uF0A9'.ToString() : '\uF0A8'.ToString() , null },{nameof(MarginLeft),nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (b) ? 120 :40 , null }},
                                Commands = { { "Click", "ClickShowOrHide",this, CommandParameter.EventSender, CommandParameter.EventArgs } },
                                IsAntiAlias = true
                            },
                            //添加账户按钮
                            new ElButton
                            {
                                MarginTop = 56
                                ,IconPostion = Controls.IconPostion.Left
                                ,Text = ('\uE723'.ToString())
                                ,FontSize = 14
                                ,Background = "#ECF5FF"
                                ,Foreground= "#409EFF"
                                ,MarginRight = "Auto"
                                ,CornerRadius = "18"
                                ,ToolTip = "添加"
                                ,Content = "添加账户"
                                ,Width = 100
                                ,Height = 37
                                ,BorderFill = "#409EFF"
                                ,BorderThickness = 1
                                ,BorderType = BorderType.BorderThickness
                                ,IsAntiAlias = true
                                ,Bindings = {{nameof(MarginLeft),nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (b) ? "Auto" : "12" , null },{nameof(Width),nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (b) ? 120 :40 , null }
                                            ,{nameof(Content),nameof(ShowOrHide), this,BindingMode.OneWay , (bool b) => (b) ? T.L("MainWindow", "添加账户") : "" , null },},
                                Commands = { { "Click", "AddChat",this, CommandParameter.EventSender, CommandParameter.EventArgs } },
                                Triggers={
                                    new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Background", "#11998E" },
                                        }
                                    },
                                        new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Foreground", "#FFFFFF" },
                                        }
                                    },
                                }
                            },
                            //左边已有账户列表
                            new ListBox
                            {
                                BorderType = BorderType.BorderThickness,
                                BorderThickness = new Thickness(0,1,0,0),
                                BorderFill = "#DCDFE6",
                                SelectionMode  = SelectionMode.Toggle,
                                MarginTop = 10,
                                Width = (FloatField)"100%",
                                Height = (FloatField)"100%",
                                ItemTemplate = typeof(TransApp.Controls.AppListItem),
                                Attacheds =
                                {
                                {Grid.RowIndex, 1}
                                },
                                Bindings =
                                {
                                    { "Items", nameof(AppListHeader), this },
                                    { "SelectedValue", nameof(CurrentApp), this, BindingMode.OneWay }
                                },
                                Commands =
                                {
                                    { "SelectedValue", (s, e) => SelectedItem(s, e as CPFPropertyChangedEventArgs) }
                                }
                            },
                            //列表置顶部
                            new Border
                            {
                                MarginTop = 4,
                                MarginRight = 4,
                                MarginBottom = 4,
                                MarginLeft = 4,
                                BorderFill = null ,
                                Background = "#DFE5E7",
                                IsAntiAlias = true,
                                CornerRadius = new CPF.Controls.CornerRadius(10),
                                Attacheds =
                                {
                                    {Grid.RowIndex, 2}
                                },
                                Child=new TextBlock
                                {
                                    Height = (FloatField)"100%",
                                    Width = (FloatField)"100%",
                                    Foreground = "#11998E",
                                    FontSize = 12,
                                    FontStyle = FontStyles.Bold,
                                    Text = "列表置顶部",
                                    TextAlignment = TextAlignment.Center,
                                    VerticalAlignment =  VerticalAlignment.Center,
                                    Triggers={
                                        new Trigger
                                        {
                                            Property = "IsMouseOver",
                                            PropertyConditions = (a) =>  (bool)a,
                                            Setters =
                                            {
                                                { "Foreground", "#FFFFFF" },
                                            }
                                        },
                                    }
                                },
                                Triggers={
                                    new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Background", "#11998E" },
                                        }
                                    },
                                },
                                Commands =
                                {
                                    { "MouseUp", (s, e) => {
                                        //更新系统配置
                                        TransApp.Utils.CurrentUserUtil.Instance.LandscapeMode = false;
                                        var userId = TransApp.Utils.CurrentUserUtil.Instance.CurrentUser.userId;
                                        ISystemSettingService systemSettingService = new SystemSettingService();
                                        var systemSetting = systemSettingService.GetSystemSetting(userId);
                                        systemSetting.LandscapeMode = false;
                                        systemSettingService.UpdateSystemSetting(systemSetting);
                                    }}
                                }
                            }
                        }
                    },
                    //右边聊天窗体
                    new Grid
                    {
                        MarginLeft = 0,
                        Background="#FFFFFF",
                        Height = (FloatField)"100%",
                        CornerRadius="6",
                        Width = ((FloatField)"100%"),
                        Attacheds =
                        {
                            { Grid.ColumnSpan, 2 }
                        },
                        Bindings = {
                                {nameof(Visibility), nameof(CurrentUserUtil.Instance.LandscapeMode), CurrentUserUtil.Instance , BindingMode.OneWay , (bool b) => b? Visibility.Collapsed : Visibility.Visible , null},
                        },
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = 60F },
                            new ColumnDefinition { Width = (GridLength)"*" },
                            new ColumnDefinition { Width = 30F }
                        },
                        Children =
                        {
                            //添加账户按钮
                            new ElButton
                            {
                                IconPostion = Controls.IconPostion.Left
                                ,Text = ('\uE723'.ToString())
                                ,FontSize = 18
                                ,Background = "#DFE5E7"
                                ,Foreground = "#11998E"
                                ,MarginRight = "Auto"
                                ,CornerRadius = "8"
                                ,ToolTip = "添加"
                                ,Content = ""
                                ,Width = 30
                                ,Height = 48
                                ,BorderFill = "#F2F6FC"
                                ,IsAntiAlias = true
                                ,Commands = { { "Click", "AddChat",this, CommandParameter.EventSender, CommandParameter.EventArgs } },
                                Triggers={
                                    new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Background", "#11998E" },
                                        }
                                    },
                                        new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Foreground", "#FFFFFF" },
                                        }
                                    },
                                }
                            },
                            new ChatListBox
                            {
                                SelectionMode  = SelectionMode.Toggle,
                                MarginTop = 0,
                                Width = (FloatField)"100%",
                                Height = (FloatField)"100%",
                                ItemTemplate = typeof(TransApp.Controls.AppListItemTop),
                                Attacheds =
                                {
                                    {Grid.ColumnIndex, 1}
                                },
                                Bindings =
                                {
                                    { "Items", nameof(AppListHeader), this },
                                    { "SelectedValue", nameof(CurrentApp), this, BindingMode.OneWay }
                                },
                                Commands =
                                {
                                    { "SelectedValue", (s, e) => SelectedItem(s, e as CPFPropertyChangedEventArgs) }
                                }
                            },
                            //列表置于左侧
                            new Border
                            {
                                MarginTop = 0,
                                MarginRight = 2,
                                BorderFill = null ,
                                Background = "#DFE5E7",
                                IsAntiAlias = true,
                                Height =(FloatField)"100%",
                                Width = (FloatField)"100%",
                                CornerRadius = new CPF.Controls.CornerRadius(10),
                                Attacheds =
                                {
                                    {Grid.ColumnIndex, 2}
                                },
                                Child=new TextBlock
                                {
                                    Height = (FloatField)"100%",
                                    Width = (FloatField)"100%",
                                    Foreground = "#11998E",
                                    FontSize = 12,
                                    FontStyle = FontStyles.Bold,
                                    Text = "列表\r\n置于\r\n左侧",
                                    TextAlignment = TextAlignment.Center,
                                    VerticalAlignment =  VerticalAlignment.Center,
                                    Triggers={
                                        new Trigger
                                        {
                                            Property = "IsMouseOver",
                                            PropertyConditions = (a) =>  (bool)a,
                                            Setters =
                                            {
                                                { "Foreground", "#FFFFFF" },
                                            }
                                        },
                                    }
                                },
                                Triggers={
                                    new Trigger
                                    {
                                        Property = "IsMouseOver",
                                        PropertyConditions = (a) =>  (bool)a,
                                        Setters =
                                        {
                                            { "Background", "#11998E" },
                                        }
                                    },
                                },
                                Commands =
                                {
                                    { "MouseUp", (s, e) => {
                                        //更新系统配置
                                        TransApp.Utils.CurrentUserUtil.Instance.LandscapeMode = true;
                                        var userId = TransApp.Utils.CurrentUserUtil.Instance.CurrentUser.userId;
                                        ISystemSettingService systemSettingService = new SystemSettingService();
                                        var systemSetting = systemSettingService.GetSystemSetting(userId);
                                        systemSetting.LandscapeMode = true;
                                        systemSettingService.UpdateSystemSetting(systemSetting);
                                    }}
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        Classes = ("MainBackground"),
                        Width = (FloatField)"100%",
                        Height = (FloatField)"100%",
                        Attacheds =
                        {
                            { Grid.ColumnIndex, 1 },
                            { Grid.RowIndex, 1 }
                        },
                        RowDefinitions =
                        {
                            new RowDefinition { Height = (GridLength)"*" },
                            new RowDefinition { Height = (GridLength)"Auto" }
                        },
                        Children =
                        {
                            new Panel
                            {
                                Name = "AppContent",
                                PresenterFor = this,
                                Height = (FloatField)"100%",
                                Width = (FloatField)"100%"
                            },
                            new Panel
                            {
                                Name = "BottomTogglePanel",
                                PresenterFor = this,
                                Visibility = Visibility.Collapsed,
                                Attacheds =
                                {
                                    { Grid.ColumnIndex, 1 },
                                    { Grid.RowIndex, 1 }
                                },
                                Children =
                                {
                                    new Button
                                    {
                                        Background="#11998E",
                                        Classes = { "send" },
                                        Content = "显示AI翻译",
                                        MarginLeft = (FloatField)"Auto",
                                        MarginRight = (FloatField)"Auto",
                                        Commands =
                                        {
                                            { "Click", (s, e) => {
                                                if (_bottomTogglePanel == null) return;
                                                _bottomTogglePanel.Visibility = Visibility.Collapsed;
                                                if (_bottomExpandBar != null) _bottomExpandBar.Visibility = Visibility.Visible;
                                                msgInput.Focus();
                                            }}
                                        }
                                    }
                                }
                            },
                            new Panel
                            {
                                Width = (FloatField)"100%",
                                Name = "BottomExpandBar",
                                PresenterFor = this,
                                Background="#FFFFFF",
                                Attacheds =
                                {
                                    { Grid.RowIndex, 1 },
                                    { Grid.ColumnIndex, 1 }
                                },
                                Bindings = {
                                    { nameof(DataContext), nameof(CurrentAppVM), this }
                                },
                                Children =
                                {
                                    new Grid
                                    {
                                        Width = (FloatField)"100%",
                                        Height = (FloatField)"100%",
                                        RowDefinitions =
                                        {
                                            new RowDefinition { Height = (GridLength)"Auto" },
                                            new RowDefinition { Height = (GridLength)"*" },
                                        },
                                        Children =
                                        {
                                            //关闭按钮 - 隐藏AI翻译功能
                                            new Button
                                            {
                                                Background="#11998E",
                                                Classes = { "send" },
                                                Content = "隐藏",
                                                MarginLeft = (FloatField)"Auto",
                                                MarginRight = (FloatField)"Auto",
                                                Attacheds =
                                                {
                                                    { Grid.RowIndex, 0 }
                                                },
                                                Commands =
                                                {
                                                    { "Click", (s, e) => {
                                                        if (_bottomTogglePanel != null) _bottomTogglePanel.Visibility = Visibility.Visible;
                                                        if (_bottomExpandBar != null) _bottomExpandBar.Visibility = Visibility.Collapsed;
                                                    }}
                                                }
                                            },
                                            new Grid
                                            {
                                                Attacheds =
                                                {
                                                    { Grid.RowIndex, 1 }
                                                },
                                                Width = (FloatField)"100%",
                                                Height = (FloatField)"100%",
                                                ColumnDefinitions =
                                                {
                                                    new ColumnDefinition { Width = "Auto" },
                                                    new ColumnDefinition { Width = (GridLength)"*" },
                                                },
                                                Children =
                                                {
                                                    //选项
                                                    new StackPanel
                                                    {
                                                        Width = (FloatField)"100%",
                                                        MarginTop = 4,
                                                        MarginLeft = 12,
                                                        Orientation = Orientation.Vertical,
                                                        Children =
                                                        {
                                                            new StackPanel
                                                            {
                                                                Width = (FloatField)"100%",
                                                                Orientation = Orientation.Horizontal,
                                                                Children={
                                                                    //选择发送的语言
                                                                    new ComboBox
                                                                    {
                                                                        ToolTip  = "对方语言",
                                                                        MarginLeft = 4,
                                                                        IsEditable = false,
                                                                        Width = 110,
                                                                        Classes = {"el-textbox"},
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Items = Globals.Instance.GetLangCode(),
                                                                        Bindings = {
                                                                                            { "SelectedValue", nameof(CurrentAppVM.SendLangTarget), (Func<CPF.UIElement, CPF.UIElement>)null , BindingMode.OneWay , null } },
                                                                        Commands =
                                                                        {
                                                                            { "SelectionChanged", (s, e) => {
                                                                                var comboBox = s as ComboBox;
                                                                                if (!comboBox.IsDropDownOpen && comboBox.SelectedValue != null)
                                                                                {
                                                                                    if (CurrentAppVM.SendLangTarget!= (comboBox.SelectedValue).ToString())
                                                                                    {
                                                                                        CurrentAppVM.SendLangTarget = (comboBox.SelectedValue).ToString();
                                                                                        CurrentAppVM.SaveTranslationSettingCurrentUser();
                                                                                    }
                                                                                    UpdateTranslateSettingSource();
                                                                                }
                                                                            }
                                                                        }
                                                                        }
                                                                    },
                                                                    //选择回复使用的模型
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "回复模型",
                                                                        IsEditable = false,
                                                                        Classes = {"el-textbox"},
                                                                        MarginLeft = 4,
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Width = 100,DisplayMemberPath="Text",
                                                                        SelectedValuePath="Value",Items =
                                                                                        {

                                                                                            new ComboItem<string, string>("GPT-5 mini",                      "GPT-5 mini"),
                                                                                            new ComboItem<string, string>("gemini",                      "gemini"),
                                                                                            new ComboItem<string, string>("grok",                      "grok"),
                                                                                        },
                                                                                        Bindings =
                                                                                        {
                                                                                            { "SelectedValue", "Model", aITransVM , BindingMode.TwoWay , null, null}
                                                                                        }
                                                                    },
                                                                    //选择希望的语气
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "回复语气",
                                                                        IsEditable = true,
                                                                        Classes = {"el-textbox"},
                                                                        MarginLeft = 4,
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Width = 180,SelectedIndex = 0,
                                                                        Items =
                                                                        {
                                                                            "建议型",
                                                                            "高情商",
                                                                            "幽默有梗",
                                                                            "话题延申",
                                                                            "发疯文学",
                                                                            "成熟稳重",
                                                                            "温柔体贴",
                                                                        },
                                                                        Bindings =
                                                                        {
                                                                            { "SelectedValue", "ReplyTone", aITransVM , BindingMode.TwoWay , null, null}
                                                                        }
                                                                    }
                                                                }
                                                            },
                                                            new StackPanel
                                                            {
                                                                MarginTop = 6,
                                                                Width = (FloatField)"100%",
                                                                Orientation = Orientation.Horizontal,
                                                                Children={
                                                                    //选择翻译角色
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "翻译角色",
                                                                        MarginLeft = 4,
                                                                        IsEditable = false,
                                                                        Width = 110,
                                                                        Classes = {"el-textbox"},
                                                                        MarginRight = 4,
                                                                        Height = 30,SelectedIndex = 0,
                                                                        DisplayMemberPath="Text",
                                                    SelectedValuePath="Value",
                Items = { new ComboItem<string,string>("温柔女士","翻译结果应当像一个紧跟潮流, 熟悉各种网络用语和时尚的年轻女性发言, 足够地道和口语化, 并适当使用网络流行词缩写. 但特别注意, 不应该滥用流行语和缩写, 保持基本的礼貌和正常的语气"),
                new ComboItem<string,string>("睿智男士","翻译结果应当像一位思维清晰、表达克制、阅历丰富的成熟男性发言，措辞理性稳重，逻辑严谨，语言自然流畅且具有说服力。整体偏书面与正式之间，避免夸张和网络流行语，保持专业感与可信度，同时不显得生硬或刻板。")
                },
                                                                        Bindings =
                                                                        {
                                                                            { "SelectedValue", "AIRole", aITransVM , BindingMode.TwoWay , null, null}
                                                                        }
                                                                    },
                                                                    //选择使用的翻译模型
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "翻译模型",
                                                                        IsEditable = false,
                                                                        Classes = {"el-textbox"},
                                                                        MarginLeft = 4,
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Width = 100,DisplayMemberPath="Text",
                SelectedValuePath="Value",Items =
                                                                                        {
                                                                                            new ComboItem<string, string>("有道",                      "有道"),
                                                                                            new ComboItem<string, string>("DeepL",                      "DeepL"),
                                                                                            new ComboItem<string, string>("google",                      "google"),
                                                                                            new ComboItem<string, string>("GPT-5 mini",                      "GPT-5 mini"),
                                                                                            new ComboItem<string, string>("gemini",                      "gemini"),
                                                                                        },
                                                                                        Bindings =
                                                                                        {
                                                                                            { "SelectedValue", "TransRoute", aITransVM , BindingMode.TwoWay , null, null}
                                                                                        },
                                                                        Commands =
                                                                        {
                                                                            { "SelectionChanged", (s, e) => {
                                                                                var comboBox = s as ComboBox;
                                                                                if (!comboBox.IsDropDownOpen && comboBox.SelectedValue != null && CurrentAppVM != null)
                                                                                {
                                                                                    if (CurrentAppVM.TransRoute!= (comboBox.SelectedValue).ToString())
                                                                                    {
                                                                                        CurrentAppVM.TransRoute = (comboBox.SelectedValue).ToString();
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        }
                                                                    },
                                                                    //选择翻译场景
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "翻译场景",
                                                                        IsEditable = true,
                                                                        Classes = {"el-textbox"},
                                                                        MarginLeft = 4,
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Width = 90,
                                                                        SelectedIndex = 0,
                                                                        Items =
                                                                        {
                                                                            "正式",
                                                                            "流利",
                                                                            "严肃",
                                                                            "专业",
                                                                            "激励",
                                                                            "武断",
                                                                            "迷人",
                                                                            "紧急",
                                                                        },
                                                                        Bindings =
                                                                        {
                                                                            { "SelectedValue", "Scenario", aITransVM , BindingMode.TwoWay , null, null}
                                                                        }
                                                                    },
                                                                    //选择翻译语气
                                                                    new ElSelect
                                                                    {
                                                                        ToolTip  = "翻译语气",
                                                                        IsEditable = true,
                                                                        Classes = {"el-textbox"},
                                                                        MarginLeft = 4,
                                                                        MarginRight = 4,
                                                                        Height = 30,
                                                                        Width = 90,
                                                                        SelectedIndex = 0,
                                                                        Items =
                                                                        {
                                                                            "中性",
                                                                            "自信",
                                                                            "直接",
                                                                            "友好",
                                                                            "笑意",
                                                                            "礼貌",
                                                                            "合意",
                                                                            "愤怒",
                                                                            "搞笑",
                                                                        },
                                                                        Bindings =
                                                                        {
                                                                            { "SelectedValue", "Tone", aITransVM , BindingMode.TwoWay , null, null}
                                                                        }
                                                                    },
                                                                }
                                                            },
                                                            //当前联系人显示
                                                            new StackPanel
                                                            {
                                                                Width = (FloatField)"100%",
                                                                MarginBottom = 4,
                                                                Orientation = Orientation.Horizontal,
                                                                Children = {
                                                                    new TextBlock
                                                                    {
                                                                        Text = "当前联系人：",
                                                                        Foreground = "#606266",
                                                                        FontSize = 12,
                                                                        VerticalAlignment = VerticalAlignment.Center
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        Foreground = "#11998E",
                                                                        FontSize = 12,
                                                                        FontStyle = FontStyles.Bold,
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                        Bindings = {
                                                                            { nameof(TextBlock.Text), nameof(CurrentContact), this, BindingMode.OneWay, (string contact) => string.IsNullOrEmpty(contact) ? "未选中联系人" : contact,null }
                                                                        }
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        Text = "  设置：",
                                                                        Foreground = "#606266",
                                                                        FontSize = 12,
                                                                        VerticalAlignment = VerticalAlignment.Center
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        Foreground = "#E6A23C",
                                                                        FontSize = 12,
                                                                        FontStyle = FontStyles.Bold,
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                        Bindings = {
                                                                            { nameof(TextBlock.Text), nameof(TranslateSettingSource), this, BindingMode.OneWay, null, null }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    },
                                                    //聊天窗体
                                                    new Grid
                                                    {
                                                        Width = (FloatField)"100%",
                                                        Attacheds =
                                                        {
                                                            { Grid.ColumnIndex, 1 }
                                                        },
                                                        MarginLeft = 6,
                                                        MarginRight = 12,
                                                        RowDefinitions =
                                                        {
                                                            new RowDefinition { Height = (GridLength)"80" },
                                                            new RowDefinition { Height = (GridLength)"25" }
                                                        },
                                                        Children =
                                                        {
                                                            new ElTextBox{
                                                                Name = "msgInput",
                                                                PresenterFor = this,ContextMenu=new ContextMenu
                                                                {
                                                                    Width="auto",
                                                                    Placement=PlacementMode.Bottom,
                                                                    Items = new MenuItem[]
                                                                    {
                                                                        new MenuItem { Header = "全部复制", Commands = {
                                                                            { "Click", (s, e) => {
                                                                                var box = msgInput ?? FindPresenterByName<CPF.Controls.TextBox>("msgInput");
                                                                                if (box == null) return;
                                                                                // 取全部文本（不依赖选择状态）
                                                                                var text = box.Text ?? "";
                                                                                if (!string.IsNullOrEmpty(text))
                                                                                {
                                                                                    CPF.Input.Clipboard.SetData((CPF.Input.DataFormat.Text, text));
                                                                                }
                                                                            } }
                                                                        } },
                                                                        new MenuItem { Header = "粘贴", Commands = {
                                                                            { "Click", (s, e) => {
                                                                                var box = msgInput ?? FindPresenterByName<CPF.Controls.TextBox>("msgInput");
                                                                                if (box == null) return;
                                                                                // 从系统剪贴板取文本
                                                                                var clip = (CPF.Input.Clipboard.GetData(CPF.Input.DataFormat.Text) as string);
                                                                                if (!string.IsNullOrEmpty(clip))
                                                                                {
                                                                                    // 追加到文本末尾
                                                                                    box.Text = box.Text + clip;
                                                                                }
                                                                            } }
                                                                        } }
                                                                    }
                                                                },
                                                                MarginLeft = 12,
                                                                MarginRight = 12,
                                                                MarginTop = 4,
                                                                MarginBottom = 8,
                                                                BorderThickness = 1,
                                                                BorderFill = "#E6A23C",
                                                                BorderType = BorderType.BorderThickness,
                                                                AcceptsReturn = true,
                                                                WordWarp = true,
                                                                Placeholder = "请输入要发送的文字信息，回车后调用大模型翻译，再次回车发送消息。按Shift+Enter换行。",
                                                                Commands =
                                                                {
                                                                    { "KeyDown", (s, e) => {
                                                                        var key = e as CPF.Input.KeyEventArgs;
                                                                        if (key != null && key.Key == CPF.Input.Keys.Enter)
                                                                        {
                                                                            // 先不上屏，防止 TextBox 插入换行
                                                                            if (key.Modifiers != InputModifiers.Shift && key.Modifiers != InputModifiers.Control)
                                                                                        key.Handled = true; // 拦住，TextBox 不会插入换行
                                                                        }
                                                                    } },
                                                                    { "KeyUp", async (s, e) => {
                                                                        var key = e as CPF.Input.KeyEventArgs;
                                                                        if (key != null && key.Key == CPF.Input.Keys.Enter)
                                                                        {
                                                                            if (key.Modifiers != InputModifiers.Shift && key.Modifiers != InputModifiers.Control)
                                                                            {
                                                                                await TransMsg(this, null);
                                                                                key.Handled = true; // 这次回车已被消费
                                                                            }
                                                                        }
                                                                    } },
                                                                    { "TextChanged", (s, e) => {
                                                                    if (IsSendMode)
                                                                    {
                                                                        FindPresenterByName<Button>("send").Tag = null;

                                                                        IsSendMode = false;
                                                                    }
                                                                    } }
                                                                }
                                                            },
                                                            new StackPanel{
                                                                MarginRight = 12,
                                                                MarginBottom = 2,
                                                                Height = 30,
                                                                Attacheds =
                                                                {
                                                                    { Grid.RowIndex, 1 }
                                                                },
                                                                Orientation = Orientation.Horizontal,
                                                                Children = {
                                                                    new Button{
                                                                        Background = "#11998E",
                                                                        Commands =
                                                                        {
                                                                            { "MouseDown", "AudioMsg",this, CommandParameter.EventSender, CommandParameter.EventArgs },
                                                                            { "MouseUp", "CancelAudioMsg",this, CommandParameter.EventSender, CommandParameter.EventArgs },
                                                                            { "LostFocus", "CancelAudioMsg",this, CommandParameter.EventSender, CommandParameter.EventArgs },
                                                                        },
                                                                        PresenterFor = this,
                                                                        Name = "audio",
                                                                        Classes = {"send"},
                                                                        Content = "按住 说话",
                                                                        Width = 70,
                                                                        Height = 25
                                                                    },
                                                                    new Picture()
                                                                    {
                                                                        PresenterFor = this,
                                                                        Name="waiting",
                                                                        Visibility = Visibility.Hidden,
                                                                        Stretch = Stretch.Fill,
                                                                        Source = "res://TransApp/Resources/loading.gif",
                                                                        Height = 30,
                                                                        Width = 30
                                                                    },
                                                                    new Button{
                                                                        Background = "#11998E",
                                                                        Commands =
                                                                        {
                                                                            { "Click", "TransMsg",this, CommandParameter.EventSender, CommandParameter.EventArgs }
                                                                        },
                                                                        PresenterFor = this,
                                                                        Name = "send",
                                                                        Classes = {"send"},
                                                                        Content = "发送",
                                                                        Bindings = { {"Content", nameof(IsSendMode), this , BindingMode.OneWay , (bool b) => (b) ?  "回车直接发送" : "翻译",null} ,
                                                                                     {"Background", nameof(IsSendMode), this , BindingMode.OneWay , (bool b) => (b) ?  "rgb(230,162,60)" : "#11998E",null}},
                                                                        Width = 90,
                                                                        Height = 25
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    },
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                }
            });
        }

        /// <summary>
        /// The presenters must be looked up before TabControlItems runs, because AddPage inserts
        /// pages into content and the compose handlers use msgInput.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            content = this.FindPresenterByName<Panel>("AppContent");
            _bottomTogglePanel = FindPresenterByName<Panel>("BottomTogglePanel");
            _bottomExpandBar = FindPresenterByName<Panel>("BottomExpandBar");
            msgInput = this.FindPresenterByName<CPF.Controls.TextBox>("msgInput");
            TabControlItems();
        }
        private TextBox msgInput;
        private Panel content;
        private Panel _bottomTogglePanel;
        private Panel _bottomExpandBar;

        // 批量转录结果 - 存储所有转录文本
        private readonly static List<string> AllResults = new List<string>();
        /// <summary>
        /// Guards AllResults while AudioMsg fills it and while it joins the text for the input box.
        /// </summary>
        private readonly static object ResultLock = new object();

        /// <summary>
        /// 后台循环：刷新未读数量、检查账号状态等
        /// </summary>
        public async void StartBackgroundThread()
        {
            supabase.Auth.AddStateChangedListener(new IGotrueClient<Supabase.Gotrue.User, Supabase.Gotrue.Session>.AuthEventHandler((session, state) =>
            {
                // Only token refreshes are handled; the new access token is copied onto the
                // current user so later socket URLs and speech requests use it.
                if (state == Supabase.Gotrue.Constants.AuthState.TokenRefreshed)
                {
                    System.Console.WriteLine($"刷新TOKEN");
                    if (session.CurrentSession != null)
                    {
                        CurrentUserUtil.Instance.CurrentUser.AccessToken = session.CurrentSession.AccessToken;
                    }
                }
            }));
            // Raising the event once here copies the token into CurrentUserUtil as soon as the
            // listener is registered, without waiting for the first real refresh.
            supabase.Auth.NotifyAuthStateChange(Supabase.Gotrue.Constants.AuthState.TokenRefreshed);

            // 监听 WebSocket 连接状态 -> 驱动 Globals.IsConnected
            client.Connected += (sender, e) => { Globals.Instance.IsConnected = true; };
            client.Disconnected += (sender, e) => { Globals.Instance.IsConnected = false; };

            DateTime timerStart = DateTime.Now;
            while (true)
            {
                try
                {
                    await EnsureSessionValid();
                    try
                    {
                        if (Globals.Instance.CurrentRoute != null)
                        {
                            string host = Globals.Instance.CurrentRoute.RouteUrl;

                            var url = $"{(host.StartsWith("https") ? host.Replace("https", "wss") : host.Replace("http", "ws"))}/realtime?token={CurrentUserUtil.Instance.CurrentUser.AccessToken}";
                            if (!client.IsConnected || client.ConnectedUrl != url)
                            {
                                // Not awaited, so a slow connection never holds up the
                                // unread-count pass.
                                client.ConnectAsync(url);
                            }
                        }
                        bool callTimerTask = false;
                        // 每隔 10 秒执行一次定时任务
                        if (DateTime.Now.Subtract(timerStart).TotalSeconds > 10)
                        {
                            timerStart = DateTime.Now;
                            callTimerTask = true;
                        }
                        // Walks backwards over AppList with a separate try per page, so one
                        // failing page is skipped without stopping the rest.
                        for (int i = AppList.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                var p = AppList[i];
                                // Pages that have finished loading report their unread count;
                                // pages still loading get the timer work only while visible and
                                // only on a timer pass.
                                if (p.FinishLoadedApp)
                                {
                                    p.getUnreadMessageCount();
                                }
                                else
                                {
                                    if (p.Visibility == Visibility.Visible)
                                    {
                                        if (callTimerTask)
                                        {
                                            p.TransApptimer();
                                            p.GetCurrentUserName();
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                        foreach (var vm in CurrentAppUtil.Instance.AppList)
                        {
                            if (vm != null)
                            {
                                if (this.CurrentAppType != null)
                                {
                                    // Because && binds tighter than ||, a page counts for a
                                    // category view model either when the filter is by type and
                                    // the AppTypes match, or when the filter is by group and the
                                    // page's group equals the entry's AppName; it must also have
                                    // unread messages. AppList is copied with ToList first so the
                                    // count runs over a snapshot.
                                    vm.UnreadAppCount = this.AppList.ToList().Count(p => (!this.CurrentAppType.IsGroup && p.AppType == vm.AppType || this.CurrentAppType.IsGroup && (p.DataContext as BaseAppVM).AppGroup == vm.AppName) && p.UnreadMessageCount > 0);
                                }
                            }
                        }

                        // Counts accounts with unread messages, not messages: three accounts
                        // holding five unread each give 3.
                        var sumUnreadAppCount = this.AppList.ToList().Count(p => p.UnreadMessageCount > 0);

                        // 有未读消息：显示红点
                        if (sumUnreadAppCount > 0)
                        {
                            Globals.Instance.UnreadAppCount = sumUnreadAppCount;
                        }
                        // 没有未读消息 且 当前红点不为0：清除红点
                        else if (Globals.Instance.UnreadAppCount != 0)
                        {
                            Globals.Instance.UnreadAppCount = 0;
                        }
                    }
                    catch (Exception ex) { Console.WriteLine(ex.Message); }
                    await Task.Delay(3000);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    await Task.Delay(3000);
                }
            }
        }
        /// <summary>
        /// Refreshes the login by signing in again with the stored user name and password once the
        /// session is within two minutes of expiry. A session expiring in 90 seconds triggers it,
        /// and one expiring in five minutes does not. With no session, or with no stored
        /// credentials, nothing is done.
        /// </summary>
        public async Task EnsureSessionValid()
        {
            var session = supabase.Auth.CurrentSession;

            if (session == null)
                return;

            var refreshThreshold = TimeSpan.FromMinutes(2);
            var shouldRefresh = DateTime.UtcNow >= session.ExpiresAt() - refreshThreshold;

            if (shouldRefresh)
            {
                var userForm = CurrentUserUtil.Instance.CurrentUser;
                if (userForm != null && userForm.UserName != null && userForm.Password != null)
                {
                    await authService.SignIn(userForm.UserName, userForm.Password);
                    // Copied straight after sign-in so the next pass builds the socket URL with
                    // the new token.
                    CurrentUserUtil.Instance.CurrentUser.AccessToken = supabase.Auth.CurrentSession.AccessToken;
                }
            }
        }
        #region
        /// <summary>
        /// Toggles the left panel between its wide (140) and narrow (60) layouts through LeftWidth
        /// and the bindings on its buttons.
        /// </summary>
        private void ClickShowOrHide(CpfObject obj, EventArgs eventArgs)
        {
            ShowOrHide = !ShowOrHide;
        }
        /// <summary>
        /// Opens the add-account dialog already set to the current category. A group category gets
        /// its group name as the default, and a user-defined category takes the type of its first
        /// listed account, or WhatsApp when it has none.
        /// </summary>
        public void AddChat(CpfObject obj, RoutedEventArgs eventArgs)
        {
            var addChatVM = IocUtil.Instance.Resolve<AddChatWindowVM>();
            if (CurrentAppType.AppType == enumAppType.UserDefined)
            {
                //当展示列表是用自定义创建的，存在两种情况：只有自定义分组和是系统分组，
                //若当前分组为自定义但是并无任何APP时（此参数用来获取窗口地址，随意选择一个枚举即可），强制调用会报错。
                //因此需要判断，若有App则获取AppType的参数，若无App则获取随机APP（这里直接使用第一个就行）
                if (AppListHeader.Count > 0)
                {
                    addChatVM.AppType = AppListHeader[0].AppType;
                }
                else
                {
                    addChatVM.AppType = enumAppType.WhatsApp;
                }
            }
            else
            {
                addChatVM.AppType = CurrentAppType.AppType;
            }
            addChatVM.AppName = addChatVM.AppType.ToString();
            addChatVM.IsGroup = CurrentAppType.IsGroup;
            //如果是分组，则使用分组名称，
            //如果用户没选择某个账户，则会默认使用当前账户的分组值，不为空则会填充该值
            if (addChatVM.IsGroup)
            {
                addChatVM.AppGroup = CurrentAppType.AppName;
            }
            var addChat = new AddChatWindow
            {
                DataContext = addChatVM,
                CommandContext = addChatVM,
            };
            //移除一次事件，然后绑定事件
            addChatVM.AddChatEvent -= OnAddChat;
            addChatVM.AddChatEvent += OnAddChat;
            addChat.AppRadioGroup = addChatVM.AppType.ToString();
            addChat.ShowDialog();
        }

        /// <summary>
        /// Finds the page with the same ID as the sending view model, asks it for the signed-in
        /// user name, and stores that on the view model; nothing happens when no page matches.
        /// </summary>
        private async void OnCurrentUserChange(Object s, EventArgs e)
        {
            if (s is BaseAppVM vm)
            {
                BaseApp baseApp = AppList.Find(p => p.ID == vm.ID);
                if (baseApp != null)
                {
                    vm.CurrentUser = await baseApp.GetCurrentUserName();
                    vm.UpdateCurrentUser();
                }
            }
        }
        /// <summary>
        /// Forwards a placeholder change from a view model to the page with the same ID.
        /// </summary>
        private void OnPlaceholderChangede(Object s, EventArgs e)
        {
            if (s is BaseAppVM vm)
            {
                BaseApp baseApp = AppList.Find(p => p.ID == vm.ID);
                if (baseApp != null)
                {
                    baseApp.OnPlaceholderChanged();
                }
            }
        }

        /// <summary>
        /// Forwards a changed translation setting (user, name and value) to the page that owns the
        /// view model.
        /// </summary>
        private void OnTranslationSettingsChanged(Object s, TranslationSettingsChangedEventArgs e)
        {
            if (s is BaseAppVM vm)
            {
                BaseApp baseApp = AppList.Find(p => p.ID == vm.ID);
                baseApp.OnTranslationSettingsChanged(e.UserName, e.Name, e.Value);
            }
        }

        /// <summary>
        /// Builds a view model and a page for a newly added account. The page is added to AppList
        /// and the content panel, the view model to the main window's list, and the page to
        /// AppListHeader only when it belongs to the current category. An AppType string that does
        /// not parse to enumAppType is ignored.
        /// </summary>
        private void OnAddChat(object sender, ChatListModel model)
        {
            if (enumAppType.TryParse(model.AppType, out enumAppType appType))
            {
                var VM = (MainWindowVM)DataContext;

                BaseAppVM appVM = new BaseAppVM();
                appVM.AppType = appType;
                appVM.ID = model.ID;
                appVM.CurrentUser = model.CurrentUser;
                appVM.AppGroup = model.AppGroup;
                appVM.AppName = model.AppName;
                appVM.AppOrder = model.AppOrder;

                App.AppFactory appFactory = new App.AppFactory();
                BaseApp app = appFactory.CreateApp(appType, model.ID);
                app.ID = model.ID;
                app.AppName = model.AppName;
                app.CurrentUser = model.CurrentUser;
                app.ProxyIP = model.ProxyIP;
                app.DataContext = appVM;
                // CommandContext is set as well as DataContext so the page's command bindings
                // resolve against its own view model.
                app.CommandContext = appVM;//模拟绑定事件无法运行问题

                if (CurrentAppType != null)
                {
                    // A new account with no group is compared as the ungrouped name, so it appears
                    // at once when that group is the current category.
                    if (!CurrentAppType.IsGroup
                            && model.AppType == CurrentAppType.AppType.ToString()
                            || CurrentAppType.IsGroup && (model.AppGroup ?? CurrentAppUtil.Ungrouped) == CurrentAppType.AppName)
                    {
                        app.Visibility = Visibility.Visible;
                        AppListHeader.Add(app);
                    }
                    else
                    {
                        app.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    app.Visibility = Visibility.Collapsed;
                }

                // Each handler is removed before it is added, so a view model never holds the same
                // handler twice.
                appVM.CurrentUserChange -= OnCurrentUserChange;
                appVM.CurrentUserChange += OnCurrentUserChange;
                appVM.PlaceholderChanged -= OnPlaceholderChangede;
                appVM.PlaceholderChanged += OnPlaceholderChangede;
                appVM.TranslationSettingsChanged -= OnTranslationSettingsChanged;
                appVM.TranslationSettingsChanged += OnTranslationSettingsChanged;

                AppList.Add(app);

                CurrentAppUtil.GetImage(appType);
                //把所有账户都加到数据源
                VM.AppList.Add(appVM);

                // AddPage collapses the page again, so the new account is listed but not shown
                // until it is selected.
                AddPage(app);
            };
        }
        /// <summary>
        /// Runs once from OnInitialized. It creates a page for every view model in the main
        /// window's list, puts all pages in the content panel, filters AppListHeader for the
        /// current category, and shows and selects the first match, raising AppChanged for it.
        /// </summary>
        private void TabControlItems()
        {
            var VM = (MainWindowVM)this.DataContext;

            foreach (var p in VM.AppList)
            {
                App.AppFactory appFactory = new App.AppFactory();
                BaseApp app = appFactory.CreateApp(p.AppType, p.ID);
                app.ID = p.ID;
                app.AppName = p.AppName;
                app.CurrentUser = p.CurrentUser;
                app.ProxyIP = p.ProxyIP;
                app.DataContext = p;
                app.CommandContext = p;//模拟绑定事件无法运行问题
                p.CurrentUserChange -= OnCurrentUserChange;
                p.CurrentUserChange += OnCurrentUserChange;
                p.PlaceholderChanged -= OnPlaceholderChangede;
                p.PlaceholderChanged += OnPlaceholderChangede;
                p.TranslationSettingsChanged -= OnTranslationSettingsChanged;
                p.TranslationSettingsChanged += OnTranslationSettingsChanged;

                AppList.Add(app);
            }

            foreach (var p in AppList)
            {
                this.AddPage(p);
            }
            if (CurrentAppType != null)
            {
                // For the ungrouped category, only accounts whose AppGroup is null are listed, and
                // only when the category is a group.
                if (CurrentAppType.AppName == CurrentAppUtil.Ungrouped)
                {
                    foreach (var p in AppList)
                    {
                        if (CurrentAppType.IsGroup && (p.DataContext as BaseAppVM).AppGroup == null)
                        {
                            p.Visibility = Visibility.Collapsed;
                            AppListHeader.Add(p);
                        }
                    }
                }
                else
                {
                    foreach (var p in AppList)
                    {
                        if (CurrentAppType != null)
                        {
                            if (!CurrentAppType.IsGroup
                                && p.AppType == CurrentAppType.AppType
                                || CurrentAppType.IsGroup
                                    && (p.DataContext as BaseAppVM).AppGroup == CurrentAppType.AppName)
                            {
                                AppListHeader.Add(p);
                            }
                        }
                    }
                }
            }

            if (AppListHeader.Count > 0)
            {
                if (CurrentApp != null)
                {
                    CurrentApp.Visibility = Visibility.Collapsed;
                }
                var baseApp = AppListHeader[0];
                CurrentApp = baseApp;
                CurrentApp.Visibility = Visibility.Visible;
                CurrentAppVM = (CurrentApp.DataContext as BaseAppVM);
                OnAppChanged(baseApp.ID);
            }
        }

        /// <summary>
        /// Pages are always collapsed on insertion, so only the selection code makes one visible.
        /// The default index of -1 appends; Sleep passes the old position so the replacement keeps
        /// its place.
        /// </summary>
        private void AddPage(BaseApp tabItem, int index = -1)
        {
            tabItem.Visibility = Visibility.Collapsed;
            if (index == -1)
            {
                content.Children.Add(tabItem);
                return;
            }
            content.Children.Insert(index, tabItem);
        }
        /// <summary>
        /// Runs on every CurrentAppType change. It rebuilds AppListHeader with the same filter as
        /// TabControlItems, sorts it by AppOrder, and makes the first account current; an empty
        /// category leaves CurrentApp unchanged.
        /// </summary>
        [PropertyChanged("CurrentAppType")]
        private void InitTabControlItems(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            if (AppList == null)
            {
                return;
            }
            //重选账户后隐藏前一个账户，会影响新账户捕捉user值
            if (CurrentApp != null)
            {
                CurrentApp.Visibility = Visibility.Collapsed;
            }

            AppListHeader.Clear();

            if (CurrentAppType != null)
            {
                if (CurrentAppType.AppName == CurrentAppUtil.Ungrouped)
                {
                    foreach (var p in AppList)
                    {
                        if (CurrentAppType.IsGroup && (p.DataContext as BaseAppVM).AppGroup == null)
                        {
                            p.Visibility = Visibility.Collapsed;
                            AppListHeader.Add(p);
                        }
                    }
                }
                else
                {
                    foreach (var p in AppList)
                    {
                        if (CurrentAppType != null)
                        {
                            if (!CurrentAppType.IsGroup
                                && p.AppType == CurrentAppType.AppType
                                || CurrentAppType.IsGroup
                                    && (p.DataContext as BaseAppVM).AppGroup == CurrentAppType.AppName)
                            {
                                p.Visibility = Visibility.Collapsed;
                                AppListHeader.Add(p);
                            }
                        }
                    }
                }
            }


            AppListHeader.Sort((x, y) =>
            {
                return (x.DataContext as BaseAppVM).AppOrder.CompareTo((y.DataContext as BaseAppVM).AppOrder);
            });
            // Sets the property to the collection just sorted, so its bindings are handed the new
            // order.
            AppListHeader = AppListHeader;
            if (AppListHeader.Count > 0)
            {
                var baseApp = AppListHeader[0];
                CurrentApp = baseApp;
                // The page is made visible through Invoke, while CurrentAppVM and AppChanged are
                // set straight away.
                Invoke(() =>
                {
                    CurrentApp.Visibility = Visibility.Visible;
                });
                CurrentAppVM = (CurrentApp.DataContext as BaseAppVM);
                OnAppChanged(baseApp.ID);
            }
        }

        /// <summary>
        /// Finds the nearest earlier account of the same app type and swaps AppOrder values with
        /// the account at start. It then swaps the two pages at those indices of AppList, so
        /// AppList is expected to be in the same order as the main window's list. For example, with
        /// [WhatsApp 0, Telegram 1, WhatsApp 2] and start 2, index 0 matches and the two WhatsApp
        /// accounts swap orders 0 and 2.
        /// </summary>
        private void ExchangeUp(string AppType,int start) 
        {
            if (start-1<0) 
            {
                return;
            }
            var VM = (MainWindowVM)this.DataContext;
            for (int i = start-1; i >= 0; i--)
            {
                var appVM = VM.AppList[i];
                if (appVM.AppType.ToString() == AppType)
                {
                    appVM.AppOrder = start;
                    VM.AppList[start].AppOrder = i;

                    var s = AppList.Find(p => p.ID == VM.AppList[start].ID);
                    var m = AppList.Find(p => p.ID == appVM.ID);
                    AppList[i] = s;
                    AppList[start] = m;
                    return;
                }
            }
        }
        /// <summary>
        /// Mirror of ExchangeUp that scans forward and renumbers each visited account to its index
        /// before testing it; the first later account of the same type swaps order and page
        /// position with the one at start.
        /// </summary>
        private void ExchangeDown(string AppType, int start) 
        {
            var VM = (MainWindowVM)this.DataContext;
            if (start+1> VM.AppList.Count)
            {
                return;
            }
            for (int i = start+1; i < VM.AppList.Count; i++)
            {
                var appVM = VM.AppList[i];
                appVM.AppOrder = i;
                if (appVM.AppType.ToString() == AppType)
                {
                    appVM.AppOrder = start;
                    VM.AppList[start].AppOrder = i;

                    var s = AppList.Find(p => p.ID == VM.AppList[start].ID);
                    var m = AppList.Find(p => p.ID == appVM.ID);
                    AppList[i] = s;
                    AppList[start] = m;

                    return;
                }
            }
        }

        /// <summary>
        /// 移动排序操作
        /// </summary>
        /// <param name="targetid"></param>
        /// <param name="sourceid"></param>
        public void DropExchange(string targetid, string sourceid)
        {
            var VM = (MainWindowVM)this.DataContext;

            //获取当前应用列表并根据顺序进行排序
            VM.AppList.Sort((x, y) =>
            {
                return x.AppOrder.CompareTo(y.AppOrder);
            });
            var sourceApp = VM.AppList.Find(p => p.ID == sourceid);
            int index = VM.AppList.FindIndex(p => p.ID == targetid);
            // The target's index is taken before the source is removed. Dragging downwards
            // therefore puts the source just after the target: dropping A onto C in A B C D gives
            // B C A D.
            VM.AppList.Remove(sourceApp);
            VM.AppList.Insert(index, sourceApp);
            for (int i = 0; i < VM.AppList.Count; i++)
            {
                VM.AppList[i].AppOrder = i;
            }
            VM.UpdateList();

            AppList.Sort((x, y) =>
            {
                return (x.DataContext as BaseAppVM).AppOrder.CompareTo((y.DataContext as BaseAppVM).AppOrder);
            });

            Collection<BaseApp> NewAppList = new Collection<BaseApp>();
            foreach (var p in AppList)
            {
                if (CurrentAppType != null)
                {
                    if (!CurrentAppType.IsGroup
                          && p.AppType == CurrentAppType.AppType
                          || CurrentAppType.IsGroup
                              && (p.DataContext as BaseAppVM).AppGroup == CurrentAppType.AppName)
                    {
                        NewAppList.Add(p);
                    }
                }
            }
            AppListHeader = NewAppList;
        }

        /// <summary>
        /// 上移账户操作
        /// </summary>
        public void MoveUp(object sender, RoutedEventArgs eventArgs)
        {
            var btn = (MenuItem)sender;

            var id = btn.Tag.ToString();

            var VM = (MainWindowVM)this.DataContext;

            #region
            VM.AppList.Sort((x, y) =>
            {
                return x.AppOrder.CompareTo(y.AppOrder);
            });
            for (int i = 0; i < VM.AppList.Count; i++)
            {
                var appVM = VM.AppList[i];
                appVM.AppOrder = i;
                if (appVM.ID == id)
                {
                    ExchangeUp(appVM.AppType.ToString(), i);
                }
            }
            #endregion
            VM.UpdateList();

            #region
            AppListHeader.Sort((x, y) =>
            {
                return (x.DataContext as BaseAppVM).AppOrder.CompareTo((y.DataContext as BaseAppVM).AppOrder);
            });
            AppListHeader = AppListHeader;
            #endregion
        }
        /// <summary>
        ///  下移账户操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        public void MoveDown(object sender, RoutedEventArgs eventArgs)
        {
            var btn = (MenuItem)sender;

            var id = btn.Tag.ToString();

            var VM = (MainWindowVM)this.DataContext;

            #region
            VM.AppList.Sort((x, y) =>
            {
                return x.AppOrder.CompareTo(y.AppOrder);
            });


            for (int i = VM.AppList.Count - 1; i >= 0; i--)
            {
                var appVM = VM.AppList[i];
                appVM.AppOrder = i;
                if (appVM.ID == id)
                {
                    ExchangeDown(appVM.AppType.ToString(), i);
                }
            }
            #endregion
            VM.UpdateList();

            #region
            AppListHeader.Sort((x, y) =>
            {
                return (x.DataContext as BaseAppVM).AppOrder.CompareTo((y.DataContext as BaseAppVM).AppOrder);
            });
            AppListHeader = AppListHeader;
            #endregion
        }
        //睡眠账户操作
        public void Sleep(object sender, RoutedEventArgs eventArgs)
        {
            var btn = (MenuItem)sender;

            var id = btn.Tag.ToString();

            var baseApp = AppList.Find(p => p.ID == id);
            var i = AppList.FindIndex(p => p.ID == id);
            var j = AppListHeader.FindIndex(p => p.ID == id);
            var vm = baseApp.DataContext as BaseAppVM;

            App.AppFactory appFactory = new App.AppFactory();
            BaseApp app = appFactory.CreateApp(vm.AppType, vm.ID);
            app.ID = vm.ID;
            app.AppName = vm.AppName;
            app.CurrentUser = vm.CurrentUser;
            app.ProxyIP = vm.ProxyIP;
            app.DataContext = vm;
            app.CommandContext = vm;
            vm.CurrentUserChange -= OnCurrentUserChange;
            vm.CurrentUserChange += OnCurrentUserChange;
            vm.PlaceholderChanged -= OnPlaceholderChangede;
            vm.PlaceholderChanged += OnPlaceholderChangede;
            vm.TranslationSettingsChanged -= OnTranslationSettingsChanged;
            vm.TranslationSettingsChanged += OnTranslationSettingsChanged;

            AppList[i] = app;
            AppListHeader[j] = app;
            //移除原来的
            content.Children.Remove(baseApp);
            // The old page is taken out of the panel before its browser is closed, and the
            // replacement is inserted at the old AppList index.
            baseApp.CloseBrowser();
            AddPage(app, i);
            if (CurrentApp == baseApp)
            {
                CurrentApp = app;
                app.Visibility = Visibility.Visible;
            }
        }

        public void EditChat(object sender, RoutedEventArgs eventArgs)
        {
            // The button's Tag holds the account ID; the other fields of the dialog come from the
            // stored chat record.
            var id = ((FaButton)sender).Tag.ToString();
            var VM = (MainWindowVM)this.DataContext;
            var chat = VM.GetChat(id);
            var model = new EditChatVM(id);
            model.AppName = chat.AppName;
            model.AppId = id;
            var editChat = new EditChatWindow
            {
                DataContext = model,
                CommandContext = model,
            };
            // ShowDialogSync returns only after the dialog closes, so model.AppName is the edited
            // name when it is copied into both lists.
            editChat.ShowDialogSync();

            for (int i = 0; i < VM.AppList.Count; i++)
            {
                if (VM.AppList[i].ID == id)
                {
                    VM.AppList[i].AppName = model.AppName;
                }
            }
            for (int i = 0; i < AppList.Count; i++)
            {
                if (AppList[i].ID == id)
                {
                    AppList[i].AppName = model.AppName;
                }
            }
            VM.UpdateList();
        }



        /// <summary>
        /// Only the OK result deletes; any other answer leaves everything untouched. The stored
        /// record goes first, then matching entries in all three lists, each walked backwards so
        /// RemoveAt does not skip the next element.
        /// </summary>
        public void DeleteChat(object sender, RoutedEventArgs eventArgs)
        {
            if (Controls.MessageBox.MessageBox.Show("是否删除？", "提示", Controls.MessageBox.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                var id = ((FaButton)sender).Tag.ToString();
                var VM = (MainWindowVM)this.DataContext;
                VM.RemoveChat(id);
                for (int i = VM.AppList.Count - 1; i >= 0; i--)
                {
                    if (VM.AppList[i].ID == id)
                    {
                        VM.AppList.RemoveAt(i);
                    }
                }
                for (int i = AppList.Count - 1; i >= 0; i--)
                {
                    if (AppList[i].ID == id)
                    {
                        //移除账户页并关闭其浏览器（同休眠）
                        content.Children.Remove(AppList[i]);
                        AppList[i].CloseBrowser();
                        AppList.RemoveAt(i);
                    }
                }
                for (int i = AppListHeader.Count - 1; i >= 0; i--)
                {
                    if (AppListHeader[i].ID == id)
                    {
                        AppListHeader.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>
        /// 点击账户切换账户
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        private void SelectedItem(CpfObject s, CPFPropertyChangedEventArgs e)
        {
            var app = (BaseApp)e.NewValue;
            if (CurrentApp != null)
            {
                CurrentApp.Visibility = Visibility.Collapsed;
            }
            if (app == null)
            {
                return;
            }
            if (CurrentApp != null && CurrentApp.ID == app.ID)
            {
                return;
            }
            CurrentApp = app;
            if (CurrentApp != null)
            {
                CurrentApp.Visibility = Visibility.Visible;
            }

            if (app != null)
            {
                // Setting CurrentAppVM moves the event subscriptions and may update
                // CurrentContact; the contact read below is taken after that.
                CurrentAppVM = (app.DataContext as BaseAppVM);
                aITransVM.IgnoreUpdate = true;
                aITransVM.ID = CurrentAppVM.ID;

                aITransVM.IsOpenAIReply = CurrentAppVM.IsOpenAIReply;

                aITransVM.CurrentContact = CurrentContact;
                aITransVM.LangTarget = CurrentAppVM.LangTarget;
                aITransVM.Init();

                OnAppChanged(app.ID);
                aITransVM.IgnoreUpdate = false;
            }
        }
        /// <summary>
        /// 切换账户事件
        /// </summary>
        public event EventHandler<string> AppChanged
        {
            add => AddHandler(value);
            remove => RemoveHandler(value);
        }
        protected void OnAppChanged(string id)
        {
            OnAppChanged(new AppChangedEventArgs(id));
        }
        protected virtual void OnAppChanged(AppChangedEventArgs e)
        {
            RaiseEvent(ref e);
        }
        /// <summary>
        /// Closes every page's browser and empties AppList. It returns true when there were pages
        /// to close and false when the list was empty.
        /// </summary>
        public bool Close()
        {
            if (AppList != null && AppList.Count > 0)
            {
                foreach (var b in AppList)
                {
                    b.CloseBrowser();
                }
                AppList.Clear();
                return true;
            }
            return false;
        }

        /// <summary>
        /// True keeps the left panel wide with labelled buttons; false narrows it.
        /// </summary>
        [PropertyMetadata(true)]
        public bool ShowOrHide
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Recomputed from ShowOrHide: 140 pixels when shown, 60 when hidden. The left column binds
        /// to it only in landscape mode.
        /// </summary>
        [Computed(nameof(ShowOrHide))]
        public int LeftWidth
        {
            get
            {
                if (ShowOrHide)
                {
                    return 140;
                }
                return 60;
            }
        }

        /// <summary>
        /// Runs on the button or on Enter and has two modes. In send mode, with a stored
        /// translation in send.Tag, it sends that text through the page. Otherwise it checks the
        /// character quota, translates the input on the chosen route, writes both texts to the
        /// page, and enters send mode. A missing conversation, a negative quota, or input that is
        /// empty once newlines are removed stops it before anything changes.
        /// </summary>
        private async Task TransMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (aITransVM.SelectHeader == null)
            {
                Controls.MessageBox.MessageBox.Show("请选择一个会话！", "提醒");
                return;
            }
            if (CurrentUserUtil.Instance.AiChar < 0)
            {
                Controls.MessageBox.MessageBox.Show("AI可用量不足！", "提醒");
                return;
            }
            if (msgInput.Text.Replace("\n", "") == "")
            {
                return;
            }

            Picture loading = FindPresenterByName<Picture>("waiting");
            Button send = FindPresenterByName<Button>("send");

            // 防止重复点击（loading 显示时不允许再次调用）
            if (send.Visibility == Visibility.Collapsed) return;

            loading.Visibility = Visibility.Visible;
            send.Visibility = Visibility.Collapsed;
            try
            {

            StringBuilder sb = new StringBuilder();
            string text = msgInput.Text;

            // 是否触发中文拦截
            bool isChineseIntercept = false;

            // 处理回车发送翻译回复
            if (IsSendMode && send.Tag != null)
            {
                var applyText = send.Tag.ToString();

                // 检查输出结果是否为中文，且已启用拦截功能
                isChineseIntercept = CurrentAppVM.SendInterceptChinese && TranslateHelper.ContainsChinese(applyText);

                if (isChineseIntercept)
                {
                    // 中文拦截模式下，弹出对话框并自动复制源语言到输入框
                    CurrentAppVM.ForbidChineseInfo(applyText);
                }
                else
                {
                    // These page types get ShowTransMsg(false, "") before SendEnter; the rest only
                    // get SendEnter.
                    if (CurrentApp.AppType == enumAppType.Telegram
                         || CurrentApp.AppType == enumAppType.WhatsApp
                         || CurrentApp.AppType == enumAppType.Line
                         || CurrentApp.AppType == enumAppType.Facebook
                         || CurrentApp.AppType == enumAppType.Messenger
                         || CurrentApp.AppType == enumAppType.Tiktok)
                    {
                        await CurrentApp.ShowTransMsg(false, "");
                    }
                    await CurrentApp.SendEnter();
                }
                // 发送完毕后清空草稿与翻译缓存，避免下次误用旧值
                msgInput.Text = "";
                send.Tag = null;
                IsSendMode = false;
            }
            else if (await Globals.CheckAvailableCharAndShowWarning(text.Length, typeof(Controls.MessageBox.MessageBox)))
            {
                var startTime = DateTime.Now;
                var translateHistoryAdd = new TranslateHistoryListModel
                {
                    ID = IdGeneratorUtil.NextId().ToString(),
                    AppId = CurrentApp.ID,
                    AppType = enumAppType.WhatsApp.ToString(),
                    AppName = CurrentApp.AppName,
                    ConversationId = CurrentContact,
                    IsGroup = false,
                    IsSentByMe = true,
                    LangTarget = CurrentAppVM.SendLangTarget,
                    Lang = aITransVM.LangTarget
                };
                var sendtext = "";
                try
                {
                    // Translation uses TransRoute from the translation-model select, not the Model
                    // used for suggested replies.
                    string model = aITransVM.TransRoute;
                    var response = await openAiChatVM.CompletionJson(model, CurrentApp.AppType, CurrentAppVM.SendLangTarget, text);
                    sb.Append(response);
                    sendtext = response;
                }
                catch (Exception)
                {
                    translateHistoryAdd.Succeeded = false;
                }


                // After a failed request sendtext is still empty, so the interception check is
                // false and SetMessage receives an empty translation.
                isChineseIntercept = CurrentAppVM.SendInterceptChinese && TranslateHelper.ContainsChinese(sendtext);

                if (isChineseIntercept)
                {
                    // 中文拦截模式下，弹出对话框并自动复制源语言到输入框
                    CurrentAppVM.ForbidChineseInfo(sendtext);
                }
                else
                {
                    // 将原文（翻译后的文本）写入输入框并切换发送按钮模式
                    await CurrentApp.SetMessage(sendtext, text);
                    // The history record is written only on this path; an intercepted translation
                    // is not saved.
                    translateHistoryAdd.Message = this.msgInput.Text;
                    var messageHash = Globals.Instance.GenerateHash(CurrentAppVM.SendLangTarget + this.msgInput.Text);

                    translateHistoryAdd.TranslatedText = sendtext;
                    translateHistoryAdd.MessageHash = messageHash;
                    translateHistoryAdd.TranslationRoute = aITransVM.TransRoute;
                    translateHistoryAdd.CreatedAt = DateTime.Now;
                    translateHistoryAdd.ElapsedMilliseconds = (long)(DateTime.Now - startTime).TotalMilliseconds;

                    translateService.AddTranslateHistory(translateHistoryAdd);

                    // 保存翻译结果，下次回车直接发送
                    send.Tag = sendtext;
                    IsSendMode = true;
                }
            }
            // 中文拦截模式下不自动聚焦输入框，用户需要主动点击对话框的关闭按钮
            if (!isChineseIntercept)
            {
                this.msgInput.Focus();
                FocusMacRenderViewForKeyboard();
            }
            }
            finally
            {
                // Runs even when a call throws, so the send button always comes back and the
                // duplicate-click guard cannot stay locked.
                loading.Visibility = Visibility.Collapsed;
                send.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 把键盘焦点聚焦到 MonoMac 引擎的 RenderView（macOS）。
        /// 反射调用 WindowImpl+MacFocusHelper.FocusRenderViewForKeyboard()；找不到对应类型（如 Windows/Linux）则跳过。
        /// </summary>
        private static void FocusMacRenderViewForKeyboard()
        {
            // Searches every loaded assembly for the helper type by name and calls its public
            // static method without arguments. Where no assembly defines the type, nothing is
            // invoked.
            var helper = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("MonoMac.WindowImpl+MacFocusHelper", throwOnError: false))
                .FirstOrDefault(t => t != null);
            helper?.GetMethod("FocusRenderViewForKeyboard",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                  ?.Invoke(null, null);
        }

        //结束录音
        private void CancelAudioMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (cts != null)
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// 开始调用语音识别
        /// </summary>
        private async void AudioMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            // 先取消旧录音会话，防止并发读取/重复写入追加结果
            CancellationTokenSource recordingCts;
            // Cancelling the previous source ends any earlier session still reading, so two loops
            // never write segments at the same time.
            if (cts != null) cts.Cancel();
            cts = new CancellationTokenSource();
            recordingCts = cts;

            // 新一轮录音开始即清空上一轮的识别结果
            AllResults.Clear();
            // Without microphone access the new source is disposed, and cts is cleared only if no
            // later press has replaced it.
            if (!await AudioPermissionUtil.EnsureMicrophoneAccessAsync())
            {
                recordingCts.Dispose();
                if (ReferenceEquals(cts, recordingCts)) cts = null;
                Controls.MessageBox.MessageBox.Show("请在系统设置中允许通译达访问麦克风。", "麦克风权限");
                return;
            }
            int frameLength = 512;
            int sampleRate = 16000;
            // 16000 samples per second × 2 bytes × 12000 ms / 1000 = 384,000 bytes, so a
            // continuous stream of speech is cut into segments of 12 seconds.
            long maxSegmentBytes = sampleRate * 2L * 12000L / 1000L;
            int MAX_CONCURRENT = 3;
            // Shared by every segment of this session; at most three recognition requests are in
            // flight, and later segments wait for a slot.
            var semaphore = new SemaphoreSlim(MAX_CONCURRENT);
            int segmentCounter = 0;
            var processingTasks = new List<Task<(int id, string text)>>();
            var tasksLock = new object();

            CPF.Controls.Button audio = FindPresenterByName<CPF.Controls.Button>("audio");
            // False shows the waveform animation in the popup; it becomes true once recording
            // stops and recognition is awaited.
            IsLoading = false;
            ShowVoicePopup(audio);

            await Task.Run(() =>
            {
                // 假设默认设备
                PvRecorder? recorder = null;
                try
                {
                    recorder = PvRecorder.Create(frameLength, -1, bufferedFramesCount: 50);
                    MemoryStream? ms = new MemoryStream();
                    try
                    {
                        recorder.Start();
                        int silenceFrames = 0;
                        bool hasSpeech = false;
                        // 收到停止信号后再多读一段小尾巴（排空捕获缓冲区，防止末尾语音被截断）
                        int tailDrainRemaining = -1;

                        // Writes zero bytes for the given length: 500 ms is 16000 × 2 × 500 / 1000
                        // = 16,000 bytes.
                        void AppendSilence(MemoryStream stream, int milliseconds)
                        {
                            int silenceBytes = sampleRate * 2 * milliseconds / 1000;
                            stream.Write(new byte[silenceBytes], 0, silenceBytes);
                        }

                        // Takes a copy of the buffer, empties it, and starts recognition on the
                        // copy with the next sequence number, so recording can continue into the
                        // same stream. The id, not the finishing order, later decides where the
                        // text goes.
                        void RunCheckCurrentSegment(bool addTrailingSilence = false)
                        {
                            if (ms.Length == 0)
                                return;

                            if (addTrailingSilence)
                            {
                                // 给这段末尾加静音：利于 VAD/识别模型确认说话结束
                                AppendSilence(ms, 500);
                            }

                            var currentPcmBytes = ms.ToArray();
                            ms.SetLength(0);

                            int currentId = Interlocked.Increment(ref segmentCounter);
                            var task = ProcessSegmentAsync(currentPcmBytes, sampleRate, currentId, semaphore);
                            lock (tasksLock)
                            {
                                processingTasks.Add(task);
                            }
                        }
                        while (true)
                        {
                            // 请求停止时不立刻退出：继续读取 18 帧的小尾巴，
                            // 把停止瞬间仍在缓冲区里的末尾语音读完，避免句子结尾被截断
                            bool stopRequested = recordingCts.Token.IsCancellationRequested;
                            if (stopRequested && tailDrainRemaining < 0)
                            {
                                // 18 frames of 512 samples is about 576 ms of audio still read
                                // after the stop signal.
                                tailDrainRemaining = 18;
                            }
                            if (stopRequested && tailDrainRemaining <= 0)
                                break;

                            short[] bufferFrame = recorder.Read();
                            // The tail counter goes down only on frames read after the stop
                            // request; null or empty frames still use up the tail, so the loop
                            // ends after 18 reads.
                            if (stopRequested) tailDrainRemaining--;
                            if (bufferFrame == null)
                                continue;
                            if (bufferFrame.Length <= 0)
                                continue;

                            // Frames are never empty here, because of the checks above, so the RMS
                            // division always has a non-zero length.
                            double rms = CalculateRms(bufferFrame);
                            byte[] pcmBytes = new byte[bufferFrame.Length * 2];
                            Buffer.BlockCopy(bufferFrame, 0, pcmBytes, 0, pcmBytes.Length);

                            // The threshold is on normalised amplitude, so a frame whose samples
                            // all have magnitude 200 (200 / 32768 ≈ 0.0061) counts as speech,
                            // while magnitude 100 (≈ 0.0031) counts as silence.
                            if (rms > 0.0035)
                            {
                                hasSpeech = true;
                                silenceFrames = 0;
                                ms.Write(pcmBytes, 0, pcmBytes.Length);

                                if (ms.Length >= maxSegmentBytes)
                                {
                                    RunCheckCurrentSegment(addTrailingSilence: true);
                                }
                            }
                            else
                            {
                                // Quiet frames are kept only after speech has started, so leading
                                // silence is dropped while pauses inside a phrase stay in the
                                // segment.
                                if (hasSpeech)
                                {
                                    silenceFrames++;
                                    ms.Write(pcmBytes, 0, pcmBytes.Length);
                                    // 55 quiet frames of 32 ms each is about 1.76 seconds of
                                    // pause, which closes the segment without extra silence,
                                    // because the trailing quiet frames are already in it.
                                    if (silenceFrames >= 55)
                                    {
                                        silenceFrames = 0;
                                        hasSpeech = false;
                                        if (ms.Length > 0)
                                        {
                                            RunCheckCurrentSegment(addTrailingSilence: false);
                                        }
                                    }
                                }
                            }
                        }
                        // Whatever is left when the tail has been read becomes the last segment,
                        // padded with 500 ms of silence.
                        if (ms.Length > 0)
                        {
                            RunCheckCurrentSegment(addTrailingSilence: true);
                        }
                    }
                    finally
                    {
                        ms?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Audio error: " + ex.Message);
                }
                finally
                {
                    // Stop and Dispose run even when creating or reading the recorder failed;
                    // failures are only logged.
                    recorder?.Stop();
                    recorder?.Dispose();
                }
            });
            // Recording has ended, so the popup switches from the waveform to the loading picture
            // while recognition finishes.
            IsLoading = true;
            var result = await Task.Run(async () =>
            {
                // 录音线程已退出，这里等待所有识别任务完毕再计算
                Task<(int id, string text)>[] tasks;
                lock (tasksLock)
                {
                    // The list is copied under the lock the recording loop used, then awaited.
                    // Failed segments return empty text, so WhenAll completes for all of them.
                    tasks = processingTasks.ToArray();
                }

                var results = await Task.WhenAll(tasks);
                return results.OrderBy(r => r.id).ToList();
            });

            // 按ID顺序合并结果到 AllResults
            lock (ResultLock)
            {
                foreach (var r in result)
                {
                    AllResults.Add(r.text);
                }
            }

            Console.WriteLine("\n=== 完整转录（按顺序） ===");
            lock (ResultLock)
            {
                // 过滤掉空字符串，避免拼接出现多余空格
                var fullText = string.Concat(AllResults.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()));
                msgInput.Text = fullText;
            }



            voicePopup.Hide();
            // 录音会话结束后释放本轮使用的取消令牌
            recordingCts.Dispose();
            // cts is cleared only when it still belongs to this session; a newer press keeps its
            // own source.
            if (ReferenceEquals(cts, recordingCts)) cts = null;
            this.msgInput.Focus();
            // Automatic translation needs a selected contact; otherwise the recognised text just
            // stays in the input box.
            if (CurrentContact != null)
            {
                await TransMsg(null, null);
            }
        }

        /// <summary>
        /// Root mean square of the samples scaled to the range -1..1. For example, samples of 16384
        /// and -16384 give 0.5.
        /// </summary>
        private static double CalculateRms(short[] samples)
        {
            double sum = 0;
            foreach (short s in samples)
            {
                double normalized = s / 32768.0; // 16-bit => [-1,1]
                sum += normalized * normalized;
            }
            return Math.Sqrt(sum / samples.Length);
        }

        /// <summary>
        /// 异步处理单个segment的语音识别
        /// </summary>
        private static async Task<(int id, string text)> ProcessSegmentAsync(
            byte[] pcmBytes,
            int sampleRate,
            int segmentId,
            SemaphoreSlim semaphore)
        {
            try
            {
                await semaphore.WaitAsync();
                // 创建WAV
                var wavData = CreateWav(pcmBytes, sampleRate);
                var result = await TranslateHelper.AudioToText(CurrentUserUtil.Instance.CurrentUser.AccessToken, wavData);
                Console.WriteLine($"[识别完成 #{segmentId}] {result}");
                return (segmentId, result ?? "");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Segment {segmentId} 错误] {ex.Message}");
                return (segmentId, "");
            }
            finally
            {
                // Every slot taken by WaitAsync is given back here, whether recognition succeeded
                // or threw.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Cancels only the recording session in progress; the awaiting AudioMsg call still
        /// finishes recognition and fills the input box.
        /// </summary>
        public void StopAudio()
        {
            // 只取消当前录音会话；后台录音线程退出后会等待本会话识别任务完成并填充 msgInput.Text
            cts?.Cancel();
        }

        /// <summary>
        /// Wraps raw 16-bit mono PCM in a 44-byte RIFF/WAVE header. A 384,000-byte segment gives a
        /// RIFF size of 384,036, a byte rate of 32,000 at 16 kHz, and a file of 384,044 bytes.
        /// </summary>
        private static byte[] CreateWav(byte[] pcmData, int sampleRate)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            int byteRate = sampleRate * 2; // 16bit * mono

            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size covers everything after this field: the 4 bytes of "WAVE", the 24-byte
            // fmt chunk, and the 8-byte data chunk header plus the data, which comes to 36 + data
            // length.
            bw.Write(36 + pcmData.Length);
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));

            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);          // PCM chunk size
            bw.Write((short)1);    // PCM format
            bw.Write((short)1);    // 单声道
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write((short)2);    // block align
            bw.Write((short)16);   // bits per sample

            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(pcmData.Length);
            bw.Write(pcmData);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Creates the popup above the talk button on first use, with its two pictures bound to
        /// IsLoading, and later calls only show it again.
        /// </summary>
        private void ShowVoicePopup(Button audio)
        {
            if (voicePopup == null)
            {
                voicePopup = new Popup
                {
                    PlacementTarget = audio, // 弹在这个按钮旁边
                    CanActivate = false,
                    Placement = PlacementMode.Top,
                    MarginBottom = 20,
                    Background = null,
                };
                var border = new Border
                {
                    Background = "#4CAF50",
                    BorderFill = "#FFF",
                    CornerRadius = "12",
                    Padding = new Thickness(8),
                    Width = 120,
                    Height = 60,
                    Child = new Panel
                    {
                        Children = {
                            new Picture
                            {
                                Stretch = CPF.Controls.Stretch.Fill,
                                Source = "res://TransApp/Resources/waveform.gif"
                                ,Width = 80
                                ,Height = 30
                                ,Bindings = {
                                        { nameof(Visibility), nameof(IsLoading), this , BindingMode.OneWay , (bool a) => (!a)? Visibility.Visible : Visibility.Collapsed , null},
                                }
                            },
                            new Picture
                            {
                                Stretch = CPF.Controls.Stretch.Fill,
                                Source = "res://TransApp/Resources/loading.gif",
                                Width = 30
                                ,Height = 30
                                ,Bindings = {
                                        { nameof(Visibility), nameof(IsLoading), this , BindingMode.OneWay , (bool a) => (a)? Visibility.Visible : Visibility.Collapsed , null},
                                }
                            }
                        }
                    }
                };
                voicePopup.Children.Add(border);
            }

            voicePopup.Show();
        }

        /// <summary>
        /// Clears the compose box; this also fires the TextChanged handler, which drops send mode
        /// when it is set.
        /// </summary>
        internal void clearInputMessage()
        {
            this.msgInput.Text = "";
        }
        /// <summary>
        /// False while recording and true while recognition is awaited; the popup's waveform and
        /// loading pictures bind to it in opposite senses.
        /// </summary>
        [PropertyMetadata(false)]
        public bool IsLoading
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        #endregion
    }
}
