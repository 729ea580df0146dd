/*
 * Edits one agent configuration bound to an OpenAiChatCreateVM; the password button locks or
 * unlocks the prompt, Apply saves and closes, and import and export delegate to the view model.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Drawing;
using CPF.Platform;
using CPF;
using Controls = CPF.Controls;
using System.Collections.Concurrent;
using Window = CPF.Controls.Window;
using Microsoft.Extensions.DependencyInjection;
using TransApp.ViewModel;

namespace TransApp.View
{
    public class OpenAiChatCreate : CPF.Controls.Window
    {
        protected override void InitializeComponent()
        {
			this.Title  = (System.String)@"新建智能体";
			this.Width   = (CPF.FloatField)@"350";
			this.Height   = (CPF.FloatField)@"550";
			this.Background = null;
			this.CanResize  = (System.Boolean)true;
			this.MinWidth  = (CPF.FloatField)@"350";
			this.MinHeight  = (CPF.FloatField)@"300";
            Children.Add(new CPF.Controls.WindowFrame(this, new CPF.Controls.StackPanel()
            {
				Width  = (CPF.FloatField)@"100%",
				Height  = (CPF.FloatField)@"100%",
                Children = {new CPF.Controls.TextBlock()
                {
					MarginTop  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)30,
					MarginLeft  = (CPF.FloatField)4,
					Text  = (System.String)@"*模型",
                }, new TransApp.Controls.ElSelect()
                {
					DisplayMemberPath  = (System.String)@"Text",
					Placeholder  = (System.String)@"请选择模型",
					SelectedValuePath  = (System.String)@"Value",
					IsEditable  = (System.Boolean)true,
					Classes  = (CPF.Classes)@"el-textbox",
					MarginLeft  = (CPF.FloatField)4,
					MarginRight  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)30,
					Width  = (CPF.FloatField)300,
					Items = {new ComboItem<string,string>("国产大模型1","DeepSeek"),new ComboItem<string,string>("GPT-5 mini","GPT-5 mini"),new ComboItem<string,string>("国产大模型2","通义千问-Max")},
					Bindings = {{"SelectedValue","Model"}},
                }, new CPF.Controls.TextBlock()
                {
					MarginTop  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)30,
					MarginLeft  = (CPF.FloatField)4,
					Text  = (System.String)@"*名称",
                }, new TransApp.Controls.ElTextBox()
                {
					Placeholder  = (System.String)@"请输入名称",
					Classes  = (CPF.Classes)@"single,el-textbox",
					MarginLeft  = (CPF.FloatField)4,
					MarginRight  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)30,
					Width  = (CPF.FloatField)300,
					Bindings = {{"Text","Name"},{"IsReadOnly","BuildIn",(object)null,BindingMode.OneWay}},
                }, new CPF.Controls.TextBlock()
                {
					MarginTop  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)30,
					MarginLeft  = (CPF.FloatField)4,
					Text  = (System.String)@"提示词(告诉AI如何行事以及如何回应。尽可能明确和具体。)",
                }, new CPF.Controls.StackPanel()
                {
					Width  = (CPF.FloatField)@"100%",
					Orientation  = (CPF.Controls.Orientation)CPF.Controls.Orientation.Horizontal,
                    Children = {new CPF.Controls.TextBlock()
                    {
						MarginLeft  = (CPF.FloatField)10,
						FontSize  = (System.Single)(float)14,
						Text  = (System.String)@"密码:",
                    }, new TransApp.Controls.ElTextBox(){PresenterFor = this,Name="Encryptedpwd",MarginLeft  = (CPF.FloatField)4,FontSize  = (System.Single)(float)14,Width  = (CPF.FloatField)176,BorderThickness  = new CPF.Thickness(1f),BorderFill  = (CPF.ViewFill)@"#eee",BorderType  = CPF.Controls.BorderType.BorderThickness,}, new TransApp.Controls.ElButton()
                    {
						Classes  = (CPF.Classes)@"send",
						MarginLeft  = (CPF.FloatField)4,
						Width  = (CPF.FloatField)80,
						IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.Left,
						Bindings = {{"Content","Encrypted",null,BindingMode.OneWay,(bool isEncrypted)=>isEncrypted?"显示提示词":"加密提示词"}},
						Content  = (System.Object)'\ue6b2'.ToString(),
						Height  = (CPF.FloatField)30,
						Foreground  = (CPF.ViewFill)@"#303133",
						FontSize  = (System.Single)(float)14,
						Commands = {{"Click",new Action<CPF.CpfObject, object>((s,e)=>
						{
							var viewModel=this.DataContext as OpenAiChatCreateVM;
							var pwdCtrl=FindPresenterByName<TransApp.Controls.ElTextBox>("Encryptedpwd");
							if(string.IsNullOrEmpty(pwdCtrl.Text))
							{
								TransApp.Controls.MessageBox.MessageBox.Show("请先输入密码","提示");
								pwdCtrl.Focus();
								return;
							}
							if(!viewModel.Encrypted){
								viewModel.Key=pwdCtrl.Text;
								viewModel.Encrypted=true;
								viewModel.Apply();
								return;
							}
							if(pwdCtrl.Text==viewModel.Key)
							{
								viewModel.Encrypted = false;
								viewModel.Apply();
							}else{
								TransApp.Controls.MessageBox.MessageBox.Show("密码错误，请重新输入！");
								pwdCtrl.Focus();
							}
						})}},}},
                }, new CPF.Controls.TextBox()
                {
					IsAllowPasteImage  = (System.Boolean)false,
					MarginTop  = (CPF.FloatField)4,
					MarginLeft  = (CPF.FloatField)4,
					Height  = (CPF.FloatField)250,
					WordWarp  = (System.Boolean)true,
					Bindings = {{"Text","Prompts"},{"PasswordChar","Encrypted",null,BindingMode.OneWay,(bool isChecked)=>isChecked?'*':'\0'},{"IsReadOnly","Encrypted",null,BindingMode.OneWay,(bool isChecked)=>isChecked?true:false}},
					Width  = (CPF.FloatField)300,
					BorderThickness  = new CPF.Thickness(1f),
					BorderFill  = (CPF.ViewFill)@"#eee",
					BorderType  = CPF.Controls.BorderType.BorderThickness,
                }, new CPF.Controls.StackPanel()
                {
					Height  = (CPF.FloatField)30,
					Orientation  = (CPF.Controls.Orientation)CPF.Controls.Orientation.Horizontal,
					MarginLeft  = (CPF.FloatField)4,
					MarginTop  = (CPF.FloatField)4,
                    Children = {new TransApp.Controls.ElButton()
                    {
						Classes  = (CPF.Classes)@"send",
						MarginTop  = (CPF.FloatField)4,
						MarginLeft  = (CPF.FloatField)20,
						Width  = (CPF.FloatField)80,
						IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.None,
						Content  = (System.Object)@"应用",
						Height  = (CPF.FloatField)30,
						Foreground  = (CPF.ViewFill)@"#303133",
						FontSize  = (System.Single)(float)14,
						Commands = {{"Click",new Action<CPF.CpfObject, object>((s,e)=>
						{
							(this.DataContext as OpenAiChatCreateVM).Apply();
							this.Close();
						})}},
                    }, new TransApp.Controls.ElButton()
                    {
						Classes  = (CPF.Classes)@"send",
						MarginTop  = (CPF.FloatField)4,
						MarginLeft  = (CPF.FloatField)20,
						Width  = (CPF.FloatField)80,
						IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.None,
						Bindings = {{"Visibility","BuildIn",null,BindingMode.OneWay,(bool isBuildIn)=>isBuildIn?Visibility.Collapsed:Visibility.Visible}},
						Content  = (System.Object)@"导入",
						Height  = (CPF.FloatField)30,
						Foreground  = (CPF.ViewFill)@"#303133",
						FontSize  = (System.Single)(float)14,
						Commands = {{"Click",new Action<CPF.CpfObject, object>((s,e)=>
						{
							(this.DataContext as OpenAiChatCreateVM).import();
							return;
						})}},
                    }, new TransApp.Controls.ElButton()
                    {
						Classes  = (CPF.Classes)@"send",
						MarginTop  = (CPF.FloatField)4,
						MarginLeft  = (CPF.FloatField)20,
						Width  = (CPF.FloatField)80,
						IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.None,
						Content  = (System.Object)@"导出",
						Height  = (CPF.FloatField)30,
						Foreground  = (CPF.ViewFill)@"#303133",
						FontSize  = (System.Single)(float)14,
						Commands = {{"Click",new Action<CPF.CpfObject, object>((s,e)=>
						{
							(this.DataContext as OpenAiChatCreateVM).export();
							return;
						})}},
                    }},
                }},
            }){MaximizeBox=true});
            LoadStyleFile("res://TransApp/View/OpenAiChat.css",false);
            LoadStyleFile("res://TransApp/Resources/buttons.css",true);
            LoadStyleFile("res://TransApp/Resources/icons.css",true);
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }
    }
}
