/*
 * Translates Text into langTarget over every route the user has ticked. Each route's result, or
 * its error message, is written to that route's own text property, and IsLoading is cleared when
 * all routes are done. The work runs as one background task that calls OpenAiChatVM.CompletionJson
 * for each route in a fixed order. The class also loads the user's saved chat presets from
 * IOpenAiService into ChatList and deletes presets by id.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using CPF;

using System.Threading.Tasks;

using TransApp.Core.Models;
using TransApp.Core.Service;

using TransApp.Utils;

using CPF.Drawing;
using CPF.Controls;
using CPF.Charts;
using Supabase;

using TransApp.Core.Utils;
using TransApp.SupabaseClient;
using System.Linq.Expressions;

namespace TransApp.ViewModel
{
    public class SendAfterConfirmTransVM : CpfObject
    {

        IOpenAiService openAiService;


        /// <summary>
        /// These field initializers resolve from the container when the object is created, before
        /// the constructor body runs.
        /// </summary>
        Supabase.Client supabase = IocUtil.Instance.Resolve<Supabase.Client>();
        OpenAiChatVM openAiChatVM = IocUtil.Instance.Resolve<OpenAiChatVM>();
        public SendAfterConfirmTransVM(IOpenAiService openAiService)
        {
            this.openAiService = openAiService;

            ChatList = new List<OpenAiChatCreateVM>();
        }

        /// <summary>
        /// Returns a validation message if no route is ticked or Text is null or empty. Otherwise
        /// it returns an empty string once the background work has been queued, not when it has
        /// finished.
        /// </summary>
        public string? StartTranslations()
        {
            string? result = "";
            if (!YouDao && !DeepL && !Google && !Gpt5Mini && !Gemini)
            {

                result = "请先勾选翻译线路";
                return result;
            }
            if (Text == null || Text == "")
            {
                result = "请输入翻译文本";
                    return result;
            }
            // The routes run one after another, each awaited before the next, so total time is the
            // sum of the checked routes. The order is 有道, DeepL, Google, GPT-5 mini, then Gemini.
            Task.Run(async () =>
            {

                if (YouDao)
                {
                   
                    YoudaoText = await TryCompletion("有道");
                }
                if (DeepL)
                {
                    
                    DeepLText = await TryCompletion("DeepL");
                }
                if (Google)
                {
                    
                    GoogleText =  await TryCompletion("google");
                }
                if (Gpt5Mini)
                {
                    
                    Gpt5MiniText = await TryCompletion("GPT-5 mini");
                }
                if (Gemini)
                {
                    
                    GeminiText = await TryCompletion("gemini");
                }
                // This is the only place IsLoading is changed. It is cleared after the last
                // checked route has finished.
                IsLoading = false;
            });


            return result;
        }



        /// <summary>
        /// Turns any exception into its message string, so one failing route becomes that route's
        /// displayed text and does not stop the routes after it. Only langTarget and Text are sent,
        /// and the lang property is not used.
        /// </summary>
        private async Task<string> TryCompletion(string route)
        {
            try
            {
                return await openAiChatVM.CompletionJson(route, enumAppType.AI, langTarget, Text);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [PropertyMetadata("自动识别")]
        public string lang
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        public string Text//翻译文本
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        [PropertyMetadata("英语")]
        public string langTarget
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public bool DeepL
        {
            get
            {
                return (bool)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public bool Gpt5Mini
        {
            get
            {
                return (bool)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public bool Gemini
        {
            get
            {
                return (bool)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public bool Google
        {
            get
            {
                return (bool)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public bool YouDao
        {
            get
            {
                return (bool)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public string DeepLText
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        public string YoudaoText
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        public string Gpt5MiniText
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        public string GeminiText
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        public string GoogleText
        {
            get
            {
                return (string)GetValue();
            }
            set
            {
                SetValue(value);
            }
        }
        /// <summary>
        /// 是否已加载
        /// </summary>
        [CPF.PropertyMetadata(false)]
        public bool IsLoading
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// 预设列表
        /// </summary>

        public List<OpenAiChatCreateVM> ChatList
        {
            get => GetValue<List<OpenAiChatCreateVM>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Replaces ChatList with a new list built from the presets of the current Supabase user.
        /// Each entry is a container-resolved OpenAiChatCreateVM, with its ID taken from the stored
        /// record's GetID().
        /// </summary>
        public void ListOpenAiChat()
        {
            var openAiChats = openAiService.ListOpenAiChat(supabase.Auth.CurrentUser.Id);
            // The new list is assigned before it is filled, so the property holds an empty list
            // until the loop below adds the entries.
            ChatList = new List<OpenAiChatCreateVM>();
            foreach (var item in openAiChats)
            {
                var createVM = IocUtil.Instance.Resolve<OpenAiChatCreateVM>();
                createVM.Name = item.Name;
                createVM.Prompts = item.Prompts;
                createVM.Model = item.Model;
                createVM.Key = item.Key;
                createVM.Encrypted = item.Encrypted;
                createVM.Description = item.Description;
                createVM.ID = item.GetID();
                ChatList.Add(createVM);

            }
        }

        internal void DeleteChat(string id)
        {
            // The id string is turned into a LiteDB ObjectId, so it must be in ObjectId form.
            // ChatList is not refreshed here, and ListOpenAiChat has to be called again to drop
            // the deleted entry.
            openAiService.DeleteOpenAiChat(new LiteDB.ObjectId(id));
        }
    }

}
