/*
 * Small window for editing a customer's remark. The remark text box is bound to customerModel,
 * whose setter also hands the same object to the shared CustomerCenterVM as SelectedValue. Save
 * passes the write to that view model and closes the window only when it reports success.
 */
using CPF;
using CPF.Controls;
using System;
using System.Threading.Tasks;
using TransApp.Core;
using TransApp.Core.Models;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Models;
using TransApp.ViewModel;
using Velopack.Sources;

namespace TransApp.View;

internal class EditCusTomerRemake : Window
{
    private CustomerCenterVM vm = IocUtil.Instance.Resolve<CustomerCenterVM>();
    public EditCusTomerRemake()
    {
  
    }

    public CusTomerModelVM customerModel
    {
        get
        {
            return (CusTomerModelVM)GetValue(nameof(customerModel));
        }
        set
        {
            this.SetValue(value, nameof(customerModel));
            // Mirrors the value into the view model, so its save call acts on the same customer
            // the text box edits.
            vm.SelectedValue = value;
        }
    }

    [RadioButtonGroup("Gender", true)] 
    public string Gender
    {
        get
        {
            return (string)GetValue(nameof(Gender)); 
        }
        set
        {
            SetValue(value, nameof(Gender));
        }
    }
    protected async override void InitializeComponent()
    {
        LoadStyleFile("res://TransApp/View/CustomerCenter.css",isLiveName: true);
        Width = "20%";
        Height = "30%";
        Background = null;
        Title = "添加备注";
        Children.Add(new WindowFrame(this, new Panel
        {
            Width = "100%",
            Height = "100%",
            BorderFill = (ViewFill)"#DCDFE6",
            BorderThickness = (Thickness)1f,
            BorderType = BorderType.BorderThickness,
            Attacheds =
                    {
                        {Grid.ColumnIndex,1 },
                        {Grid.RowIndex,1 }
                    },
            Children =
                    {
                                new Panel
                                {
                                    Children ={
                                        new Panel
                                        {
                                            MarginLeft = 19f,
                                            
                                            MarginTop = 50f,
                                            Classes = "oneLine",
                                            IsGroup = true,
                                           
                                            Children ={
                                                new TextBlock
                                                {
                                                    Classes = "label",
                                                    MarginLeft=7f,
                                                    Text = "备注",
                                                },
                                                new TextBox
                                                {
                                                    Bindings ={
                                                        {
                                                            nameof(TextBox.Text),
                                                            nameof(customerModel.remake),
                                                            customerModel
                                                        },
                                                    },

                                                    MarginLeft = 80f,
                                                    Height =131f,
                                                    Width = 230f,
                                                }
                                            },
                                            Height = 38f,
                                            Width = 245f
                                        }
                                    }
                                    ,Width = "100%",Height = "100%"
                                    
                                },

                    new Panel
                    {

                        MarginLeft = 35f,
                        MarginTop = 160f,
                        Classes = "oneLine",
                        IsGroup = true,
                        Children ={
                            new Button
                            {
                                Classes="primary",
                                Height =34, Width = 89,
                               Content = "保存",
                               Commands ={
                                   {
                                        nameof(Button.Click),async(s,e)=>{
                                          
                                            var res=  await editCustomer();
                                            if (res)
                                            {
                                                MessageBox.Show("修改成功");
                                                Close();
                                                return;
                                        }
                                            else
                                            {
                                                return;
                                            }

                                       }
                                   }
                               }
                            },
                            new Button
                            {
                                Classes="primary",
                                MarginLeft=200,
                                Height =34, Width = 89,
                               Content = "关闭",
                               Commands ={
                                   {
                                        nameof(Button.Click),async(s,e)=>{
                                         
                                            Close();
                                       }
                                   }
                               }
                            }
                        },
                        Height = 38f,
                        Width = 245f


                    }

                    },
            
        })
        {
            MaximizeBox = true
        });

        }

        public async Task<bool> editCustomer()
    {
        EditCusTomerRemake editCus = new EditCusTomerRemake();
        editCus.DataContext = vm;
        editCus.CommandContext = vm; 
       // The result comes from the view model: true makes the Save handler show a success message
       // and close, while false leaves the window open.
       return await vm.editCustomer("4");
    }

    protected override async void OnInitialized()
    {
        base.OnInitialized();
    }
   
}
