/*
 * Two-row view: a 120-high filter row bound to QuickReplyVM above a list of its Datas.
 */
using CPF;
using CPF.Controls;
using CPF.Svg;
using TransApp.Controls;
using TransApp.Core;
using TransApp.Core.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    internal class QuickReplyView : Control
    {
        protected override void InitializeComponent()
        {
            this.Width = "100%";
            this.Height = "100%";
            this.Background = null;
            this.Children.Add(new Grid
            {
                Height = "100%",
                Width = "100%",
                RowDefinitions =
                    {
                        new RowDefinition
                        {
                           Height = 120,
                        },
                        new RowDefinition
                        {
                            Height="*"
                        }
                    },
                Children =
                    {
                                new StackPanel{
                                    Width="100%",
                                    Height="100%",
                                    Children =
                                    {
                                        new ElSelect{
                                            MarginTop= 10,
                                            IsEditable = true,
                                            CornerRadius = 7,
                                            Placeholder="请选择标签",
                                            Width = "80%",
                                            Classes = "el-textbox",
                                            Height=30,
                                            MarginLeft=20,
                                            MarginRight=20,
                                            Bindings =
                                            {
                                                {"Items",nameof(quickReplyVM.Lables),quickReplyVM,BindingMode.OneWay},
                                                {"SelectedValue",nameof(quickReplyVM.SelectLable),quickReplyVM,BindingMode.TwoWay},
                                            }

                                        },
                                        new Panel{
                                            Width="100%",
                                            MarginTop=10,
                                            Children =
                                            {
                                                new ElTextBox{
                                                    CornerRadius = 7,
                                                    Placeholder="请输入标题",
                                                    Classes ="single,el-textbox",
                                                    Height=30,
                                                    MarginLeft=20,
                                                    MarginRight=20,
                                                    Bindings =
                                                    {
                                                        {"Text",nameof(quickReplyVM.SelectName),quickReplyVM,BindingMode.TwoWay},
                                                    }
                                                },
                                                new SVG
                                                {
                                                    MarginRight=30,
                                                    Height=20,
                                                    IsAntiAlias = true,
                                                    Width = 20,
                                                    Stretch = Stretch.Uniform,
                                                    Source ="res://TransApp/Resources/magnifier.svg",
                                                }
                                            }
                                        },
                                     new StackPanel{
                                         MarginTop=10,
                                         Orientation = Orientation.Horizontal,
                                         Children =
                                         {
                                              new RadioButton
                                              {
                                                  Content="个人模板",
                                                  GroupName="模板",
                                                  Bindings =
                                                  {
                                                      {"IsChecked",nameof(quickReplyVM.IsPersonal),quickReplyVM,BindingMode.TwoWay},
                                                  }
                                              },
                                               new RadioButton
                                              {
                                                  Content="公用模板",
                                                  GroupName="模板",
                                                  Bindings =
                                                  {
                                                      { "IsChecked",nameof(quickReplyVM.IsPublic),quickReplyVM,BindingMode.TwoWay},
                                                  }
                                              },

                                         },
                                         Classes="el-radio-group"

                                     },

                                    },
                                    Attacheds =
                                    {
                                        { Grid.RowIndex,0},
                                    }
                                },
                                new ListBox{
                                        Height="100%",
                                        MarginLeft=10,
                                        MarginRight=10,
                                        ItemTemplate=typeof(ListBoxItemTemplate),
                                        Bindings =
                                        {
                                            {"Items",nameof(quickReplyVM.Datas),quickReplyVM,BindingMode.OneWay},
                                        },
                                         Attacheds =
                                         {
                                           {Grid.RowIndex,1},
                                         }
                                },
                    },
            });
        }

        /// <summary>
        /// Set before any constructor runs, so bindings in InitializeComponent receive this
        /// instance.
        /// </summary>
        QuickReplyVM quickReplyVM = IocUtil.Instance.Resolve<QuickReplyVM>();
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            quickReplyVM.Init();
            T.InitCultureOnLoaded(this);
        }
    }

}
