/*
 * Sends chat and translation requests through the injected OpenAI service and charges usage after
 * each answer. SendMsg streams answer chunks, and the two CompletionJson overloads await a whole
 * answer; all three then call AddUsage. AddUsage writes a history row, pushes the charge to the
 * profile service and lowers the cached counters on CurrentUserUtil. Every request carries the
 * current Supabase session's access token, so a session must exist first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CPF;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class OpenAiChatVM : CpfObject
    {
        private IOpenAiService openAiService;

        public OpenAiChatVM(IOpenAiService openAiService)
        {
            this.openAiService = openAiService;
            ChatList = new List<OpenAiChatCreateVM>();
        }

        /// <summary>
        /// The interpolated string turns each {{{{ and }}}} into {{ and }}, so the stored prompt
        /// holds the literal {{langTarget}} that CompletionJson later replaces with the target
        /// language.
        /// </summary>
        private static string Prompts =
            $"你是一个专业的翻译器, 能够提供精准地道且自然的翻译,\n翻译时严格遵循这些规则:\n- 把所有原始内容翻译为{{{{langTarget}}}}, 不要保留原始语言的内容\n- 对于一些专有词汇, 名称, 你不知道如何准确地翻译的, 尽可能地翻译成目标语言近似的内容\n- 翻译的结果不要加入任何无关的说明";

        /// <summary>
        /// After the same escaping, this user template holds {{input}} for the source text inside a
        /// fenced block and {{langTarget}} for the target language.
        /// </summary>
        private static string Promp2 = $"下面是需要翻译的内容\n```[原文]\n{{{{input}}}}\n```\n接下来给我{{{{langTarget}}}}的翻译结果";


        /// <summary>
        /// Chunks are yielded as they arrive and also joined into answer; the usage step after the
        /// loop runs only when the caller enumerates the stream to its end.
        /// </summary>
        public async IAsyncEnumerable<string> SendMsg(List<message> messages,string model,enumAppType appType,string langTarget)
        {
            OpenaiData openaiData = new OpenaiData()
            {
                langTarget = langTarget,
                appType = appType.ToString(),
                model = model
            };

            openaiData.messages.AddRange(messages);


            IAsyncEnumerable<string> completion = openAiService.Completion(Globals.Instance.CurrentRoute.RouteUrl, supabase.Auth.CurrentSession.AccessToken, openaiData);
            var answer = string.Empty;
            await foreach (var item in completion)
            {
                answer += item;
                yield return item;
            }
            //AI 回答：按发送与回答的字数计 Token
            var question = messages.Count > 0 ? messages[messages.Count - 1].content : null;
            // Chat is charged in tokens only: for messages "hi" and "hello" and the answer "ok
            // there", tokens = 2 + 5 + 8 = 15 and chars = 0.
            await AddUsage(model, appType, langTarget, question, answer, 0, string.Concat(messages.ConvertAll(m => m.content)).Length + answer.Length);
        }

        private IChatHistoryService chatHistoryService = IocUtil.Instance.Resolve<IChatHistoryService>();
        private IUserProfilesService userProfilesService = IocUtil.Instance.Resolve<IUserProfilesService>();

        /// <summary>
        /// 记录用量：写入对话历史，扣减用户的可用字符与 Token
        /// </summary>
        private async Task AddUsage(string model, enumAppType appType, string langTarget, string text, string result, int chars, int tokens)
        {
            // Nothing is recorded without a signed-in user or when the answer is empty.
            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            if (userId == null || string.IsNullOrEmpty(result))
                return;
            chatHistoryService.AddChatHistory(new ChatHistoryModel
            {
                user_id = userId,
                OriginalText = text,
                OriginalTextCharCount = chars,
                OriginalTextTokens = tokens,
                TranslatedText = result,
                TranslatedTextCharCount = result.Length,
                TargetLanguage = langTarget,
                AppType = appType.ToString(),
                TranslationRoute = model,
                timestamp = DateTime.Now
            });
            // The profile update is awaited before the local counters change; in this class one of
            // chars and tokens is zero in every call.
            await userProfilesService.UserProfilesModelByIdAsync(userId, chars, tokens);
            CurrentUserUtil.Instance.AvailableChar -= chars;
            CurrentUserUtil.Instance.AiChar -= tokens;
        }

        private Supabase.Client supabase = IocUtil.Instance.Resolve<Supabase.Client>();
        public async Task<string> CompletionJson(string model, enumAppType appType, string langTarget,string text = null)
        {
            OpenaiData openaiData = new OpenaiData()
            {
                langTarget = langTarget,
                appType = appType.ToString(),
                model = model,
                text = text
            };
      
            // Placeholders are filled by plain string replacement; a null text removes {{input}},
            // since String.Replace treats a null replacement as empty.
            List<message> messages = new List<message>
            {
                new message { role = "system", content = Prompts.Replace("{{langTarget}}",langTarget) },
                new message { role = "user",content = Promp2.Replace("{{input}}",text).Replace("{{langTarget}}",langTarget)},
            };
            openaiData.messages.AddRange(messages);
            // A null text is charged as 0 characters.
            var result = await openAiService.CompletionJson(supabase.Auth.CurrentSession.AccessToken, openaiData);
            //翻译：按原文字数计字符
            await AddUsage(model, appType, langTarget, text, result, text?.Length ?? 0, 0);
            return result;
        }

        public async Task<string> CompletionJson(List<message> messages, string model, enumAppType appType, string langTarget,string text = null)
        {
            OpenaiData openaiData = new OpenaiData()
            {
                langTarget = langTarget,
                appType = appType.ToString(),
                model = model,
                text = text
            };
            // Caller-built messages are sent unchanged; text is only stored as the history's
            // original text, and a null answer counts as 0 in the charge.
            openaiData.messages.AddRange(messages);
            var result = await openAiService.CompletionJson(supabase.Auth.CurrentSession.AccessToken, openaiData);
            //AI 回答：按发送与回答的字数计 Token
            await AddUsage(model, appType, langTarget, text, result, 0, string.Concat(messages.ConvertAll(m => m.content)).Length + (result?.Length ?? 0));
            return result;
        }


        public List<OpenAiChatCreateVM> ChatList
        {
            get => GetValue<List<OpenAiChatCreateVM>>();
            set => SetValue(value);
        }

        public void ListOpenAiChat()
        {
            // Configurations are filtered by the current Supabase user id, and each is copied into
            // a fresh OpenAiChatCreateVM resolved from the container.
            var listOpenAiChat = openAiService.ListOpenAiChat(supabase.Auth.CurrentUser.Id);
            var list = new List<OpenAiChatCreateVM>();
            foreach (var model in listOpenAiChat)
            {
                OpenAiChatCreateVM createVM = IocUtil.Instance.Resolve<OpenAiChatCreateVM>();
                createVM.Name = model.Name;
                createVM.Prompts = model.Prompts;
                createVM.Model = model.Model;
                createVM.Key = model.Key;
                createVM.Description = model.Description;
                createVM.Encrypted = model.Encrypted;
                createVM.BuildIn = model.BuildIn;
                createVM.ID = model.GetID();
                list.Add(createVM);
            }
            ChatList = list;
        }
        internal void DeleteChat(string id)
        {

            // The id must be in the string form LiteDB's ObjectId constructor parses; ChatList is
            // not refreshed here.
            this.openAiService.DeleteOpenAiChat(new LiteDB.ObjectId(id));
        }
    }
}
