/*
 * Shows a resizable window whose tab control holds one chat page per saved agent configuration.
 * After initialization the view model's list is loaded and each entry is turned into a tab by
 * AddOneChatTab. The create button opens a modal creation dialog bound to a freshly resolved view
 * model and adds a tab only when that view model's ID is non-empty after the dialog closes. Each
 * page raises Delete, which removes its tab and clears the selection, and Edit, which copies the
 * page's NameText into the tab header.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Drawing;
using CPF.Platform;
using CPF;
using Controls = CPF.Controls;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Window = CPF.Controls.Window;
using Microsoft.Extensions.DependencyInjection;
using TransApp.Core.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    public class OpenAiChat : CPF.Controls.Window
    {
        /// <summary>
        /// Resolved once when the window is constructed; UpdateChatTabList reloads it and then
        /// reads its ChatList.
        /// </summary>
        OpenAiChatVM openAiChatVM = IocUtil.Instance. Resolve<OpenAiChatVM>();
        /// <summary>
        /// Overwritten by a new resolve on each create click, so the ID check after ShowDialog
        /// reads the instance the dialog was bound to.
        /// </summary>
        OpenAiChatCreateVM openAiChatCreateVM = IocUtil.Instance
        .Resolve<OpenAiChatCreateVM>();
        protected override void InitializeComponent()
        {
			this.Title  = (System.String)@"智能AI";
			this.Width   = (CPF.FloatField)@"720";
			this.Height   = (CPF.FloatField)@"600";
			this.Background = null;
			this.CanResize  = (System.Boolean)true;
			this.MinWidth  = (CPF.FloatField)@"500";
			this.MinHeight  = (CPF.FloatField)@"300";
            Children.Add(new CPF.Controls.WindowFrame(this, new CPF.Controls.Panel()
            {
				Width  = (CPF.FloatField)@"100%",
				Height  = (CPF.FloatField)@"100%",
                Children = {new TransApp.Controls.ChatTabControl()
                {
					Size  = (CPF.SizeField)CPF.SizeField.Fill,
					PresenterFor = this,
					Name  = (System.String)@"chatTabControl",
                }, new TransApp.Controls.ElButton()
                {
					MarginTop  = (CPF.FloatField)5,
					MarginLeft  = (CPF.FloatField)10,
					IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.Left,
					Text  = (System.String)'\ue723'.ToString(),
					Classes  = (CPF.Classes)@"add",
					FontSize  = (System.Single)(float)16,
					Foreground  = (CPF.ViewFill)@"#45978B",
					MarginRight  = (CPF.FloatField)@"Auto",
					Content  = (System.Object)@"创建智能体",
					Width  = (CPF.FloatField)@"140",
					Height  = (CPF.FloatField)@"30",
					BorderFill  = (CPF.ViewFill)@"#F2F6FC",
					IsAntiAlias  = (System.Boolean)true,
					Commands  = {{"Click",new Action<CPF.CpfObject, object>(async(s,e)=>{var createWindow=new OpenAiChatCreate{DataContext=openAiChatCreateVM=IocUtil.Instance.Resolve<OpenAiChatCreateVM>()};await createWindow.ShowDialog(this); if(!string.IsNullOrEmpty(openAiChatCreateVM.ID)) AddOneChatTab(openAiChatCreateVM);})} },}}
            }){MaximizeBox=true});
            LoadStyleFile("res://TransApp/View/OpenAiChat.css",false);
            LoadStyleFile("res://TransApp/Resources/buttons.css",true);
            LoadStyleFile("res://TransApp/Resources/icons.css",true);
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();
            //添加智能体列表
            UpdateChatTabList();
            
        }
        /// <summary>
        /// The Model string selects the tab icon, the page image and the NickName; the three
        /// branches differ only there, and a Model matching none of the three strings adds no tab.
        /// </summary>
        private void AddOneChatTab(OpenAiChatCreateVM model)
        {
            var chatTabControl=FindPresenterByName<TransApp.Controls.ChatTabControl>("chatTabControl");
            if(model.Model == "DeepSeek"){
            // Declared first so the Delete and Edit lambdas can capture it; it is set to the item
            // just after the initializer, since an object cannot reference itself inside its own
            // initializer, and the handlers only run later.
            TransApp.Controls.ChatTabItem tmp=null;
                var chatTabitem =new TransApp.Controls.ChatTabItem()
                {
                    Header=model.Name,
                    EllipseFill=new TextureFill{
                        Image="res://TransApp/Resources/DeepSeek.png",
                        Stretch=CPF.Controls.Stretch.Fill,
                    },
                    Content =new ChatPageChatGPT{
                        ID=model.ID,
                        Model=model.Model,
                        NameText=model.Name,
                        Prompts=model.Prompts,
                        Encrypted=model.Encrypted,
                        Key=model.Key,
                        BuildIn=model.BuildIn,
                        NickName="国产大模型1",
                        EllipseFill="url(res://TransApp/Resources/DeepSeek.png) Clamp Fill",
                        Commands={
                            {"Delete",new Action<CPF.CpfObject, object>((s,e)=>{
                                chatTabControl.Items.Remove(tmp);
                                // Setting -1 leaves no tab selected once the item is gone.
                                chatTabControl.SelectedIndex=-1;
                            })},
                            {"Edit",new Action<CPF.CpfObject, object>((s,e)=>{
                                // The sender is the page that raised Edit; its NameText becomes
                                // this tab's header.
                                tmp.Header=(s as ChatPageChatGPT).NameText;
                            })}
                        },
                    },
                };tmp=chatTabitem;
                // Added only after tmp is set, so a Delete fired from the page finds and removes
                // this exact item.
                chatTabControl.Items.Add(tmp);
            }else if(model.Model == "GPT-5 mini"){
            TransApp.Controls.ChatTabItem tmp=null;
                var chatTabitem =new TransApp.Controls.ChatTabItem()
                {
                    Header=model.Name,
                    EllipseFill=new TextureFill{
                        Image="res://TransApp/Resources/ChatGPT.png",
                        Stretch=CPF.Controls.Stretch.Fill,
                    },
                    Content =new ChatPageChatGPT{
                        ID=model.ID,
                        Model=model.Model,
                        Prompts=model.Prompts,
                        NameText=model.Name,
                        Encrypted=model.Encrypted,
                        Key=model.Key,
                        BuildIn=model.BuildIn,
                        NickName="GPT-5 mini",
                        EllipseFill="url(res://TransApp/Resources/ChatGPT.png) Clamp Fill",
                        Commands={
                            {"Delete",new Action<CPF.CpfObject, object>((s,e)=>{
                                chatTabControl.Items.Remove(tmp);
                                chatTabControl.SelectedIndex=-1;
                            })},
                            {"Edit",new Action<CPF.CpfObject, object>((s,e)=>{
                                tmp.Header=(s as ChatPageChatGPT).NameText;
                            })}
                        },
                    },
                }; tmp=chatTabitem;
                chatTabControl.Items.Add(tmp);
            }else if(model.Model == "通义千问-Max"){
            TransApp.Controls.ChatTabItem tmp=null;
                var chatTabitem =new TransApp.Controls.ChatTabItem()
                {
                    Header=model.Name,
                    EllipseFill=new TextureFill{
                        Image="res://TransApp/Resources/QWenPlus.png",
                        Stretch=CPF.Controls.Stretch.Fill,
                    },
                    Content =new ChatPageChatGPT{
                        ID=model.ID,
                        Model=model.Model,
                        Prompts=model.Prompts,
                        NameText=model.Name,
                        Encrypted=model.Encrypted,
                        Key=model.Key,
                        BuildIn=model.BuildIn,
                        NickName="国产大模型2",
                        EllipseFill="url(res://TransApp/Resources/QWenPlus.png) Clamp Fill",
                        Commands={
                            {"Delete",new Action<CPF.CpfObject, object>((s,e)=>{
                                chatTabControl.Items.Remove(tmp);
                                chatTabControl.SelectedIndex=-1;
                            })},
                            {"Edit",new Action<CPF.CpfObject, object>((s,e)=>{
                                tmp.Header=(s as ChatPageChatGPT).NameText;
                            })}
                        },
                    },
                }; tmp=chatTabitem;
                chatTabControl.Items.Add(tmp);
            }
        }
        /// <summary>
        /// Reloads the view model's list before reading ChatList, then appends one tab per entry in
        /// list order; the tab control is not cleared first, and it is called from OnInitialized.
        /// </summary>
        private void UpdateChatTabList()
        {
            var chatTabControl=FindPresenterByName<TransApp.Controls.ChatTabControl>("chatTabControl");
            openAiChatVM.ListOpenAiChat();
            foreach (OpenAiChatCreateVM model in openAiChatVM.ChatList)
            {
                AddOneChatTab(model);
            }
        }
    }
}
