/*
 * Builds a fixed-size dialog for editing a quick reply, with three tinted section cards for title
 * and label, type and public flag, and multi-line content. Each input binds by property name and
 * names no explicit source object. SectionCard, FieldBlock and SingleLineTextBox are static
 * factories that compose these cards and labelled inputs. Cancel closes the window directly.
 * Confirm closes it only when the DataContext is a QuickReplyEditWindowVM whose TrySubmitAsync
 * returns true.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using System.Security.Cryptography;
using TransApp.Controls;
using TransApp.ViewModel;

namespace TransApp.View
{
    class QuickReplyEditWindow : CPF.Controls.Window
    {
        /// <summary>
        /// The window is fixed at 560 by 680, and the hard-coded widths below assume that size:
        /// each field row is 214 + 16 + 214 = 444 wide, and the button row starts at 242, so its
        /// two 104-wide buttons with a 10 gap end at 460.
        /// </summary>
        protected override void InitializeComponent()
        {
            this.LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            this.LoadStyleFile("res://TransApp/Resources/buttons.css");
            this.LoadStyleFile("res://TransApp/Resources/icons.css");
            this.Title = "快捷回复";
            this.Width = (CPF.FloatField)560;
            this.Height = (CPF.FloatField)680;
            this.CanResize = false;
            Background = null;
            this.Children.Add(new CPF.Controls.WindowFrame(this,new CPF.Controls.Panel {
                Width = (CPF.FloatField)"100%",
                Height = (CPF.FloatField)"100%",
                Background = "#EEF2FF",
                Children = 
                {
                    new CPF.Controls.Border {
                        Width = (CPF.FloatField)"100%",
                        MarginLeft = (CPF.FloatField)4,
                        MarginRight = (CPF.FloatField)4,
                        CornerRadius = "16",
                        Background = "#FFFFFF",
                        BorderFill = "#D8DEEA",
                        BorderThickness = "1",
                        ShadowBlur = 16,
                        ShadowColor = (CPF.Drawing.Color)"#1E3A8A18",
                        Padding = "22,20,22,18",
                        Child = new CPF.Controls.StackPanel {
                            Orientation = CPF.Controls.Orientation.Vertical,
                            Children = 
                            {
                                SectionCard("基础信息", "#2563EB", "#EFF6FF",
                                    new CPF.Controls.StackPanel {
                                        Orientation = CPF.Controls.Orientation.Horizontal,
                                        Children = 
                                        {
                                            FieldBlock("标题", "Name", 214),
                                            FieldBlock("标签", "Label", 214, 16)
                                        }
                                    }),
                                SectionCard("模板设置", "#7C3AED", "#F5F3FF",
                                    new CPF.Controls.StackPanel {
                                        Orientation = CPF.Controls.Orientation.Horizontal,
                                        Children = 
                                        {
                                            FieldBlock("类型", "ReplyType", 214),
                                            new CPF.Controls.Border {
                                                Width = (CPF.FloatField)214,
                                                Height = (CPF.FloatField)62,
                                                MarginLeft = (CPF.FloatField)16,
                                                CornerRadius = "8",
                                                Background = "#FFFFFF",
                                                BorderFill = "#DDD6FE",
                                                BorderThickness = "1",
                                                Padding = "12,10,12,10",
                                                Child = new CPF.Controls.StackPanel {
                                                    Orientation = CPF.Controls.Orientation.Vertical,
                                                    Children = 
                                                    {
                                                        new CPF.Controls.TextBlock {
                                                            Text = "可见范围",
                                                            FontSize = 12,
                                                            Foreground = "#64748B",
                                                            MarginBottom = (CPF.FloatField)8
                                                        },
                                                        new CPF.Controls.CheckBox {
                                                            Cursor=(CPF.Cursor)"Hand",
                                                            Content = "公用模板",
                                                            Bindings = 
                                                            {
                                                                {"IsChecked","IsPublic"}
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }),
                                SectionCard("回复内容", "#059669", "#ECFDF5",
                                    new CPF.Controls.StackPanel {
                                        Width = (CPF.FloatField)"100%",
                                        Orientation = CPF.Controls.Orientation.Vertical,
                                        Children = 
                                        {
                                            new CPF.Controls.TextBox {
                                                Height = (CPF.FloatField)190,
                                                Width = (CPF.FloatField)"100%",
                                                AcceptsReturn = true,
                                                WordWarp = true,
                                                HScrollBarVisibility = CPF.Controls.ScrollBarVisibility.Auto,
                                                VScrollBarVisibility = CPF.Controls.ScrollBarVisibility.Visible,
                                                BorderType = CPF.Controls.BorderType.FillBorder,
                                                BorderThickness = 1,
                                                BorderFill = "#A7F3D0",
                                                Background = "#FFFFFF",
                                                Bindings = 
                                                {
                                                    {"Text","Content"}
                                                }
                                            }
                                        }
                                    }),
                                new CPF.Controls.StackPanel {
                                    Orientation = CPF.Controls.Orientation.Horizontal,
                                    MarginTop = (CPF.FloatField)4,
                                    MarginLeft = (CPF.FloatField)242,
                                    Children = 
                                    {
                                        new CPF.Controls.Button {
                                            Width = (CPF.FloatField)104,
                                            Height = (CPF.FloatField)36,
                                            MarginRight = (CPF.FloatField)10,
                                            Content = "取 消",
                                            Classes = "secondary",
                                            Commands = 
                                            {
                                                {"Click",(s,e)=>{
	this.Close();
}}
                                            }
                                        },
                                        new CPF.Controls.Button {
                                            Width = (CPF.FloatField)104,
                                            Height = (CPF.FloatField)36,
                                            Content = "确 定",
                                            Classes = "primary",
                                            Commands = 
                                            {
                                                {"Click",async (s,e)=>{
	if (DataContext is QuickReplyEditWindowVM vm && await vm.TrySubmitAsync())
		this.Close();
}}
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Wraps a caller-built body in a tinted card topped by an accent bar and a bold title; the
        /// body is inserted unchanged, so its own layout and bindings stay with the caller.
        /// </summary>
        private static CPF.Controls.Border SectionCard(string title, string accentHex, string tintHex, CPF.UIElement body)
        {
            return new CPF.Controls.Border {
                Width = (CPF.FloatField)"100%",
                CornerRadius = "10",
                Background = tintHex,
                BorderFill = "#E2E8F0",
                BorderThickness = "1",
                Padding = "14,12,14,12",
                MarginBottom = (CPF.FloatField)12,
                Child = new CPF.Controls.StackPanel {
                    Orientation = CPF.Controls.Orientation.Vertical,
                    Width = (CPF.FloatField)"100%",
                    Children = 
                    {
                        new CPF.Controls.StackPanel {
                            Orientation = CPF.Controls.Orientation.Horizontal,
                            MarginBottom = (CPF.FloatField)10,
                            Children = 
                            {
                                new CPF.Controls.Border {
                                    // This 4 by 18 bar is the only place where accentHex is used.
                                    Width = (CPF.FloatField)4,
                                    Height = (CPF.FloatField)18,
                                    CornerRadius = "2",
                                    Background = accentHex,
                                    MarginRight = (CPF.FloatField)8
                                },
                                new CPF.Controls.TextBlock {
                                    Text = title,
                                    FontSize = 14,
                                    FontStyle = CPF.Drawing.FontStyles.Bold,
                                    Foreground = "#1E293B",
                                    VerticalAlignment = CPF.Controls.VerticalAlignment.Center
                                }
                            }
                        },
                        body
                    }
                }
            };
        }

        /// <summary>
        /// Stacks a small grey label over a single-line text box; marginLeft defaults to 0 so the
        /// first field in a row sits flush, and callers pass 16 for the second field.
        /// </summary>
        private static CPF.Controls.StackPanel FieldBlock(string label, string bindingProperty, double width, double marginLeft = 0)
        {
            return new CPF.Controls.StackPanel {
                Width = (CPF.FloatField)width,
                MarginLeft = (CPF.FloatField)marginLeft,
                Orientation = CPF.Controls.Orientation.Vertical,
                Children = 
                {
                    new CPF.Controls.TextBlock {
                        Text = label,
                        FontSize = 12,
                        Foreground = "#64748B",
                        MarginBottom = (CPF.FloatField)6
                    },
                    SingleLineTextBox(bindingProperty)
                }
            };
        }

        /// <summary>
        /// Fills its parent's width, so the column width set by FieldBlock decides its size; Text
        /// binds by name to bindingProperty.
        /// </summary>
        private static CPF.Controls.TextBox SingleLineTextBox(string bindingProperty)
        {
            return new CPF.Controls.TextBox {
                Height = (CPF.FloatField)34,
                Width = (CPF.FloatField)"100%",
                Classes = "singleLine",
                BorderType = CPF.Controls.BorderType.FillBorder,
                BorderThickness = 1,
                BorderFill = "#CBD5E1",
                Background = "#FFFFFF",
                Bindings = 
                {
                    {"Text", bindingProperty}
                }
            };
        }

        public QuickReplyEditWindow ()
        {   
        }
        //这里是事件方法集合
							/// <summary>
	/// 取消按钮
	/// </summary>
	private void OnCancelClick(CPF.CpfObject s, object e)
	{
	this.Close();
}
	/// <summary>
	/// 确定按钮
	/// </summary>
	private async void OnConfirmClick(CPF.CpfObject s, object e)
	{
	// Any DataContext other than a QuickReplyEditWindowVM, including null, or a false result from
	// TrySubmitAsync, leaves the window open.
	if (DataContext is QuickReplyEditWindowVM vm && await vm.TrySubmitAsync())
		this.Close();
}
	}
	}
