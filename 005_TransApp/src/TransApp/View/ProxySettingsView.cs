/*
 * Lays out a proxy form whose switch, protocol, host, port and credential fields bind two-way to a
 * container-resolved SystemProxyVM, which OnInitialized initializes from the DataContext before
 * applying culture.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.ViewModel;
using TransApp.Controls;
using TransApp.Core.Utils;

namespace TransApp.View
{
    class ProxySettingsView:CPF.Controls.Control
    {
        protected override void InitializeComponent()
        {
			this.Width=(CPF.FloatField)"100%";
			this.Height=(CPF.FloatField)"100%";
			Background = null;
			this.Children.Add(new CPF.Controls.StackPanel {
				Width=(CPF.FloatField)"100%",
				Height=(CPF.FloatField)"100%",
				Children = 
				{
					new CPF.Controls.TextBlock {
						MarginLeft=(CPF.FloatField)4,
						Bindings = 
						{
							{"Text","ID"}
						},
						Commands = 
						{
							{"Text",(s,e)=>{
	var vm = DataContext as BaseAppVM;
	systemProxyVM.Init(vm);
}}
							}
					},
					new CPF.Controls.StackPanel {
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Height=(CPF.FloatField)40,
						Orientation=CPF.Controls.Orientation.Horizontal,
						Children = 
						{
							new CPF.Controls.TextBlock {
								Text="开启代理"
								},
							new TransApp.Controls.ElSwitch {
								MarginLeft=(CPF.FloatField)4,
								Bindings = 
								{
									{"IsChecked","UseProxy",systemProxyVM,CPF.BindingMode.TwoWay}
									}
								}
							}
					},
					new CPF.Controls.TextBlock {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Text="*代理协议"
						},
					new TransApp.Controls.ElSelect {
						Placeholder="请选择代理协议",
						IsEditable=true,
						Width=(CPF.FloatField)"96%",
						Classes = "el-textbox",
						MarginLeft=(CPF.FloatField)4,
						MarginRight=(CPF.FloatField)4,
						Height=(CPF.FloatField)30,
						Items = 
						{
							"HTTP","HTTPS"
							},
						Bindings = 
						{
							{"SelectedValue","ProxyProtocol",systemProxyVM,CPF.BindingMode.TwoWay}
							}
						},
					new CPF.Controls.TextBlock {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Text="*主机"
						},
					new TransApp.Controls.ElTextBox {
						Placeholder="请输入主机",
						Classes = "single,el-textbox",
						MarginLeft=(CPF.FloatField)4,
						MarginRight=(CPF.FloatField)4,
						Height=(CPF.FloatField)30,
						Bindings = 
						{
							{"Text","Host",systemProxyVM,CPF.BindingMode.TwoWay}
							}
						},
					new CPF.Controls.TextBlock {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Text="*端口"
						},
					new CPF.Controls.NumericUpDown {
						Classes = "el-input-number,el-textbox",
						MarginLeft=(CPF.FloatField)10,
						MarginRight=(CPF.FloatField)10,
						Maximum=65536,
						Height=(CPF.FloatField)30,
						Bindings = 
						{
							{"Value","Port",systemProxyVM,CPF.BindingMode.TwoWay}
							}
						},
					new CPF.Controls.TextBlock {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Text="用户名"
						},
					new TransApp.Controls.ElTextBox {
						Placeholder="请输入用户名",
						Classes = "single,el-textbox",
						MarginLeft=(CPF.FloatField)4,
						MarginRight=(CPF.FloatField)4,
						Height=(CPF.FloatField)30,
						Bindings = 
						{
							{"Text","UserName",systemProxyVM,CPF.BindingMode.TwoWay}
							}
						},
					new CPF.Controls.TextBlock {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Text="密码"
						},
					new TransApp.Controls.ElTextBox {
						Placeholder="请输入密码",
						Classes = "single,el-textbox",
						MarginLeft=(CPF.FloatField)4,
						MarginRight=(CPF.FloatField)4,
						Height=(CPF.FloatField)30,
						Bindings = 
						{
							{"Text","Password",systemProxyVM,CPF.BindingMode.TwoWay}
							}
						},
					new CPF.Controls.StackPanel {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Orientation=CPF.Controls.Orientation.Horizontal,
						Children = 
						{
							new CPF.Controls.TextBlock {
								Text="本机IP："
								},
							new CPF.Controls.TextBlock {
								MarginLeft=(CPF.FloatField)4,
								Text="0.0.0.0",
								Bindings = 
								{
									{"Text","localIP",systemProxyVM,CPF.BindingMode.OneWay}
									}
								}
							}
					},
					new CPF.Controls.StackPanel {
						Height=(CPF.FloatField)30,
						MarginLeft=(CPF.FloatField)4,
						MarginTop=(CPF.FloatField)4,
						Orientation=CPF.Controls.Orientation.Horizontal,
						Children = 
						{
							new CPF.Controls.TextBlock {
								Text="代理IP："
								},
							new CPF.Controls.TextBlock {
								MarginLeft=(CPF.FloatField)4,
								Text="未开启代理",
								Bindings = 
								{
									{"Text","ProxyIP",systemProxyVM,CPF.BindingMode.OneWay}
									}
								}
							}
					},
					new TransApp.Controls.ElButton {
						MarginTop=(CPF.FloatField)4,
						MarginLeft=(CPF.FloatField)20,
						MarginRight=(CPF.FloatField)20,
						Classes = "primary",
						CornerRadius="7",
						IconPostion = TransApp.Controls.IconPostion.None,
						Content="测试代理",
						Height=(CPF.FloatField)30,
						Foreground="#303133",
						FontSize=14,
						Commands = 
						{
							{"Click","Save",systemProxyVM}
							}
						}
					}
			});
		}

		protected override void OnInitialized()
		{
			base.OnInitialized();
			var model = this.DataContext as BaseAppVM;
			systemProxyVM.Init(model);
			T.InitCultureOnLoaded(this);
		}

		SystemProxyVM systemProxyVM=IocUtil.Instance.Resolve<SystemProxyVM>();
        public ProxySettingsView ()
        {   
        }
	}
}
