/*
 * Renders one chat session as a tab with a read-only transcript, an input box, a send button, and
 * a menu for editing or deleting the session. Sending appends a timestamp and the user's bubble,
 * then an empty assistant bubble that StreamAnswer fills from a background task as chunks arrive
 * from OpenAiChatVM.SendMsg. Chunks are buffered until code fences and lines are complete, and
 * each line then goes to applyLine, which runs on the UI thread and switches between plain text
 * blocks and code blocks that have a copy button. The messages list holds the conversation,
 * starting with a system entry that is refreshed from Prompts before each request.
 */
using CPF;
using CPF.Controls;
using CPF.Documents;
using CPF.Drawing;
using CPF.Input;
using CPF.Shapes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TransApp.Controls;
using TransApp.Controls.MessageBox;
using MessageBox = TransApp.Controls.MessageBox.MessageBox;
using TransApp.Core.Service.impl;
using TransApp.ViewModel;




namespace TransApp.View
{
    public class ChatPageChatGPT : Control
    {

        /// <summary>
        /// Both view models are resolved from the IoC container when the control is created.
        /// openAiChatCreateVM has its fields overwritten on every edit before it becomes the
        /// dialog's DataContext.
        /// </summary>
        OpenAiChatVM openAiChatVM = Core.Utils.IocUtil.Instance.Resolve<OpenAiChatVM>();
        OpenAiChatCreateVM openAiChatCreateVM = Core.Utils.IocUtil.Instance.Resolve < OpenAiChatCreateVM>();
        /// <summary>
        /// 聊天id
        /// </summary>
        public string ID
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// 模型
        /// </summary>
        public string Model
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// 提示词
        /// </summary>
        [PropertyMetadata("")]
        public string Prompts
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// 会话名字
        /// </summary>
        public string NameText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// 会话昵称
        /// </summary>
        public string NickName
        {
            get => GetValue<string>();
            set => SetValue(value);
        }
        /// <summary>
        /// key是否加密
        /// </summary>
        public bool Encrypted
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// 对话key
        /// </summary>
        public string Key
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// 内置集成
        /// </summary>
        public bool BuildIn
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
        /// <summary>
        /// Fill for the avatar ellipse beside assistant replies. AddMessage reads it each time it
        /// builds a reply bubble.
        /// </summary>
        [UIPropertyMetadata(null, UIPropertyOptions.AffectsRender)]
        public ViewFill EllipseFill
        {
            get => (ViewFill)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// Both events store their handlers through the base class's routed handler list, and
        /// OnDelete and OnEdit raise them through RaiseEvent.
        /// </summary>
        public event EventHandler<EventArgs> Delete
        {
            [DebuggerStepThrough]
            add
            {
                base.AddHandler(value);
            }
            [DebuggerStepThrough]
            remove
            {
                base.RemoveHandler(value);
            }
        }
        public event EventHandler<EventArgs> Edit
        {
            [DebuggerStepThrough]
            add
            {
                base.AddHandler(value);
            }
            [DebuggerStepThrough]
            remove
            {
                base.RemoveHandler(value);
            }
        }

        protected void OnDelete(EventArgs e)
        {
            base.RaiseEvent(ref e);
        }
        protected void OnEdit(EventArgs e)
        {
            base.RaiseEvent(ref e);
        }


        /// <summary>
        /// Builds a single tab whose header follows NickName. Grid row 0 holds the transcript, and
        /// row 1 stacks the input box, a splitter for resizing the rows, and the send button. A
        /// menu button beside the tab offers edit and delete.
        /// </summary>
        protected override void InitializeComponent()
        {
            if (DesignMode)
            {
                Width = 400;
                Height = 400;
                Background = "#fff";
            }
            else
            {
                Size = SizeField.Fill;
            }
            Children.Add(new TabControl
            {
                Size = SizeField.Fill,
                Items =
                {
                    new TabItem
                    {   Width=100,
                        Bindings=
                        {
                            { 
                                nameof(TabItem.Header),
                                nameof(NickName),
                                this,
                                BindingMode.OneWay
                            }
                        },
                        Content = new Grid
                        {
                            Size = SizeField.Fill,
                            RowDefinitions =
                            {
                                new RowDefinition
                                {
                                    MinHeight = 100,
                                },
                                new RowDefinition
                                {
                                    MinHeight = 100,
                                    Height = 180,
                                },
                            },
                            Children=
                            {
                                new TextBox
                                {
                                    HScrollBarVisibility= ScrollBarVisibility.Disabled,
                                    WordWarp = true,   
                                    Size = SizeField.Fill,
                                    IsReadOnly=true,
                                    Name="chatContent",
                                    PresenterFor=this
                                },
                                new StackPanel
                                {
                                    Orientation=Orientation.Horizontal,
                                    MarginTop=5,
                                    Height=25,
                                    Width="100%",
                                    Attacheds=
                                    {
                                        {
                                            Grid.RowIndex,
                                            1
                                        }
                                    }
                                },
                                new TextBox
                                {
                                    PresenterFor=this,
                                    Name="msgInput",
                                    MarginTop=30,
                                    MarginBottom=40,
                                    Width="100%",
                                    BorderThickness=1,
                                    BorderFill="#eee",
                                    BorderType=BorderType.BorderThickness,
                                    IsAllowPasteImage=true,
                                    WordWarp=true,
                                    Commands=
                                    {
                                        {"KeyUp",MsgInputKeyUp}
                                    },
                                    Attacheds=
                                    {
                                        {
                                            Grid.RowIndex,
                                            1
                                        }
                                    }
                                },
                                new GridSplitter
                                {
                                    Background=null,
                                    BorderThickness=new Thickness(0,1,0,0),
                                    BorderFill="#eee",
                                    BorderType=BorderType.BorderThickness,
                                    MarginTop=0,
                                    Height=5,
                                    Width="100%",
                                    ResizeDirection= GridResizeDirection.Rows,
                                    Attacheds=
                                    {
                                        {
                                            Grid.RowIndex,
                                            1
                                        }
                                    }
                                },
                                new Button
                                {
                                    Commands =
                                    {
                                        {
                                            "Click",
                                            nameof(SendMsg),
                                            this,
                                            new object[]{CommandParameter.EventSender, CommandParameter.EventArgs}
                                        }
                                    },
                                    PresenterFor=this,
                                    Name="send",
                                    Classes="send",
                                    Content="发送",
                                    Width=70,
                                    Height=25,
                                    MarginBottom=10,
                                    MarginRight=10,
                                    Attacheds=
                                    {
                                        {
                                            Grid.RowIndex,
                                            1
                                        }
                                    }
                                },
                            }
                        }
                    },

               }
            });

            #region 智能体菜单
            {
                var menu = new ElButton
                {
                    MarginRight = 10,
                    Cursor = "Hand",
                    MarginTop = 10,
                    Classes = "el-icon-more",
                    Foreground = "#303133",
                    FontSize = 20,
                    Background = null,
                    BorderFill = null,
                    BorderType = BorderType.BorderStroke,
                    BorderStroke = new Stroke(0),
                    IconPostion = IconPostion.Left,
                    Commands = {
                        {
                            "MouseUp",
                            (s,e)=>
                            {
                                if((e as MouseButtonEventArgs).MouseButton== MouseButton.Left)
                                {
                                    (s as ElButton).ContextMenu.IsOpen = true;
                                }

                            }
                        }
                    },
                    ContextMenu = new ContextMenu
                    {
                        Width=106,
                        CornerRadius="15",
                        Background = "#FFFFFF",
                        Items=
                            {new MenuItem()
                            {

                               Header="编辑智能体",
                               Background = "#FFFFFF",
                               Commands =
                                {
                                   {
                                       "Click",
                                       (s,e)=>
                                       {
                                            EditChat();
                                        }
                                    }
                                },
                                  Triggers =
                                  {
                                    {
                                          new CPF.Styling.Trigger
                                          {
                                            Property= nameof(IsMouseOver),
                                            PropertyConditions=a=>(bool)a,
                                            Setters= {
                                                {"Foreground", "#FF3D3D"}
                                            }
                                         }
                                    }
                                  }
                            },
                            new MenuItem()
                            {
                               Header="删除智能体",
                               Background = "#FFFFFF",
                               Bindings =
                               {
                                   {
                                   nameof(Visibility),
                                   nameof(BuildIn),
                                   this,
                                   BindingMode.OneWay,
                                   (bool b)=> b?Visibility.Collapsed:Visibility.Visible
                                   }
                               },
                               Commands =
                                {
                                    {
                                         "Click",
                                         (s,e)=>
                                         {
                                               DeleteChat();
                                         }
                                    }
                                },
                               Triggers =
                                  {
                                      {
                                            new CPF.Styling.Trigger
                                            {
                                              Property= nameof(IsMouseOver),
                                              PropertyConditions=a=>(bool)a,
                                              Setters= {
                                                  {"Foreground", "#FF3D3D"}
                                              }
                                           }
                                      }
                                  }
                            }},
                    }

                };

                Children.Add(menu);
            }
            #endregion

            this.FindPresenterByName<TextBox>("chatContent").Styles.Add(new DocumentStyle
            {
                Foreground = "#aaa"
            });
        }
        /// <summary>
        /// Copies this session's properties into the shared create view model and shows the dialog
        /// modally. Once the dialog closes, it reads the values back and raises Edit so the host
        /// can refresh.
        /// </summary>
        private async void EditChat()
        {
            var editWindow = new OpenAiChatCreate();
            openAiChatCreateVM.ID = ID;
            openAiChatCreateVM.Name = NameText;
            openAiChatCreateVM.Model = Model;
            openAiChatCreateVM.Prompts = Prompts;
            openAiChatCreateVM.Encrypted = Encrypted;
            openAiChatCreateVM.Key = Key;
            openAiChatCreateVM.BuildIn = BuildIn;
            editWindow.DataContext = openAiChatCreateVM;
            // Execution resumes here only after the dialog closes, so the read-back below sees
            // whatever the dialog left in the view model.
            await editWindow.ShowDialog(null);
            NameText = openAiChatCreateVM.Name;
            Model = openAiChatCreateVM.Model;
            Prompts = openAiChatCreateVM.Prompts;
            Encrypted = openAiChatCreateVM.Encrypted;
            Key = openAiChatCreateVM.Key;
            BuildIn = openAiChatCreateVM.BuildIn;
            OnEdit(EventArgs.Empty);
        }
        /// <summary>
        /// Removes the session only after the user confirms. Delete is raised after the view model
        /// call, so the host can drop this page.
        /// </summary>
        private void DeleteChat()
        {
            // The dialog result is compared by its string form, so only the "OK" choice proceeds.
            if (MessageBox.Show("你确认要删除当前会话吗？","删除会话",MessageBoxButton.OKCancel, MessageBoxImage.Question).ToString() == "OK")
            {
                openAiChatVM.DeleteChat(ID);
                OnDelete(EventArgs.Empty);
            }
        }


        /// <summary>
        /// Caches the named presenters once the template exists, because SendMsg and MsgInputKeyUp
        /// use msgInput directly.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            msgInput = this.FindPresenterByName<TextBox>("msgInput");
            langComboBox = this.FindPresenterByName<ComboBox>("langComboBox");
        }

        TextBox msgInput;
        ComboBox langComboBox;
        /// <summary>
        /// Plain-text block in the current reply that is receiving text. It is null when the next
        /// text must start a new block, for example after a code block.
        /// </summary>
        Block currentblock;
        /// <summary>
        /// Code block that is open in the current reply. A non-null value together with IsCode
        /// means lines are appended as code.
        /// </summary>
        Block currentTextBlock;
        bool IsCode;
        /// <summary>
        /// 新增消息
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private Block AddMessage(TextBox chatContent,string str)
        {
                // Builds a left-aligned bubble holding an avatar and a text block, adds it to the
                // transcript, and returns the inner text block so streamed output can be appended
                // into it.
                Block responseMsgBlock;
                Block block=new Block()
                {
                    Children =
                    {
                        new InlineUIContainer
                        {
                            UIElement = new Ellipse
                            {
                                Width = 30,
                                Height = 30,
                                IsAntiAlias=true,
                                MarginBottom=-12,
                                MarginRight=10,
                                Fill=EllipseFill,
                                StrokeFill=null
                            }
                        },
                        new Block(str, -1)
                            {
                                WordWarp=true,
                                MaxWidth="80%",
                                Margin=new Thickness(30,0,0,0),
                                Padding=10,
                                Background=new SudokuImageFill("res://TransApp/Resources/aio_friend_bg_nor (81).png")
                            }
                    }
                };
                chatContent.Document.Add(block);
                // Index 1 is the text block, because index 0 is the avatar container.
                responseMsgBlock = block.Children[1] as Block;
            return responseMsgBlock;
        }
        /// <summary>
        /// Reads msgInput directly, so it ignores its arguments and can be called with null, as
        /// MsgInputKeyUp does.
        /// </summary>
        private void SendMsg(CPF.CpfObject obj,CPF.RoutedEventArgs eventArgs)
        {
            // Line breaks are stripped before the emptiness test, so input that holds only line
            // breaks (such as one left by the Enter key) sends nothing.
            if (msgInput.Text.Replace("\n", "")=="")
            {
                return;
            }
            var chatContent = this.FindPresenterByName<TextBox>("chatContent");
            Block timeBlock = new Block
            {
                TextAlignment= TextAlignment.Center,
                Width="100%",
            };
            // The timestamp uses a two-digit year, for example 24-03-05 14:07:09.
            timeBlock.Add(DateTime.Now.ToString("yy-MM-dd HH:mm:ss"), 0);
                chatContent.Document.Add(
                    timeBlock
                    );
            // The user's bubble is right-aligned, with the avatar after the text, mirroring the
            // assistant layout in AddMessage.
            chatContent.Document.Add(
                    new Block
                    {
                        TextAlignment = TextAlignment.Right,
                        Width = "100%",
                        Children =
                        {
                            new InlineUIContainer
                            {
                                UIElement = new Ellipse
                                {
                                    Width = 30,
                                    Height = 30,
                                    IsAntiAlias=true,
                                    MarginBottom=-12,
                                    MarginLeft=10,
                                    Fill="url(res://TransApp/Resources/user.jpg) Clamp Fill",
                                    StrokeFill=null
                                }
                            },
                            new Block(msgInput.Text, -1)
                            {
                                WordWarp=true,
                                MaxWidth="80%",
                                Margin=new Thickness(0,5,30,5),
                                Padding=10,
                                Background=new SudokuImageFill("res://TransApp/Resources/aio_friend_bg_nor (81).png")
                            }
                        }
                    }
                );

            // The text is captured before the box is cleared, and the empty assistant bubble is
            // created before streaming starts so chunks have somewhere to go.
            var content = msgInput.Text;
            msgInput.Text = "";
            var aswerblock =AddMessage(chatContent,"");
            StreamAnswer(chatContent, aswerblock, content);
        }

        /// <summary>
        /// Prepares the conversation history on the UI thread, then streams the reply on a worker
        /// task. All document changes go back through Invoke inside applyLine.
        /// </summary>
        private void StreamAnswer(TextBox chatContent, Block aswerblock, string text)
        {
                // The first entry is always the system prompt. It is rewritten before every
                // request so an edited Prompts value applies to the next turn.
                if (messages.Count==0)
                {
                    messages.Add(new message
                    {
                        role = "system",
                        content = Prompts ?? ""
                });
                }
                else
                {
                    //更新system信息
                    //确保每次system信息都是最新的
                    messages[0].content = Prompts ?? "";
                }

                // Resets fence-parsing state so an unclosed code block from the previous reply
                // does not capture text in the new bubble.
                currentblock = null;
                currentTextBlock = null;
                IsCode = false;

                messages.Add(new message
                {
                    role = "user",
                    content = text
                });
                // A snapshot is taken so that messages added later, such as the assistant reply,
                // do not change the sequence being sent.
                var history = messages.ToList();
                Task.Run(async () =>
                {
                    // Maps the display name to the model identifier passed to the service. Any
                    // unrecognised name falls back to "GPT-5 mini".
                    string modelText = "GPT-5 mini";
                    if (Model == "GPT-5 mini")
                    {
                        modelText = "GPT-5 mini";
                    }
                    else if(Model == "DeepSeek")
                    {
                        modelText = "deepseek";
                    }
                    else if (Model == "通义千问-Max")
                    {
                        modelText = "qwen-max";
                    }
                    StringBuilder sb = new StringBuilder();
                    StringBuilder pendingText = new StringBuilder();
                    await foreach (var item in openAiChatVM.SendMsg(history, modelText, enumAppType.AI, NameText))
                    {
                        sb.Append(item);
                        // A chunk whose last fence has no newline after it may still be receiving
                        // its language tag, so it is held until a newline arrives.
                        if (item.Contains("```") && !item.Substring(item.LastIndexOf("```")).Contains("\n"))
                        {
                            pendingText.Append(item);
                        }
                        else
                        {
                            // A trailing backtick may be the start of a fence split across chunks.
                            // It is held unless the chunk is exactly "```" or ends with a full
                            // "```". For example, "a`" (length 2) and "abc``" (length 5) are both
                            // buffered.
                            if (item.EndsWith("`"))
                            {
                                if (item.Length < 3 || item.Length > 3 && item.Substring(item.Length - 3) != "```")
                                {
                                    pendingText.Append(item);
                                    continue;
                                }
                            }
                            // While text is pending, chunks without a newline keep accumulating,
                            // so lines are applied whole.
                            if (pendingText.Length > 0 && !item.Contains("\n"))
                            {
                                pendingText.Append(item);
                            }
                            else
                            {
                                pendingText.Append(item);
                                // The lookbehind split keeps each "\n" at the end of its line. For
                                // example, "a\nb" becomes "a\n" and "b".
                                foreach (var line in Regex.Split(pendingText.ToString(), "(?<=\n)"))
                                {
                                    if (line.Contains("```"))
                                    {
                                        // Text before the first fence stays plain, and each later
                                        // piece is prefixed with "```" again so applyLine sees it
                                        // as a fence marker. For example, "x```py\n" becomes "x"
                                        // and "```py\n".
                                        var blocks = line.Split("```");
                                        for (int i = 0; i < blocks.Length; i++)
                                        {
                                            if (i == blocks.Length - 1 && blocks.Length > 1)
                                            {
                                                applyLine("```" + blocks[i], aswerblock);
                                            }
                                            else if (i != 0)
                                            {
                                                applyLine("```" + blocks[i], aswerblock);
                                            }
                                            else
                                            {
                                                applyLine(blocks[i], aswerblock);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        applyLine(line, aswerblock);
                                    }
                                }
                                pendingText.Remove(0, pendingText.Length);
                                // Scrolls after each flushed batch so the newest output stays in
                                // view.
                                Invoke(() =>
                                {
                                    chatContent.ScrollToEnd();
                                });
                            }
                        }
                    }
                    // Flushes whatever the stream left buffered. Trailing newlines are trimmed
                    // from the text before the first fence.
                    if (pendingText.Length > 0)
                    {
                        var blocks = pendingText.ToString().Split("```");
                        for (int i = 0; i < blocks.Length; i++)
                        {
                            if (i != 0)
                            {
                                applyLine("```" + blocks[i], aswerblock);
                            }
                            else
                            {
                                applyLine(blocks[i].TrimEnd('\n'), aswerblock);
                            }
                        }
                        pendingText.Remove(0, pendingText.Length);
                        Invoke(() =>
                        {
                            chatContent.ScrollToEnd();
                        });
                    }
                    Console.WriteLine("applyLine:" + sb.ToString());
                    var reply = sb.ToString();
                    // The reply is added on the UI thread, where messages is also modified by
                    // StreamAnswer, so the list is not changed from the worker task.
                    Invoke(() =>
                    {
                        messages.Add(new message
                        {
                            role = "assistant",
                            content = reply
                        });
                    });
                });
        }
        /// <summary>
        /// Enter sends unless the modifier state is exactly Alt or exactly Control, which are the
        /// combinations that leave the text in the box.
        /// </summary>
        private void MsgInputKeyUp(CPF.CpfObject s, object e)
        {
            if (e is KeyEventArgs args)
            {
                if (args.Key == Keys.Enter && args.Modifiers != InputModifiers.Alt && args.Modifiers != InputModifiers.Control)
                {
                    SendMsg(this, null);
                }
            }
        }
        /// <summary>
        /// Conversation history as role/content pairs: system first, then alternating user and
        /// assistant turns.
        /// </summary>
        List<message> messages = new List<message>();
        /// <summary>
        /// Applies one line of the reply to the answer block on the UI thread. A line starting with
        /// "```" opens a code block when none is open and closes it otherwise. Other lines go to
        /// the open code block or to the current plain-text block.
        /// </summary>
        private void applyLine(string item, Block aswerblock)
        {
            Invoke(() =>
            {
                if (item.StartsWith("```"))
                {
                    IsCode = true;
                    // The language label is the text after the fence, without its newline. For
                    // example, "```python\n" gives "python".
                    var language = item.Substring(3).TrimEnd('\n');
                    if (currentTextBlock == null)
                    {
                        var tmpTextBlock = new Block
                        {
                            Width = "100%",
                            WordWarp = true,
                            Background = "#eee"
                        };
                        // If the reply already has content, a line break goes first so the code
                        // header starts on its own line.
                        if (aswerblock.Children.Count > 0)
                        {
                            aswerblock.Add("\n");
                        }
                        aswerblock.Add(
                            new InlineUIContainer
                            {
                                UIElement = new StackPanel
                                {
                                    MarginLeft = 0,
                                    Background = "#C0C4CC",
                                    Height=20,
                                    Orientation = Orientation.Horizontal,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The language label is given a fixed width so the
                                            // copy button always sits at the same position.
                                            Width=80,
                                            Text=language
                                        },
                                        new Button
                                        {
                                            Height=20,
                                            Width=60,
                                            Content="复制",
                                            Background="#409EFF",
                                            Commands = {
                                                {
                                                  "Click",
                                                  (s,e)=>
                                                  {
                                                      // Collects the code block's text at click time, so
                                                      // it includes lines streamed after the header was
                                                      // built. Only DocumentChar and UTF32Text children
                                                      // contribute.
                                                      StringBuilder sb=new StringBuilder();
                                                      foreach(var i in tmpTextBlock.Children)
                                                      {
                                                          if(i is DocumentChar dc)
                                                          {
                                                              sb.Append(dc.Char);
                                                          }
                                                          else if(i is UTF32Text tp)
                                                          {
                                                              sb.Append(tp.Text);
                                                          }
                                                      }
                                                      Clipboard.SetData(new (DataFormat,object)[]
                                                         {
                                                          (DataFormat.Text,sb.ToString())
                                                         } ); 
                                                  }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        );
                        aswerblock.Add(tmpTextBlock);
                        currentTextBlock = tmpTextBlock;
                        // Clearing the plain-text block makes any text after the code block start
                        // a fresh block below it.
                        currentblock = null;
                    }
                    else
                    {
                        // A fence arriving while a code block is open ends it. The closing fence
                        // itself is not rendered.
                        IsCode = false;
                        currentTextBlock = null;
                    }
                }
                else if (IsCode && currentTextBlock != null)
                {
                    currentTextBlock.Add(item);
                }
                else
                {
                    // Creates a plain-text block on demand, so consecutive text lines share one
                    // block until a code block interrupts.
                    if (currentblock == null)
                    {
                        currentblock = new Block
                        {
                            Width = "100%",
                            WordWarp = true,
                        };
                        aswerblock.Add(
                        currentblock
                         );
                    }
                    currentblock.Add(item);
                }
            });
        }
    }
}
