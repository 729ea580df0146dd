/*
 * Hosts a chat-style AI translation panel: the user types or dictates text, the text is streamed
 * to a chat model through OpenAiChatVM, and the reply is shown as labelled segments in a read-only
 * history box. aITransVM holds the shared state: the Messages history, the chosen Model and the
 * chosen prompt header (SelectHeader). DisplayMessages redraws that history whenever the contact
 * changes, and StreamAnswer appends new turns to it. Dictation runs between the audio button's
 * MouseDown (AudioMsg) and MouseUp (CancelAudioMsg). The two are linked through cts, and the
 * recognised text is written into msgInput. AppCenter must be assigned before initialisation,
 * because the bindings and OnInitialized read it without a null check.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TransApp.View;
using TransApp.Core;
using Pv;
using CPF.Input;
using System.IO;
using CPF.Documents;
using Color = CPF.Drawing.Color;
using TextAlignment = CPF.Drawing.TextAlignment;
using TransApp.Utils;
using TransApp.Core.Service.impl;
using TransApp.ViewModel;
using TransApp.Core.Utils;
using TransApp.Controls;

namespace TransApp.View
{

    internal class AITransView : Control
    {
        private TextBox msgInput;
        private ComboBox langComboBox;

        /// <summary>
        /// Created anew for each dictation press in AudioMsg. Cancelling it through CancelAudioMsg
        /// or StopAudio ends the recording loop.
        /// </summary>
        CancellationTokenSource cts;



        /// <summary>
        /// Avatar fill for assistant messages, set from the model selector. AddLeftMessage reads it
        /// only when it builds a header, so a change affects only messages created after it.
        /// </summary>
        [UIPropertyMetadata(null, UIPropertyOptions.AffectsRender)]

        public ViewFill EllipseFill
        {
            get { return GetValue<ViewFill>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The setter unsubscribes from the old centre before storing the new one, so only the
        /// current centre can push CurrentAppVM changes into this view.
        /// </summary>
        internal AppCenterView AppCenter
        {
            get { return GetValue<AppCenterView>(); }
            set
            {
                if (AppCenter != null)
                {
                    AppCenter.PropertyChanged -= CurrentAppVM_PropertyChanged;
                }
                SetValue(value);
                if (AppCenter != null)
                {
                    AppCenter.PropertyChanged += CurrentAppVM_PropertyChanged;

                    // Copied immediately because the PropertyChanged subscription reports only
                    // later changes, not the value already present.
                    CurrentAppVM = AppCenter.CurrentAppVM;

                }
                else
                {
                    CurrentAppVM = null;
                }

            }
        }

        /// <summary>
        /// Only CurrentAppVM changes are forwarded; every other property change on the centre is
        /// ignored.
        /// </summary>
        private void CurrentAppVM_PropertyChanged(object sender, CPF.CPFPropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(CurrentAppVM))
            {
                CurrentAppVM = (BaseAppVM)e.NewValue;
            }
        }

        public BaseAppVM CurrentAppVM
        {
            get { return GetValue<BaseAppVM>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Resolved from the container when the view is constructed. aITransVM is also the grid's
        /// DataContext and CommandContext, so bindings such as Model, Header and SelectHeader refer
        /// to it.
        /// </summary>
        OpenAiChatVM openAiChatVM = IocUtil.Instance.Resolve<OpenAiChatVM>();
        AITransVM aITransVM = IocUtil.Instance.Resolve<AITransVM>();
        public AITransView()
        {

        }

        /// <summary>
        /// System prompt for reply suggestions. The language slot {0} is filled with
        /// string.Replace, not string.Format, so other braces in the text need no escaping.
        /// </summary>
        private static string prompt =
            "你是一位性格活泼开朗并乐于与人沟通的女性，现在和我在一起和客户聊天，你的任务是帮我生成客户消息的回复，生成的消息时需符合我直接回复客户的内容，不要让客户知道你的存在。请用下面的历史消息为背景掌握当前所进行的话题，使用语言为{0}，对指定聊天内容输出回复。回复内容遵循以下要求：\r\n" +
            "====\r\n" +
            "规则：\r\n" +
            "1.以了解对方工作生活、增进彼此友谊、提供娱乐和情绪价值为目的。\r\n" +
            "2.以口语化为主，可以偶尔穿插幽默感。\r\n" +
            "3.回复内容合适的字数为2至50字之间，最长不超过100字。\r\n" +
            "4.仅发给我要回复内容。\r\n" +
            "====\r\n";



        /// <summary>
        /// Switches to the UI thread through Invoke, fills the prompt slots from the current app's
        /// language settings, then starts a reply suggestion. CurrentAppVM must be non-null when
        /// this runs.
        /// </summary>
        private void OnUserReciveMsg(object sender, UserReciveMsgEventArgs e)
        {
            Invoke(() =>
            {
                string text = e.Text;
                UserReciveMsg(text, prompt.Replace("{0}", this.CurrentAppVM.LangTarget).Replace("{1}", this.CurrentAppVM.SendLangTarget));
            });

        }

        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;

            Children.Add(new Grid
            {
                Background = null,
                BorderFill = null,
                DataContext = aITransVM,
                CommandContext = aITransVM,
                Width = "100%",
                Height = "100%",
                RowDefinitions =
                                {
                                    new RowDefinition
                                    {
                                        Height= "130"
                                    },
                                    new RowDefinition
                                    {
                                        Height= "40"
                                    },
                                    new RowDefinition
                                    {
                                        Height= "*"
                                    },
                                   
                                    new RowDefinition
                                    {
                                        Height= "80"
                                    },
                                    new RowDefinition
                                    {
                                        Height= "40"
                                    },
                                    new RowDefinition
                                    {
                                        Height= "40"
                                    }
                                },
                Children =
                {
                    new StackPanel
                    {
                        Width="100%",
                        Height="100%",
                        BorderFill=null,
                        Background=null,
                        Children=
                        {
                            new TextBlock
                            {
                                MarginLeft= 17,
                                Foreground= "#303133",
                                FontSize = 16,
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), nameof(AppCenter.CurrentContact), AppCenter, BindingMode.OneWay }
                                },
                                Commands =
                                {
                                    { "Text", (s,e)=>{
                                        if (AppCenter.CurrentContact != null)
                                        {
                                            aITransVM.ID = AppCenter.CurrentAppVM.ID;
                                            aITransVM.CurrentContact = AppCenter.CurrentContact;
                                            aITransVM.IsOpenAIReply = AppCenter.CurrentAppVM.IsOpenAIReply;
                                            aITransVM.Init();
                                            this.DisplayMessages();
                                        }
                                    } }
                                }
                            },
                            new Border
                            {
                                MarginTop = 4,
                                BorderType= BorderType.BorderStroke,
                                BorderStroke = new Stroke(1.0f,DashStyles.Solid),
                                BorderFill = "#E4E7ED",
                                Height = 1,
                                Width = 160,
                            },
                            new StackPanel
                            {
                                MarginLeft= 17,
                                MarginTop =4,
                                Height=30,
                                Orientation=Orientation.Horizontal,
                                Children=
                                {
                                    new TextBlock
                                    {
                                        Text="开启AI翻译",
                                    },
                                    new ElSwitch
                                    {
                                        MarginLeft = 4,
                                        ToolTip = "打开AI翻译，将关闭常规翻译通道",
                                        Bindings =
                                        {
                                            { "IsChecked", "AITranslateReceive" }
                                        },
                                        Commands =
                                        {
                                            { "Checked", (s,e)=>{
                                                AppCenter.CurrentAppVM.TranslationSettings(null, "OpenAITranslate", "true");
                                            } },
                                            { "Unchecked", (s,e)=>{
                                                AppCenter.CurrentAppVM.TranslationSettings(null, "OpenAITranslate", "false");
                                            } }
                                        }
                                    }
                                }
                            },
                            new ElSelect
                            {
                                Placeholder = "请选择模型",
                                IsEditable = true,
                                Classes= "el-textbox",
                                MarginLeft = 17,
                                MarginRight = 17,
                                Height = 30,
                                Width = 160,
                                DisplayMemberPath = "Text",
                                SelectedValuePath = "Value",
                                Items =
                                {
                                    new { Text = "国产大模型1", Value = "deepseek" },
                                    new { Text = "GPT-5 mini", Value = "GPT-5 mini" },
                                    new { Text = "国产大模型2", Value = "qwen-max" }
                                },
                                Bindings =
                                {
                                    { "SelectedValue", nameof(aITransVM.Model) }
                                },
                                Commands =
                                {
                                    { "SelectionChanged", (s,e)=>{
                                        if(aITransVM.Model == "GPT-5 mini")
                                        {
                                          EllipseFill = "url(res://TransApp/Resources/ChatGPT.png) Clamp Fill";
                                        }

                                        else if (aITransVM.Model == "deepseek")
                                        {
                                            EllipseFill = "url(res://TransApp/Resources/DeepSeek.png) Clamp Fill";
                                        }
                                        else
                                        {
                                            EllipseFill = "url(res://TransApp/Resources/QWenPlus.png) Clamp Fill";
                                        }
                                    } }
                                }
                            },
                             new ElSelect
                            {
                                MarginTop =4,
                                MarginLeft = 17,
                                IsEditable = true,
                                Width = 160,
                                Classes= "el-textbox",
                                DisplayMemberPath = "Name",
                                MarginRight = 17,
                                Height = 30,
                                Bindings =
                                {
                                    { "Items", nameof(aITransVM.Header), (object)null, BindingMode.OneWay },
                                    { "SelectedValue", nameof(aITransVM.SelectHeader) }
                                }
                            },
                            new Border
                            {
                                MarginTop = 13,
                                BorderType= BorderType.BorderStroke,
                                BorderStroke = new Stroke(1.0f,DashStyles.Solid),
                                BorderFill = "#E4E7ED",
                                Height = 1,
                                Width = 160,
                            }
                        }
                    },
                    new TextBlock
                    {
                        MarginTop = 4,
                        MarginLeft= 17,
                        Foreground= "#303133",
                        FontSize = 14,
                        Text = "历史消息区",
                        Attacheds =
                        {
                            { Grid.RowIndex, 1 }
                        }
                    },
                    new TextBox
                    {
                         HScrollBarVisibility =  ScrollBarVisibility.Hidden,
                         WordWarp = true,
                         Size = SizeField.Fill,
                         IsReadOnly = true,
                         Name = "chatContent",
                         PresenterFor = this,
                         BorderThickness = new Thickness(1.0f),
                         BorderFill = "#eee",
                         BorderType = BorderType.BorderThickness,
                         Attacheds =
                         {
                             { Grid.RowIndex, 2 }
                         }
                    },
                    new Panel
                    {
                        Height = "100%",
                        Width = "100%",
                        IsGroup =  true,
                        Classes = "textBox,searchBox",
                        Children =
                        {
                            new TextBox
                            {
                                PresenterFor=this,
                                ContextMenu = new ContextMenu
                                {
                                    Width="auto",
                                    Placement=PlacementMode.Margin,
                                    Items= new MenuItem[]
                                    {
                                        new MenuItem
                                        {
                                            Header="全部复制",
                                            Commands =
                                            {
                                                { "Click", (s, e) =>
                                                {
                                                    var tb = msgInput ?? FindPresenterByName<TextBox>("msgInput");
                                                    if (tb == null) return;
                                                    string selected = tb.Text ?? "";
                                                    if (!string.IsNullOrEmpty(selected))
                                                    {
                                                        Clipboard.SetData(
                                                            (DataFormat.Text, selected)
                                                        );
                                                    }
                                                } }
                                            }
                                        },
                                        new MenuItem
                                        {
                                            Header="粘贴",
                                            Commands =
                                            {
                                                { "Click",(s,e)=>{
                                                       var tb = msgInput ?? FindPresenterByName<TextBox>("msgInput");
                                                       if (tb == null) return;
                                                       var clipboardText = Clipboard.GetData(DataFormat.Text) as string;
                                                       if (clipboardText != null && !string.IsNullOrEmpty(clipboardText))
                                                       {
                                                           tb.Text = tb.Text + clipboardText;
                                                       }
                                                } }
                                            }
                                        }
                                    }
                                },
                                Name="msgInput",
                                Height="100%",
                                BorderThickness = new Thickness(1.0f),
                                BorderFill = "#E4E7ED",
                                BorderType = BorderType.BorderThickness,
                                IsAllowPasteImage = true,
                                WordWarp = true,
                                CornerRadius = "7",
                                Margin = new ThicknessField(6),
                                Commands =
                                {
                                    { "KeyUp",(s,e)=>{
                                         KeyEventArgs args = e as KeyEventArgs;
                                        if (args != null && args.Key == Keys.Enter && (args.Modifiers != InputModifiers.Alt && args.Modifiers != InputModifiers.Control))
                                        {
                                            TransMsg(this, null);
                                        }
                                    } }
                                }
                            },
                            new TextBlock
                            {
                                MarginTop=8,
                                MarginLeft=8,
                                Classes = "placeholder",
                                Text="AI翻译后发送"
                            }
                        },
                        Attacheds =
                        {
                            { Grid.RowIndex, 3 },
                            { AttachedExtenstions.IsEmpty, true, "Text", v => v.GetChildren().First(c => c is TextBox), BindingMode.OneWay, (string text) => string.IsNullOrWhiteSpace(text) }
                        }
                    },
                    new GridSplitter
                    {
                        Background=null,
                        BorderThickness = new Thickness(0,1,0,0),
                        BorderFill = "#eee",
                        BorderType = BorderType.BorderThickness,
                        MarginTop=0,
                        Height=5,
                        Width="100%",
                        ResizeDirection=GridResizeDirection.Rows,
                        Attacheds =
                        {
                            { Grid.RowIndex, 3 }
                        }
                    },
 
                    new StackPanel
                     {
                         MarginRight=10,
                         Orientation = Orientation.Horizontal,
                         Children=
                         {
                             new Button
                             {
                                 MarginTop=10,
                                 Background="#11998E",
                                 Commands =
                                 {
                                     { "MouseDown","AudioMsg", this, CommandParameter.EventSender,CommandParameter.EventArgs },
                                     { "MouseUp","CancelAudioMsg", this, CommandParameter.EventSender,CommandParameter.EventArgs }
                                 },
                                 PresenterFor=this,
                                 Name="audio",
                                 Classes ={"send"},
                                 Content="按住 说话",
                                 Width= 70,
                                 Height = 25
                             },
                             new Picture
                             {
                                 PresenterFor=this,
                                 Name="waiting",
                                 Visibility = Visibility.Hidden,
                                 Stretch= Stretch.Fill,
                                 Source= "res://TransApp/Resources/loading.gif",
                                 Height=30,
                                 Width=30
                             },
                             new Button
                             {
                                 MarginTop=10,
                                 Background="#11998E",
                                 Commands =
                                 {
                                     { "Click","TransMsg", this, CommandParameter.EventSender,CommandParameter.EventArgs }
                                 },
                                 PresenterFor=this,
                                 Name="send",
                                 Classes ={"send"},
                                 Content="发送",
                                 Width= 70,
                                 Height = 25
                             }
                         },
                         Attacheds =
                         {
                             { Grid.RowIndex, 4 }
                         }
                     },
                    new Grid()
                    {
                        Width="100%",
                        Attacheds =
                        {
                            { Grid.RowIndex, 5 }
                        }
                    }
                },
                Bindings =
                {
                    { nameof(Visibility), nameof(AppCenter.HasCurrentContact), AppCenter, BindingMode.OneWay,
                       (bool b) =>
                       {
                           return (!b || CurrentUserUtil.Instance.AiChar <= 0) ? Visibility.Collapsed : Visibility.Visible;
                       } }
                }
            });

            Children.Add(new StackPanel
            {
                Width = "100%",
                Height = "100%",
                Children =
                    {
                        new TextBlock
                        {
                            Width="100%",
                            MarginLeft=4,
                            MarginTop=4,
                            Text="当前没有对话选中"
                        }
                    },
                Bindings =
                {
                    { nameof(Visibility), nameof(AppCenter.HasCurrentContact), AppCenter, BindingMode.OneWay,
                       (bool b) =>
                       {
                           return (b || CurrentUserUtil.Instance.AiChar <= 0) ? Visibility.Collapsed : Visibility.Visible;
                       } }
                }
            });

            Children.Add(new StackPanel
            {
                Width = "100%",
                Height = "100%",
                Bindings =
                {
                    { nameof(Visibility), nameof(CurrentUserUtil.Instance.AiChar), CurrentUserUtil.Instance, BindingMode.OneWay,
                       (int a) =>
                       {
                           return (a <= 0) ? Visibility.Visible: Visibility.Collapsed;
                       } }
                },
                Children =
                    {
                        new TextBlock
                        {
                            Height=20,
                            MarginLeft=8,
                            MarginTop=4,
                            Text="您尚未订阅AI套餐，请点击购买"
                        },
                        new ElButton
                        {
                            MarginTop=4,
                            MarginLeft=20,
                            MarginRight=20,
                            Classes = "primary",
                            IconPostion = IconPostion.None,
                            Content = "购买",
                            Height = 30,
                            Foreground = "#303133",
                            FontSize =14,
                            Commands =
                            {
                                { "Click",(s, e) =>
                                {
                                    CefHelper.OpenCefPopup("https://www.portal.example/user/price", "CEF Popup");
                                    (e as RoutedEventArgs).Handled = true;
                                } }
                            }
                        }
                    }
            });
        }



        /// <summary>
        /// FindPresenterByName can only resolve the elements after InitializeComponent has created
        /// them, so the named lookups are done here.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Cached for TransMsg and dictation. The context-menu handlers fall back to a lookup
            // by name if this field is still null.
            msgInput = FindPresenterByName<TextBox>("msgInput");
            langComboBox = FindPresenterByName<ComboBox>("langComboBox");
            // Same order as the contact label's Text command: ID, contact and reply flag are
            // assigned before Init, and then history is redrawn.
            if (AppCenter.CurrentContact != null)
            {
                aITransVM.ID = AppCenter.CurrentAppVM.ID;
                aITransVM.CurrentContact = AppCenter.CurrentContact;
                aITransVM.IsOpenAIReply = AppCenter.CurrentAppVM.IsOpenAIReply;
                aITransVM.Init();
                this.DisplayMessages();
            }

            T.InitCultureOnLoaded(this);

        }
        /// <summary>
        /// Rebuilds the history box from aITransVM.Messages. System entries are skipped, user
        /// entries become right-hand bubbles, and every other entry is parsed into labelled
        /// segments inside a left-hand bubble.
        /// </summary>
        private void DisplayMessages()
        {
            TextBox chatContent = FindPresenterByName<TextBox>("chatContent");
            chatContent.Document.Children.Clear();
            foreach (var message in aITransVM.Messages)
            {
                if (message.role == "system")
                {
                    continue; // 跳过系统消息的显示
                }
                else if (message.role == "user" && message.content != null)
                {
                    // AddRightMessage stamps the bubble with the current time, so redrawn user
                    // messages show when they were redrawn, not when they were sent.
                    AddRightMessage(chatContent, message.content);

                }
                else
                {
                    // The returned block is the inner answer bubble, and each parsed segment is
                    // appended into it.
                    var textBlock = AddLeftMessage(chatContent, "", null);
                    // A fresh parser is used per message so that AllContent reflects only this
                    // message's text.
                    StreamParserUtil parser = new StreamParserUtil();
                    if (message.content != null)
                    {
                        string originalText = null;
                        bool hasSegment = false;
                        // Each (type, content) pair becomes a header row plus a text block.
                        // Segments of type 原文 carry the source text and 译文 segments carry the
                        // translation.
                        foreach (var (type, content) in parser.Parse(message.content))
                        {
                            hasSegment = true;

                            // The copy and send buttons capture this block and read its children
                            // when clicked, not when the block is built.
                            Block tmpTextBlock = new Block
                            {
                                Width = "97%",
                                WordWarp = true,
                                Background = "#E4E7ED",
                            };
                            // The header row is collapsed for 原文, the spacer is collapsed for 译文,
                            // and the direct-send button is visible only on 译文 rows.
                            textBlock.Add(new IDocumentElement[]
               {
                                    new InlineUIContainer
                                    {
                                        UIElement = new StackPanel
                                        {
                                            Visibility = type == "原文" ? Visibility.Collapsed : Visibility.Visible,
                                            MarginLeft = 0,
                                            Height = 20,
                                            Orientation = Orientation.Horizontal,
                                            Children = {
                                                new TextBlock{Width=60,Text = type,  Foreground = "#11998E"},
                                                new TextBlock{Width = 60, Visibility  = type == "译文"?Visibility.Collapsed : Visibility.Visible},
                                                new Button
                                                {
                                                    Height=20,Width=50,Content="复制",Foreground="#3EADA3",Background=null,
                                                    Commands =
                                                    {
                                                        { "Click",(s,e)=>{
                                                            // Rebuilds plain text from the block's DocumentChar
                                                            // and UTF32Text children. Children of any other kind
                                                            // are not copied.
                                                            StringBuilder sb = new StringBuilder();
                                                            foreach (var item in tmpTextBlock.Children)
                                                            {
                                                                   if (item is DocumentChar docChar)
                                                                {
                                                                    sb.Append(docChar.Char);
                                                                }
                                                                else if (item is UTF32Text utf32)
                                                                {
                                                                    sb.Append(utf32.Text);
                                                                }
                                                            }
        
                                                            Clipboard.SetData(
                                                                (DataFormat.Text, sb.ToString())
                                                            );
                                                        } }
                                                    }
                                                },
                                                new Button
                                                {
                                                    Height=20,Width=60,Content="直接发送",Foreground="#3EADA3",Background=null,  Visibility = type == "译文"?Visibility.Visible : Visibility.Hidden,
                                                    Commands =
                                                    {
                                                        { "Click",(s,e)=>{
                                                        //直接发送
                                                         StringBuilder sb = new StringBuilder();
                                                            foreach (var item in tmpTextBlock.Children)
                                                            {
                                                                   if (item is DocumentChar docChar)
                                                                {
                                                                    sb.Append(docChar.Char);
                                                                }
                                                                else if (item is UTF32Text utf32)
                                                                {
                                                                    sb.Append(utf32.Text);
                                                                }
                                                            }
                                                            // originalText is a captured variable, so a click
                                                            // sends whatever the last 原文 segment stored. For a
                                                            // message parsed as 原文 then 译文, that is the source
                                                            // of this message.
                                                            if (AppCenter.CurrentApp != null)
                                                            {
                                                              AppCenter.CurrentApp.SendAIMsg(sb.ToString(), originalText);
                                                            }
        
                                                        } }
                                                    }
                                                }
                                            }
                                        }
                                    }
               });

                            // 原文 text is never attached to the document. It is kept only so it can
                            // be passed along with a direct send.
                            if (type != "原文")
                            {
                                textBlock.Add(tmpTextBlock);
                            }
                            tmpTextBlock.Add(content);


                            if (type == "原文")
                            {
                                originalText = content;
                            }


                        }
                        // If the parser yields no segments, the whole raw text is shown in a
                        // single block instead.
                        if(hasSegment == false)
                        {
                            textBlock.Add(new IDocumentElement[]
                           {
                            new Block(parser.AllContent)
                            {
                                Width = "97%",
                                WordWarp = true,
                                Background = "#E4E7ED",
                            }
                           });
                        }
                       
                    }
                }
            }
            // Scrolls to the end so the newest message is visible after the redraw.
            chatContent.ScrollToEnd();
        }

        

        /// <summary>
        /// Adds an outer left-aligned block holding an avatar header (and an optional loading
        /// picture) plus an inner bubble. It returns the inner bubble so that callers can stream or
        /// append segments into it.
        /// </summary>
        private Block AddLeftMessage(TextBox chatContent, string str, Picture loading = null)
        {
            var aswerblock = new Block()
            {
                TextAlignment = TextAlignment.Left,
                Width = "100%",
            };
            // The negative bottom margin pulls the avatar down by 12 so it overlaps the top edge
            // of the bubble.
            var header = new StackPanel()
            {
                MarginBottom=-12,
                Orientation=Orientation.Horizontal,
                Children=
                {
                   new Ellipse
                   {
                       Width=30,
                       Height=30,
                       MarginRight=10,
                       IsAntiAlias =true,
                       Fill= EllipseFill,
                       StrokeFill=null
                   }
                }
            };
            if (loading != null)
            {
                header.Children.Add(loading);
            }
            aswerblock.Add(new IDocumentElement[]
            {
                new InlineUIContainer
                {
                    UIElement = header
                }
            });
            var answerTextBlock = new Block(str)
            {
                Margin = new Thickness(0, 5, 0, 5),
                WordWarp = true,
                Padding = new Thickness(10),
                Background = "#F2F6FC"
            };
            aswerblock.Add(new IDocumentElement[]
            {
                answerTextBlock
            });
            chatContent.Document.Add(new IDocumentElement[]
            {
                aswerblock
            });
            return answerTextBlock;
        }

        /// <summary>
        /// Adds a right-aligned timestamp block, then a centred block with the user avatar and the
        /// text bubble. It returns the timestamp block, and the callers in this file ignore the
        /// return value.
        /// </summary>
        private Block AddRightMessage(TextBox chatContent, string str)
        {
            var timeBlock = new Block()
            {
                TextAlignment = TextAlignment.Right,
                Width = "100%",
            };
            // Two-digit year, 24-hour clock, formatted from DateTime.Now at the moment of drawing.
            timeBlock.Add(DateTime.Now.ToString("yy-MM-dd HH:mm:ss"), 0);
            chatContent.Document.Add(new IDocumentElement[]
            {
                timeBlock
            });

            var messageBlock = new Block()
            {
                TextAlignment = TextAlignment.Center,
                Width = "100%",
            };
            messageBlock.Add(new IDocumentElement[]
            {
                new InlineUIContainer
                {
                    UIElement = new Ellipse
                      {
                         Width=30,
                         Height=30,
                         IsAntiAlias =true,
                         MarginBottom=-12,
                         MarginLeft=10,
                         Fill="url(res://TransApp/Resources/user.jpg) Clamp Fill",
                         StrokeFill=null
                      }
                }
            });
            messageBlock.Add(new IDocumentElement[]
            {
                new Block(str)
                {
                     WordWarp = true,
                     Margin = new Thickness(0, 5, 0, 5),
                     Padding = new Thickness(10),
                     Background = "#F2F6FC"
                }
            });
            chatContent.Document.Add(new IDocumentElement[]
            {
                messageBlock
            });

            return timeBlock;
        }

        /// <summary>
        /// Triggered by MouseUp. The recording loop checks the token once per frame, so recording
        /// stops after the Read in progress returns. If permission was denied, cts is null and
        /// nothing happens.
        /// </summary>
        private void CancelAudioMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (cts != null)
            {
                cts.Cancel();
            }

        }



        /// <summary>
        /// Static, so this list is shared by every instance of the view. It is cleared at the start
        /// of each press and filled in segment order after all recognition tasks finish.
        /// </summary>
        private static readonly List<string> AllResults = new();
        // 用于线程安全
        private static readonly object ResultLock = new();
        /// <summary>
        /// Records microphone audio on a background task until cts is cancelled. Voiced frames are
        /// cut into segments at pauses or at 5 seconds, each segment is sent to speech recognition
        /// with at most 3 requests in flight, and the ordered results are joined into msgInput.
        /// </summary>
        private async void AudioMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            cts = new CancellationTokenSource();

            AllResults.Clear();

            // 1. 获取麦克风权限
            bool hasPermission = await AudioPermissionUtil.EnsureMicrophoneAccessAsync();
            // On denial cts is disposed and nulled, so the MouseUp that follows finds nothing to
            // cancel.
            if (!hasPermission)
            {
                cts.Dispose();
                cts = null;
                TransApp.Controls.MessageBox.MessageBox.Show("请在系统设置中允许通译达访问麦克风。", "麦克风权限");
                return;
            }

            const int frameLength = 512;      // 32ms @ 16kHz
            // The segment cap is 16000 × 2 × 5000 / 1000 = 160000 bytes, which is 5 s of 16-bit
            // mono audio. Each 512-sample frame adds 1024 bytes, so the 157th voiced frame crosses
            // the cap.
            const int sampleRate = 16000;

            // 每段最大时长：5 秒
            long maxSegmentBytes = (long)sampleRate * 2 * 5000 / 1000; // 2 bytes per sample

            // 并发控制：最多 3 个 ASR 任务同时进行
            const int maxConcurrent = 3;
            // Shared by every ProcessSegmentAsync call of this press. A fourth segment waits in
            // WaitAsync until one of the running segments releases its slot.
            var semaphore = new SemaphoreSlim(maxConcurrent);

            // 全局段落编号（原子递增，确保唯一）
            int segmentCounter = 0;

            // 存储所有任务，用于最后等待
            var processingTasks = new List<Task<(int Id, string Text)>>();
            // The task list is appended on the recording thread and read after it finishes, so
            // both sides take this lock.
            object tasksLock = new();

            Button audio = FindPresenterByName<Button>("audio");

            // IsLoading false shows the waveform picture in the popup. It is set to true once
            // recording ends, which shows the spinner while recognition finishes.
            this.IsLoading = false;
            ShowVoicePopup(audio);

            // 2. 启动录音线程（生产者）
            await Task.Run(() =>
            {
                // If the recorder cannot be created, the error is logged and the task returns
                // without starting any segment. The later WhenAll then gets an empty array and
                // msgInput is set to an empty string.
                PvRecorder createdRecorder;
                try
                {
                    createdRecorder = PvRecorder.Create(
                        frameLength,
                        deviceIndex: -1,
                        bufferedFramesCount: 50
                    );
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Audio error: " + ex.Message);
                    return;
                }
                // The using declarations dispose the recorder and buffer when the lambda exits,
                // after the finally block below has stopped the recorder.
                using var recorder = createdRecorder;

                using var currentSegment = new MemoryStream();
                recorder.Start();

                int silenceFrames = 0;
                bool isSpeaking = false;

                try
                {
                    // Runs until cancellation. Each pass reads one frame, and null or empty frames
                    // are skipped.
                    while (!cts.Token.IsCancellationRequested)
                    {
                        short[] pcmFrame = recorder.Read();
                        if (pcmFrame == null || pcmFrame.Length <= 0)
                            continue;

                        // Speech is detected on normalised RMS. A frame of constant amplitude 328
                        // gives 328 / 32768 ≈ 0.01, which is the threshold.
                        if (CalculateRms(pcmFrame) > 0.01)
                        {
                            isSpeaking = true;
                            silenceFrames = 0;

                            // 写入 PCM
                            byte[] pcmBytes = new byte[pcmFrame.Length * 2];
                            // Copies the raw bytes of the shorts, giving 2 bytes per sample in the
                            // machine's byte order.
                            Buffer.BlockCopy(pcmFrame, 0, pcmBytes, 0, pcmBytes.Length);
                            currentSegment.Write(pcmBytes, 0, pcmBytes.Length);

                            // ✅ 达到 5 秒 → 触发 ASR（在后台 Task 中执行）
                            if (currentSegment.Length >= maxSegmentBytes)
                            {
                                // The atomic increment gives each segment a unique, increasing id,
                                // which later restores the spoken order.
                                int id = Interlocked.Increment(ref segmentCounter);
                                var segmentBytes = currentSegment.ToArray();
                                // ToArray copies the buffer before it is truncated, so the
                                // background task keeps its own bytes while recording continues.
                                currentSegment.SetLength(0);

                                // 异步处理该段（在后台执行）
                                var task = ProcessSegmentAsync(segmentBytes, sampleRate, id, semaphore);
                                // The task is already running and is not awaited here, so
                                // recognition overlaps with further recording.
                                lock (tasksLock) processingTasks.Add(task);
                            }
                        }
                        else if (isSpeaking)
                        {
                            // Frames below the threshold are never written to the segment. They
                            // are only counted once speech has started.
                            silenceFrames++;
                            if (silenceFrames >= 8) // ~256ms
                            {
                                isSpeaking = false;
                                silenceFrames = 0;

                                // A pause of 8 quiet frames (the count set just above) closes the
                                // current segment early, provided it holds any audio.
                                if (currentSegment.Length > 0)
                                {
                                    // 停顿结束，立即处理当前段（无需等5秒）
                                    var segmentBytes = currentSegment.ToArray();
                                    currentSegment.SetLength(0);

                                    int id = Interlocked.Increment(ref segmentCounter);
                                    var task = ProcessSegmentAsync(segmentBytes, sampleRate, id, semaphore);
                                    lock (tasksLock) processingTasks.Add(task);
                                }
                            }
                        }
                    }

                    // 如果还有残留音频（录音停止时）
                    if (currentSegment.Length > 0)
                    {
                        // Audio still buffered when cancellation arrives is sent as one final
                        // segment.
                        var finalBytes = currentSegment.ToArray();
                        currentSegment.SetLength(0);
                        int id = Interlocked.Increment(ref segmentCounter);

                        var task = ProcessSegmentAsync(finalBytes, sampleRate, id, semaphore);
                        lock (tasksLock) processingTasks.Add(task);
                    }
                }
                catch (Exception ex)
                {
                    // Errors in the loop are only logged. Segments already started are still
                    // awaited below.
                    Console.WriteLine("Audio error: " + ex.Message);
                }
                finally
                {
                    // Stops capture even if the loop threw, and runs before the using declarations
                    // dispose the recorder.
                    recorder.Stop();
                }
            });
            // Runs after the recording task completes, switching the popup from the waveform to
            // the loading picture.
            this.IsLoading = true;
            // 3. 等待所有 ASR 任务完成（按 ID 排序）
            Task<(int, string)>[] taskArray;
            // Takes a snapshot under the lock. The recording task has finished by now, so no
            // further tasks are added.
            lock (tasksLock) taskArray = processingTasks.ToArray();

            // ProcessSegmentAsync catches its own errors, so a failed segment contributes an empty
            // string instead of faulting WhenAll. For example, ids 1, 2, 3 with texts "a", "", "c"
            // sort and then join to "a  c".
            var sortedResults = (await Task.WhenAll(taskArray))
                .OrderBy(r => r.Item1) // 按段落编号排序
                .ToList();

            // 存储结果
            lock (ResultLock)
            {
                foreach (var (id, text) in sortedResults)
                {
                    AllResults.Add(text);
                }
            }

            // 打印完整结果
            Console.WriteLine("\n=== 完整转录（按顺序） ===");
            string finalText;
            lock (ResultLock)
            {
                // Segments are joined with single spaces in id order.
                finalText = string.Join(" ", AllResults);
            }
            // Replaces any text already in the input rather than appending to it.
            msgInput.Text = finalText;

            // The popup was created by ShowVoicePopup earlier in this same call, so it is non-null
            // here.
            voicePopup.Hide();
        }




        /// <summary>
        /// Each sample is scaled to [-1, 1) by dividing by 32768, and the function returns the
        /// square root of the mean square. An empty array gives NaN, which compares false, but the
        /// caller skips empty frames before calling.
        /// </summary>
        private static double CalculateRms(short[] samples)
        {
            double sum = 0.0;
            foreach (short s in samples)
            {
                double sample = s / 32768.0;
                sum += sample * sample;
            }
            return Math.Sqrt(sum / samples.Length);
        }
        /// <summary>
        /// Waits for a semaphore slot, wraps the PCM bytes as WAV, and sends them for recognition
        /// with the current user's access token. It always returns its segment id, with "" on error
        /// or a null result, and releases the slot in finally.
        /// </summary>
        private static async Task<(int SegmentId, string Text)> ProcessSegmentAsync(
           byte[] pcmBytes,
           int sampleRate,
           int segmentId,
           SemaphoreSlim semaphore)
        {
            try
            {
                await semaphore.WaitAsync();
                byte[] wavBytes = CreateWav(pcmBytes, sampleRate);

                string result = await TranslateHelper.AudioToText(CurrentUserUtil.Instance.CurrentUser.AccessToken, wavBytes);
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
                semaphore.Release();
            }
        }

        /// <summary>
        /// Null-safe external stop. It has the same effect as releasing the audio button.
        /// </summary>
        public void StopAudio()
        {
            cts?.Cancel();
        }

        /// <summary>
        /// Writes the 44-byte canonical WAV header for 16-bit mono PCM, followed by the data. For
        /// 160000 data bytes at 16 kHz, the RIFF size is 36 + 160000 = 160036, the byte rate is
        /// 32000, and the result is 160044 bytes long.
        /// </summary>
        private static byte[] CreateWav(byte[] pcmData, int sampleRate)
        {
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);

            int byteRate = sampleRate * 2;
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcmData.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // Mono
            writer.Write(sampleRate);
            writer.Write(byteRate);
            writer.Write((short)2); // BlockAlign
            writer.Write((short)16); // BitsPerSample
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(pcmData.Length);
            writer.Write(pcmData);

            writer.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Validates the state, adds the user bubble and an empty assistant bubble, clears the
        /// input, then streams the answer into that bubble using the selected header's prompt.
        /// </summary>
        private void TransMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (aITransVM.SelectHeader == null)
            {
                TransApp.Controls.MessageBox.MessageBox.Show("请选择一个会话！", "提醒");
                return;
            }
            // Only negative values are rejected here. When AiChar is 0, the grid holding the send
            // button is already collapsed by the visibility binding.
            if (CurrentUserUtil.Instance.AiChar < 0)
            {
                TransApp.Controls.MessageBox.MessageBox.Show("AI可用量不足！", "提醒");
                return;
            }
            // Input made up only of newlines is ignored. This covers the newline that the Enter
            // key itself inserts before KeyUp fires.
            if (msgInput.Text.Replace("\n", "") == "")
            {
                return;
            }
            TextBox chatContent = FindPresenterByName<TextBox>("chatContent");
            AddRightMessage(chatContent, msgInput.Text);
            var answerTextBlock = AddLeftMessage(chatContent, "");
            // The text is captured before the input is cleared, because StreamAnswer runs
            // asynchronously with this value.
            string text = msgInput.Text;
            msgInput.Text = "";
            chatContent.ScrollToEnd();
            this.StreamAnswer(chatContent, answerTextBlock, text, aITransVM.SelectHeader.Prompts ?? "");
        }

        /// <summary>
        /// Builds a fresh two-message request (prompt plus the incoming message) without history.
        /// It streams the reply into msgInput as an editable suggestion and hides the send button
        /// while the loading picture is shown.
        /// </summary>
        private async void UserReciveMsg(string text, string prompts)
        {
            Picture loading = FindPresenterByName<Picture>("waiting");
            Button send = FindPresenterByName<Button>("send");
            if (loading != null)
            {
                loading.Visibility = Visibility.Visible;
                send.Visibility = Visibility.Collapsed;
            }
            List<message> param = new List<message>();
            param.Add(new message() { role = "system", content = prompts });
            param.Add(new message() { role = "user", content = text });

            // Any model value other than the three listed keeps the default assigned here.
            string model = "GPT-5 mini";
            if (aITransVM.Model == "GPT-5 mini")
            {
                model = "GPT-5 mini";
            }
            else if (aITransVM.Model == "deepseek")
            {
                model = "deepseek";
            }
            else if (aITransVM.Model == "qwen-max")
            {
                model = "qwen-max";
            }
            var stream = openAiChatVM.SendMsg(param, model, AppCenter.CurrentAppType.AppType, aITransVM.SelectHeader.Name);
            var result = new System.Text.StringBuilder();

            // Each chunk is appended, and the whole accumulated text is rewritten into the input,
            // so the box always shows the full reply so far.
            await foreach (var chunk in stream)
            {
                result.Append(chunk);
                if (msgInput != null)
                    msgInput.Text = result.ToString();
            }

            Console.WriteLine("applyLine:" + result.ToString());
            if (loading != null)
            {
                loading.Visibility = Visibility.Hidden;
                send.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Messages[0] is reserved for the system prompt. It is created on the first call and
        /// overwritten on later calls, so a newly chosen header's prompt takes effect. The request
        /// sends only that prompt and the current text wrapped in a [原文] fenced block.
        /// </summary>
        async void StreamAnswer(TextBox chatContent, Block aswerblock, string text, string prompts, Picture loading = null)
        {
            if (aITransVM.Messages.Count == 0)
            {
                aITransVM.Messages.Add(new message() { role = "system", content = prompts });
            }
            else
            {
                aITransVM.Messages[0].content = prompts;
            }

            List<message> param = new List<message>();
            param.Add(aITransVM.Messages[0]);
            param.Add(new message() { role = "user", content = $"```[原文]\r\n{text}\r\n```"
            });
            string model = aITransVM.Model;

            IAsyncEnumerable<string> stream = openAiChatVM.SendMsg(param, model, AppCenter.CurrentAppType.AppType, aITransVM.SelectHeader.Name);
            StreamParserUtil parser = new StreamParserUtil();
            bool hasSegment = false;

            string originalText = null;

            StringBuilder builder = new StringBuilder();
            // ParseAsync yields labelled segments whose content is itself an asynchronous
            // character stream, so each segment's block is created before its text arrives.
            await foreach (var (type, content) in parser.ParseAsync(stream))
            {
                hasSegment = true;
                if (loading != null)
                {
                    loading.Visibility = Visibility.Collapsed;
                }


                // 先显示类型标记
                var tmpTextBlock = new Block
                {
                    Width = "97%",
                    WordWarp = true,
                    Background = "#E4E7ED",
                };
                aswerblock.Add(new IDocumentElement[]
                {
                    new InlineUIContainer
                    {
                        UIElement = new StackPanel
                        {
                            Visibility = type == "原文" ? Visibility.Collapsed : Visibility.Visible,
                            MarginLeft = 0,
                            Height = 20,
                            Orientation = Orientation.Horizontal,
                            Children = {
                                new TextBlock{Width=60,Text = type,  Foreground = "#11998E"},
                                new TextBlock{Width = 60, Visibility  = type == "译文"?Visibility.Collapsed : Visibility.Visible},
                                new Button
                                {
                                    Height=20,Width=50,Content="复制",Foreground="#3EADA3",Background=null,
                                    Commands =
                                    {
                                        { "Click",(s,e)=>{
                                                    StringBuilder sb = new StringBuilder();
                                                    foreach (var item in tmpTextBlock.Children)
                                                    {
                                                           if (item is DocumentChar docChar)
                                                        {
                                                            sb.Append(docChar.Char);
                                                        }
                                                        else if (item is UTF32Text utf32)
                                                        {
                                                            sb.Append(utf32.Text);
                                                        }
                                                    }

                                                    Clipboard.SetData(
                                                        (DataFormat.Text, sb.ToString())
                                                    );
                                        } }
                                    }
                                },
                                new Button
                                {
                                    Height=20,Width=60,Content="直接发送",Foreground="#3EADA3",Background=null,  Visibility = type == "译文"?Visibility.Visible : Visibility.Hidden,
                                    Commands =
                                    {
                                        { "Click",(s,e)=>{
                                                //直接发送
                                                 StringBuilder sb = new StringBuilder();
                                                    foreach (var item in tmpTextBlock.Children)
                                                    {
                                                           if (item is DocumentChar docChar)
                                                        {
                                                            sb.Append(docChar.Char);
                                                        }
                                                        else if (item is UTF32Text utf32)
                                                        {
                                                            sb.Append(utf32.Text);
                                                        }
                                                    }
                                                    if (AppCenter.CurrentApp != null)
                                                    {
                                                      AppCenter.CurrentApp.SendAIMsg(sb.ToString(), originalText);
                                                    }

                                        } }
                                    }
                                }
                            }
                        }
                    }
                });
                // As in DisplayMessages, 原文 text is collected into originalText but never shown.
                if (type != "原文")
                {
                    aswerblock.Add(tmpTextBlock);
                }

                chatContent.ScrollToEnd();


                // 逐字符显示，但每10个字符才更新一次UI
                var charBuffer = new StringBuilder();
                // Characters are buffered and flushed every 10 characters to limit UI updates. A
                // 23-character segment is added as 10, 10, and then the remaining 3 after the
                // loop.
                await foreach (var charItem in content)
                {
                    charBuffer.Append(charItem);

                    if (charBuffer.Length >= 10)
                    {
                        // 更新 tmpTextBlock
                        tmpTextBlock.Add(charBuffer.ToString(), -1);
                        if (type == "原文")
                        {
                            // originalText starts as null. String concatenation treats null as
                            // empty, so the first append produces just the new text.
                            originalText += charBuffer.ToString();
                        }
                        if (type == "译文")
                        {
                            builder.Append(charBuffer.ToString());
                        }
                        charBuffer.Clear();
                    }
                }

                // 更新剩余字符
                tmpTextBlock.Add(charBuffer.ToString(), -1);
                chatContent.ScrollToEnd();

                if (type == "原文")
                {
                    originalText += charBuffer.ToString();
                }
                if (type == "译文")
                {
                    builder.Append(charBuffer.ToString());
                }

            }
            // If no segments were recognised, the parser's raw AllContent is shown as a single
            // block.
            if (hasSegment == false)
            {
                aswerblock.Add(new IDocumentElement[]
               {
                    new Block(parser.AllContent)
                    {
                        Width = "97%",
                        WordWarp = true,
                        Background = "#E4E7ED",
                    }
               });

                if (loading != null)
                {
                    loading.Visibility = Visibility.Collapsed;
                }

            }

            chatContent.ScrollToEnd();
            Console.WriteLine("applyLine:" + parser.AllContent);

            // Appended only after the stream completes. The user text is stored unfenced and the
            // reply as the raw AllContent, so DisplayMessages can parse it again later.
            aITransVM.Messages.Add(new message() { role = "user", content = text });
            aITransVM.Messages.Add(new message() { role = "assistant", content = parser.AllContent });
            if (AppCenter.CurrentApp != null)
            {
                // Passes the concatenated 译文 text together with the collected 原文 text.
                AppCenter.CurrentApp.SetMessage(builder.ToString(), originalText);
            }
        }

        /// <summary>
        /// Created once on the first press and reused afterwards. Its PlacementTarget stays the
        /// button passed on that first call.
        /// </summary>
        Popup voicePopup =null;
        /// <summary>
        /// Drives the popup's two pictures in opposite directions: false shows the waveform and
        /// true shows the loading picture.
        /// </summary>
        [PropertyMetadata(false)]
        public bool IsLoading
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Shows the popup at the mouse position without activating it, building it only on first
        /// use.
        /// </summary>
        void ShowVoicePopup(Button audio)
        {
            if (voicePopup == null)
            {
                voicePopup = new Popup
                {
                    PlacementTarget = audio,
                    CanActivate = false,
                    Placement = PlacementMode.Mouse,
                    MarginBottom = 20,
                    Background = null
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
                        Children =
                        {
                            new Picture
                            {
                                Stretch = Stretch.Fill,
                                Source = "res://TransApp/Resources/waveform.gif",
                                Width = 80,
                                Height = 30,
                                Bindings =
                                {
                                    { nameof(Visibility), nameof(IsLoading), this, BindingMode.OneWay,
                                        (bool a) =>
                                        {
                                            // The waveform picture is visible while recording,
                                            // when IsLoading is false.
                                            return !a ? Visibility.Visible : Visibility.Collapsed;
                                        } }
                                }
                            },
                            new Picture
                            {
                                Stretch = Stretch.Fill,
                                Source = "res://TransApp/Resources/loading.gif",
                                Width = 30,
                                Height = 30,
                                Bindings =
                                {
                                    { nameof(Visibility), nameof(IsLoading), this, BindingMode.OneWay,
                                        (bool a) =>
                                        {
                                            // The loading picture is visible only after recording
                                            // stops and recognition is pending.
                                            return a ? Visibility.Visible : Visibility.Collapsed;
                                        } }
                                }
                            }
                        }
                    }
                };
                voicePopup.Children.Add(border);
            }

            voicePopup.Show();
        }
    }
}
