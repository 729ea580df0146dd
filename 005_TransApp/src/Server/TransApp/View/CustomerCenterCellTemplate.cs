/*
 * Supplies the action-button cells for customer data-grid rows and a payment-status window. Each
 * button reads the row's CusTomerModelVM from Cell.DataContext. Confirmed share, release and
 * delete actions set that row as SelectedValue on the CustomerCenterVM command context before
 * awaiting its call. PayMethod shows one of two panels, bound to PayUrl and PaySuccess.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using System.Dynamic;
using TransApp.Controls.MessageBox;
using MessageBox = TransApp.Controls.MessageBox.MessageBox;
using TransApp.Core;
using TransApp.Core.Models;
using TransApp.ViewModel;

namespace TransApp.View;

public class OperationCellTemplate : DataGridCellTemplate
{
    protected override void InitializeComponent()
    {
        Classes = "DataGridCell";
        BorderType = BorderType.Flat;
        BorderThickness = new Thickness(0, 0, 1, 0);
        if (IsRootInDesignMode)
        {
            Width = "100";
            Height = "30";
        }
        else
        {
            Width = "100%";
            Height = "100%";
        }

        Children.Add(new Button
        {
            Classes = "primary",
            Width=38,
            MarginLeft = 4,
            Content = "编辑",
            Commands =
            {
                {
                    "Click", (s, e) => 
                    {
                        EditCusTomer editCusTomer = new EditCusTomer()
                        {
                            customerModel = (CusTomerModelVM)Cell.DataContext
                        };
                        editCusTomer.Show();
                    }
                }
            }
        });
        Children.Add(new Button
        {
            Classes = "primary",
            Width=38,
            MarginLeft = 50,
            Content = "共享",
            Commands =
            {
                {
                    "Click", async(s, e) => 
                    {
                        if(MessageBox.Show("你确认要设置为共享联系人吗？","设置共享联系人", MessageBoxButton.OKCancel, MessageBoxImage.Question).ToString()=="OK")
                        {
                            CustomerCenterVM customerCenterVM=(CustomerCenterVM)CommandContext;
                            customerCenterVM.SelectedValue= (CusTomerModelVM)Cell.DataContext;
                            await customerCenterVM.editCustomer("3");
                            MessageBox.Show("设置成功");
                        }
                    }
                }
            }
        });
        Children.Add(new Button
        {
            Width=35,
            MarginLeft = 95,
            Content = "删除",
            Commands =
            {
                {
                    "Click", async(s, e) => 
                    {
                        if(MessageBox.Show("你确认要删除当前联系人吗？","删除联系人", MessageBoxButton.OKCancel, MessageBoxImage.Question).ToString()=="OK")
                        {
                            CustomerCenterVM customerCenterVM=(CustomerCenterVM)CommandContext;
                            customerCenterVM.SelectedValue= (CusTomerModelVM)Cell.DataContext;
                            await customerCenterVM.DeleteCustomer();
                        }
                        
                    }
                }
            }
        });
        Commands.Add("MouseDown", (s, e) => Focus());
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        T.InitCultureOnLoaded(this);
    }
}

public class OperationCellTemplateShare : DataGridCellTemplate
{
    protected override void InitializeComponent()
    {
        Classes = "DataGridCell";
        BorderType = BorderType.Flat;
        BorderThickness = new Thickness(0, 0, 1, 0);
        if (IsRootInDesignMode)
        {
            Width = "120";
            Height = "30";
        }
        else
        {
            Width = "100%";
            Height = "100%";
        }

        Children.Add(new Button
        {
            Classes = "primary",
            Width=60,
            MarginLeft = 4,
            Content = "添加备注",
            Commands =
            {
                {
                    "Click", (s, e) => 
                    {
                        EditCusTomerRemake editCusTomer = new EditCusTomerRemake()
                        {
                            customerModel = (CusTomerModelVM)Cell.DataContext
                        };
                        editCusTomer.Show();
                    }
                }
            }
        });
        Children.Add(new Button
        {
            Width=45,
            MarginLeft = 70,
            Content = "解除",
            Commands =
            {
                {
                    "Click", async(s, e) => 
                    {
                        if(MessageBox.Show("你确认要解除当前共享联系人吗？","解除共享联系人", MessageBoxButton.OKCancel, MessageBoxImage.Question).ToString()=="OK")
                        { 
                            CustomerCenterVM customerCenterVM= (CustomerCenterVM)CommandContext;
                            customerCenterVM.SelectedValue= (CusTomerModelVM)Cell.DataContext;
                            await customerCenterVM.editCustomer("2");
                            MessageBox.Show("解除成功");
                        }
                    }
                }
            }
        });
        Commands.Add("MouseDown", (s, e) => Focus());
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        T.InitCultureOnLoaded(this);
    }
}

public class OperationCellTemplateSub : DataGridCellTemplate
{
    protected override void InitializeComponent()
    {
        Classes = "DataGridCell";
        BorderType = BorderType.Flat;
        BorderThickness = new Thickness(0, 0, 1, 0);
        if (IsRootInDesignMode)
        {
            Width = "100";
            Height = "30";
        }
        else
        {
            Width = "100%";
            Height = "100%";
        }

        Children.Add(new Button
        {
            Classes = "primary",
            Width=38,
            MarginLeft = 4,
            Content = "编辑",
            Commands =
            {
                {
                    "Click", (s, e) => 
                    {
                        EditCusTomer editCusTomer = new EditCusTomer()
                        {
                            customerModel = (CusTomerModelVM)Cell.DataContext
                        };
                        editCusTomer.Show();
                    }
                }
            }
        });
        Children.Add(new Button
        {
            Width=35,
            MarginLeft = 56,
            Content = "删除",
            Commands =
            {
                {
                    "Click", async(s, e) => 
                    {
                        if (MessageBox.Show("你确认要删除当前联系人吗？","删除联系人", MessageBoxButton.OKCancel, MessageBoxImage.Question).ToString()=="OK")
                        {
                            CustomerCenterVM customerCenterVM=(CustomerCenterVM)CommandContext;
                            customerCenterVM.SelectedValue= (CusTomerModelVM)Cell.DataContext;
                            await customerCenterVM.DeleteCustomer();
                        }
                        
                    }
                }
            }
        });
        Commands.Add("MouseDown", (s, e) => Focus());
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        T.InitCultureOnLoaded(this);
    }
}
class PayMethod : Window
{
    protected override async void InitializeComponent()
    {
        LoadStyleFile("res://TransApp/View/CustomerCenter.css");
        Width = "50%";
        Height = "50%";
        Background = null;
        Title = "支付方式";
        Children.Add(new WindowFrame(this, new Panel
        {
            Width = "100%",
            Height = "100%",
            BorderFill = "#DCDFE6",
            BorderThickness = new Thickness(1),
            BorderType = BorderType.Flat,
            Attacheds =
            {
                { Grid.ColumnIndex, 1 },
                { Grid.RowIndex, 1 }
            },
                        Children =
            {
                new Panel
                {
                    Visibility=Visibility.Visible,
                    Bindings=
                    {
                        {
                                                    "Visibility","PayUrl",null,BindingMode.OneWay,(bool p)=>p? Visibility.Visible: Visibility.Collapsed
                        }
                    },
                    Children=
                    {
                        new TextBlock
                        {
                            Classes = { "icon_free" },
                            FontSize = 16,
                            Text = "支付界面",
                        },
                    }
                },
                new Panel
                {
                    Visibility=Visibility.Collapsed,
                    Bindings=
                    {
                        {
                                                    "Visibility","PaySuccess",null,BindingMode.OneWay,(bool p)=>p? Visibility.Visible: Visibility.Collapsed
                        }
                    },
                    Children=
                    {
                        new TextBlock
                        {
                            Classes = { "icon_free" },
                            FontSize = 16,
                            Text = "支付完成",
                        }
                    }
                },
            }
        })
        {
            MaximizeBox = true
        });
    }
    protected override async void OnInitialized()
    {
        base.OnInitialized();
    }
}
