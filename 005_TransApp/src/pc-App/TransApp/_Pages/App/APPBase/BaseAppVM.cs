/*
 * Per-app view model that connects a chat web page hosted in CEF with translation settings,
 * translation history and AI translation. Page script calls the JSFunction methods to report load
 * completion and conversation switches, to have outgoing text translated, and to fetch the
 * translation label for each displayed message. Outgoing translations are kept in tmpMessage
 * (translated text mapped to original) between TranslateHackMessage and GetMessageFromDB, and each
 * looked-up message is stored as history keyed by a hash. Settings are resolved per contact or per
 * app, UI work is sent to the main thread, and events notify the hosting view.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Threading;
using CPF.CefGlue;
using Markdig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TransApp.Controls;
using TransApp.Core;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;
using TransApp.View;

namespace TransApp.ViewModel
{
    public class BaseAppVM : CpfObject
    {
        /// <summary>
        /// Service objects are created per instance; the AI chat view model is resolved from the
        /// container when the instance is built.
        /// </summary>
        private ITranslateService translateService = new TranslateService();
        private IChatListService chatListService = new ChatListService();
        private IAITransServices transServices = new AITransServices();
        private OpenAiChatVM openAiChatVM = IocUtil.Instance.Resolve<OpenAiChatVM>();
        /// <summary>
        /// Serialises conversation-switch handling in TransAppCurrentInfo so that CurrentContact
        /// and the reloaded settings change together.
        /// </summary>
        private readonly object currentContactLock = new object();

        /// <summary>
        /// Reads the chat list entry keyed by this app's ID, copies CurrentUser into it and writes
        /// that single entry back.
        /// </summary>
        public void UpdateCurrentUser()
        {
            ChatListModel chat = chatListService.GetChat(this.ID);
            chat.CurrentUser = this.CurrentUser;
            chatListService.UpdateList(new List<ChatListModel>() { chat });
        }
        /// <summary>
        /// These properties live in the CpfObject property store, so setting them raises change
        /// notifications for bindings.
        /// </summary>
        public string ID { get => GetValue<string>(); set => SetValue(value); }
        public int AppOrder { get => GetValue<int>(); set => SetValue(value); }
        public enumAppType AppType { get => GetValue<enumAppType>(); set => SetValue(value); }
        public string AppGroup { get => GetValue<string>(); set => SetValue(value); }
        public string AppName { get => GetValue<string>(); set => SetValue(value); }
        public string CurrentUser { get => GetValue<string>(); set => SetValue(value); }
        public string ProxyIP { get => GetValue<string>(); set => SetValue(value); }
        public string CurrentContact { get => GetValue<string>(); set => SetValue(value); }
        public bool SendInterceptChinese
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
        public string TransRoute { get => GetValue<string>(); set => SetValue(value); }

        [PropertyMetadata("")]
        public string CurrentUserName { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// Re-evaluated when CurrentUserName changes; the empty-string default keeps this false
        /// until a name is set.
        /// </summary>
        [Computed(nameof(CurrentUserName))]
        public bool HasCurrentUser
        {
            get { 
                return !string.IsNullOrEmpty(CurrentUserName);
            }
        }
        /// <summary>
        /// True only when a contact is selected and that contact has no per-contact setting. With
        /// no contact selected, both this and HasCurrentUserConfig are false.
        /// </summary>
        [Computed(nameof(CurrentContact))]
        public bool HasCurrentUserNoneConfig
        {
            get
            {
                bool has = false;
                if (!string.IsNullOrEmpty(CurrentContact))
                {
                    has = !translateService.ExistingUserSetting(ID, CurrentContact);
                }
                return has;
            }
        }
        /// <summary>
        /// Decides which record GetTranslateSetting uses. It queries the service on every read and
        /// is re-evaluated when CurrentContact or SendLangTarget changes.
        /// </summary>
        [Computed(nameof(CurrentContact))]
        [Computed(nameof(SendLangTarget))]
        public bool HasCurrentUserConfig
        {
            get
            {
                bool has = false;
                if (!string.IsNullOrEmpty(CurrentContact))
                {
                    has = translateService.ExistingUserSetting(ID, CurrentContact);
                }
                return has;
            }
        }
        /// <summary>
        /// Each raiser passes the event's name to RaiseEvent, which reaches the handlers stored
        /// under that name by AddHandler.
        /// </summary>
        protected void OnCurrentUserChange(EventArgs e)
        {
            RaiseEvent(ref e, nameof(CurrentUserChange));
        }
        public event EventHandler<EventArgs> CurrentUserChange
        {
            add => AddHandler(value);
            remove => RemoveHandler(value);
        }

        /// <summary>
        /// Raises PlaceholderChanged; TransAppCurrentInfo calls it after a contact switch.
        /// </summary>
        internal void Placeholder()
        {
            OnPlaceholderChanged(EventArgs.Empty);
        }
        protected void OnPlaceholderChanged(EventArgs e)
        {
            RaiseEvent(ref e, nameof(PlaceholderChanged));
        }
        public event EventHandler<EventArgs> PlaceholderChanged
        {
            add => AddHandler(value);
            remove => RemoveHandler(value);
        }
        /// <summary>
        /// Wraps the user name, setting name and value in event args and raises
        /// TranslationSettingsChanged.
        /// </summary>
        internal void TranslationSettings(string userName, string name, string value)
        {
            var e = new TranslationSettingsChangedEventArgs(userName, name, value);
            OnTranslationSettingsChanged(e);
        }
        protected void OnTranslationSettingsChanged(TransApp.View.TranslationSettingsChangedEventArgs e)
        {
            RaiseEvent(ref e, nameof(TranslationSettingsChanged));
        }
        public event EventHandler<TransApp.View.TranslationSettingsChangedEventArgs> TranslationSettingsChanged
        {
            add => AddHandler(value);
            remove => RemoveHandler(value);
        }

        protected void OnUserReciveMsg(UserReciveMsgEventArgs e)
        {
            RaiseEvent(ref e, nameof(UserReciveMsg));
        }
        public event EventHandler<UserReciveMsgEventArgs> UserReciveMsg
        {
            add => AddHandler(value);
            remove => RemoveHandler(value);
        }


        #region CEF
        /// <summary>
        /// Called by page script with a received message. Only the first argument is forwarded as
        /// UserReciveMsg, and only while IsOpenAIReply is on.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void TransApp_AIReply(string text, string translatedText)
        {
            if (IsOpenAIReply)
            {
                var e = new UserReciveMsgEventArgs(text);
                OnUserReciveMsg(e);
            }
        }
        /// <summary>
        /// Defaults to true, so received messages are forwarded until this is switched off.
        /// </summary>
        [PropertyMetadata(true)]
        public bool IsOpenAIReply { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>
        /// Lets page script read the intercept flag last copied in by UpdateSetting.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public bool TransApp_SendInterceptChinese()
        {
            return SendInterceptChinese;
        }
        /// <summary>
        /// The switches and language targets below are copied in by UpdateSetting from the resolved
        /// settings.
        /// </summary>
        public bool AutoTranslateReceive { get => GetValue<bool>(); set => SetValue(value); }
        public bool TranslateSend { get => GetValue<bool>(); set => SetValue(value); }
        public string LangTarget { get => GetValue<string>(); set => SetValue(value); }
        public string SendLangTarget { get => GetValue<string>(); set => SetValue(value); }
        public bool SendAfterConfirmation { get => GetValue<bool>(); set => SetValue(value); }
        public bool AutoTranslateGroupReceive { get => GetValue<bool>(); set => SetValue(value); }
        public bool FinishLoadedApp { get => GetValue<bool>(); set => SetValue(value); }

        public bool TranslateHistory { get => GetValue<bool>(); set => SetValue(value); }
        public bool GroupMultiFunctional { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// 客户端翻译字体颜色（#RRGGBB）
        /// </summary>
        public string FontColor { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// 客户端翻译字体大小（px）
        /// </summary>
        public int FontSize { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Shows the page-supplied text in an error popup on the main thread.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void ForbidChineseInfo(string  str)
        {
            Dispatcher.MainThread.Invoke(() =>
            {
                ErrorPopup.Show(str);
            });
        }
        /// <summary>
        /// Opens the send-confirmation window on the main thread, seeded with the text and the
        /// current send language, with each engine flag on its view model set to true.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void SendAfterConfirmationPopup(string str)
        {

            Dispatcher.MainThread.Invoke(() =>
            {
                var vm = IocUtil.Instance.Resolve<SendAfterConfirmTransVM>();
                vm.Text = str;
                vm.langTarget = this.SendLangTarget;
                vm.YouDao = vm.DeepL = vm.Google = vm.Gpt5Mini = vm.Gemini =  true;
                var transPage = new SendAfterConfirmTrans() { DataContext = vm };
                transPage.Show();
            });
        }

        /// <summary>
        /// Acts only when the reported conversation differs from CurrentContact. CurrentContact
        /// must be set before UpdateSetting, because the settings lookup reads
        /// HasCurrentUserConfig, which depends on it; Placeholder then notifies the view.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void TransAppCurrentInfo(string conversationId)
        {

            Dispatcher.MainThread.Invoke(() =>
            {
               lock(currentContactLock)
                {
                    if (this.CurrentContact != conversationId)
                    {
                        this.CurrentContact = conversationId;
                        this.UpdateSetting();

                        this.Placeholder();
                    }
                }
            });
        }

        /// <summary>
        /// Sequence after the page finishes loading: announce the current user, load settings,
        /// raise the placeholder event, then mark the app as loaded.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void TransAppLoadFinished()
        {
            Dispatcher.MainThread.Invoke(() =>
            {
                OnCurrentUserChange(EventArgs.Empty);
                this.UpdateSetting();
                this.OnPlaceholderChanged(EventArgs.Empty);
                this.FinishLoadedApp = true;
            });
        }

        /// <summary>
        /// Copies the resolved settings onto the bound properties, writing each one only when its
        /// value differs, so unchanged properties are not set again.
        /// </summary>
        public void UpdateSetting()
        {
            TranslateSettingModel translateSetting = GetTranslateSetting();

            var interceptChinese = translateSetting.SendInterceptChinese;

            var autoTranslateReceive = translateSetting.AutoTranslateReceive;

            var translateSend = translateSetting.TranslateSend;

            var autoTranslateGroupReceive = translateSetting.AutoTranslateGroupReceive;

            var translateHistory = translateSetting.TranslateHistory;

            var sendAfterConfirmation = translateSetting.SendAfterConfirmation;

            var groupMultiFunctional = translateSetting.GroupMultiFunctional;

            var sendLangTarget = translateSetting.SendLangTarget;

            var langTarget = translateSetting.LangTarget;

            var fontColor = translateSetting.FontColor;

            var fontSize = translateSetting.FontSize;

            // Fallbacks for unset style values: an empty colour becomes #417505, and a size of 0
            // or less becomes 14.
            var effectiveFontColor = string.IsNullOrEmpty(fontColor) ? "#417505" : fontColor;
            var effectiveFontSize = fontSize > 0 ? fontSize : 14;

            if (this.SendAfterConfirmation != sendAfterConfirmation)
            {
                this.SendAfterConfirmation = sendAfterConfirmation;
            }

            if (this.SendInterceptChinese != interceptChinese)
            {
                this.SendInterceptChinese = interceptChinese;
            }

            if (this.AutoTranslateReceive != autoTranslateReceive)
            {
                this.AutoTranslateReceive = autoTranslateReceive;
            }

            if (this.TranslateSend != translateSend)
            {
                this.TranslateSend = translateSend;
            }

            if (this.SendLangTarget != sendLangTarget)
            {
                this.SendLangTarget = sendLangTarget;
            }

            if (this.LangTarget != langTarget)
            {
                this.LangTarget = langTarget;
            }

            if (this.AutoTranslateGroupReceive != autoTranslateGroupReceive)
            {
                this.AutoTranslateGroupReceive = autoTranslateGroupReceive;
            }

            if (this.TranslateHistory != translateHistory)
            {
                this.TranslateHistory = translateHistory;
            }

            if (this.GroupMultiFunctional != groupMultiFunctional)
            {
                this.GroupMultiFunctional = groupMultiFunctional;
            }

            if (this.FontColor != effectiveFontColor)
            {
                this.FontColor = effectiveFontColor;
            }

            if (this.FontSize != effectiveFontSize)
            {
                this.FontSize = effectiveFontSize;
            }

            // TransRoute comes from the AI translation record for this app and contact; with no
            // record, the previous route stays.
            AITransModel aITransModel = transServices.GetAITrans(ID, CurrentContact);
            if (aITransModel != null && this.TransRoute != aITransModel.TransRoute)
            {
                this.TransRoute = aITransModel.TransRoute;
            }

        }

        /// <summary>
        /// Gets a per-contact setting model from AddTranslateSetting for the current contact,
        /// stores the current SendLangTarget in it and saves it.
        /// </summary>
        public void SaveTranslationSettingCurrentUser()
        {
            var model = translateService.AddTranslateSetting(ID, CurrentContact);
            model.SendLangTarget = this.SendLangTarget;
            translateService.UpdateTranslateSetting(model);
        }
        /// <summary>
        /// Resolves settings for an explicit conversation: the per-contact record if one exists,
        /// otherwise the app-wide record. Unlike the parameterless overload, it does not copy send
        /// confirmation or font style from the app-wide record.
        /// </summary>
        public TranslateSettingModel GetTranslateSetting(string conversationId)
        {
            TranslateSettingModel translateSetting;
            bool has = false;
            if (!string.IsNullOrEmpty(conversationId))
            {
                has = translateService.ExistingUserSetting(ID, conversationId);
            }
            if (has)
            {
                translateSetting = translateService.GetTranslateSetting(ID, conversationId);
            }
            else
            {
                translateSetting = translateService.GetGlobelTranslateSetting(ID);
            }
            // The send and AI route names are taken from the record fetched with a null ID,
            // overriding whatever the chosen record holds.
            var sendSetting = translateService.GetGlobelTranslateSetting(null);
            translateSetting.SendTranslationSettings = sendSetting.SendTranslationSettings;
            translateSetting.AiTranslationSettings = sendSetting.AiTranslationSettings;
            return translateSetting;
        }

        /// <summary>
        /// Same resolution for CurrentContact, via HasCurrentUserConfig. A per-contact record takes
        /// send confirmation, font colour and font size from the app-wide record, so those three
        /// are effectively app-wide.
        /// </summary>
        public TranslateSettingModel GetTranslateSetting()
        {
            TranslateSettingModel translateSetting;
            if (HasCurrentUserConfig)
            {
                translateSetting = translateService.GetTranslateSetting(ID, CurrentContact);
                var globalSetting = translateService.GetGlobelTranslateSetting(ID);
                translateSetting.SendAfterConfirmation = globalSetting.SendAfterConfirmation;
                translateSetting.FontColor = globalSetting.FontColor;
                translateSetting.FontSize = globalSetting.FontSize;
            }
            else
            {
                translateSetting = translateService.GetGlobelTranslateSetting(ID);
            }
            var sendSetting = translateService.GetGlobelTranslateSetting(null);
            translateSetting.SendTranslationSettings = sendSetting.SendTranslationSettings;
            translateSetting.AiTranslationSettings = sendSetting.AiTranslationSettings;
            return translateSetting;
        }

        /// <summary>
        /// Returns the app-wide record for this ID without the null-ID route overrides.
        /// </summary>
        public TranslateSettingModel GetGlobelTranslateSetting()
        {
            return translateService.GetGlobelTranslateSetting(ID);
        }
        public List<TranslateSettingModel> GetUserTranslateSetting()
        {
            return translateService.GetUserTranslateSetting(ID);
        }
        /// <summary>
        /// Records an outgoing translation keyed by its translated text, with the original as the
        /// value. If targetText is null or already a key, the text is stored as its own key and
        /// value instead, unless it is already present. For example, ("hello", "hola") stores hola
        /// mapped to hello.
        /// </summary>
        public void AddTmpMessage(string text,string targetText) {
            if (targetText != null && !this.tmpMessage.ContainsKey(targetText))
            {
                this.tmpMessage[targetText] = text;
            }
            else
            {
                targetText = text;
                if (!this.tmpMessage.ContainsKey(text))
                {
                    this.tmpMessage.Add(text,text);
                }
            }
        }

        /// <summary>
        /// Passes the route name through as the model and tags the request with this app's type.
        /// </summary>
        private async Task<string> TranslateByAi(string text,string langTarget,string model)
        {
            return await openAiChatVM.CompletionJson(model, AppType, langTarget, text);
        }

        /// <summary>
        /// Translates text into LangTarget over the AI route, blocking until the result arrives
        /// because the script call returns a string directly. Null text is treated as empty.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public string TranslateBack(string text)
        {
            if (text == null)
                text = "";
            var setting = GetTranslateSetting();
            string langTarget = setting.LangTarget;
            string transRoute = setting.AiTranslationSettings;
            var translatedText = TranslateByAi(text, langTarget, transRoute).ConfigureAwait(false).GetAwaiter().GetResult();
            return translatedText;
        }

        /// <summary>
        /// Called with outgoing text before it is sent; with send translation off, the text comes
        /// back unchanged. New text is translated to SendLangTarget and stashed in tmpMessage. Text
        /// whose stash entry maps to itself is instead translated to LangTarget, stashed under the
        /// original, and the original is returned. Text already stashed with a different value is
        /// returned untouched.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public string TranslateHackMessage(string text)
        {
            if (text == null)
                text = "";
            var setting = GetTranslateSetting();
            string sendLangTarget = setting.SendLangTarget;
            string langTarget = setting.LangTarget;
            bool sendTargetLang = setting.TranslateSend;
            var interceptChinese = setting.SendInterceptChinese;
            string translatedText = text;
            // The character check runs with the text length before any translation, even when send
            // translation is off.
            Globals.CheckAvailableCharAndShowWarning(text.Length,typeof(TransApp.Controls.MessageBox.MessageBox)).ConfigureAwait(false).GetAwaiter().GetResult();
            if (sendTargetLang)
            {
                if (this.tmpMessage.ContainsKey(text) && this.tmpMessage[text] == text)
                {
                    this.tmpMessage.Remove(text);
                    text = TranslateByAi(text, langTarget, setting.AiTranslationSettings).ConfigureAwait(false).GetAwaiter().GetResult();
                    AddTmpMessage(text, translatedText);
                }
                else if (!this.tmpMessage.ContainsKey(text))
                {
                    translatedText = TranslateByAi(text, sendLangTarget, setting.AiTranslationSettings).ConfigureAwait(false).GetAwaiter().GetResult();
                    AddTmpMessage(text, translatedText);
                }

            }
            return translatedText;
        }
        /// <summary>
        /// Finds the first open window whose type name is MainWindow and clears its input box on
        /// the main thread; nothing happens if no such window is open.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public void TransApp_ClearInputMessage()
        {
            Dispatcher.MainThread.Invoke(() =>
            {
                var window = CPF.Controls.Window.Windows.FirstOrDefault(a=> a.GetType().Name == "MainWindow");
                if (window != null)
                {
                    (window as MainWindow).appCenterView.clearInputMessage();
                }
            });
        }


        /// <summary>
        /// Keys are translated outgoing texts and values are their originals; TranslateHackMessage
        /// fills it and GetMessageFromDB consumes it.
        /// </summary>
        private Dictionary<string, string> tmpMessage = new Dictionary<string, string>();

        /// <summary>
        /// Same lookup with no message ID, so the key is always built from the language and the
        /// text.
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public string TransApp_GetMessageFromDB(string text, string conversationId, bool isGroup, bool isHistory, bool isSentByMe, bool forceReload)
        {
            return GetMessageFromDB(null, text, conversationId, isGroup, isHistory, isSentByMe, forceReload);
        }

        /// <summary>
        /// Returns the label the page shows under a message and records translation history. The
        /// label starts with 原文： (original) or 译文： (translation), or is one of three fixed notices.
        /// Without a messageId, the key is a hash of the target language plus the text, using
        /// SendLangTarget for own messages and LangTarget otherwise; for example, own text "hi"
        /// with send language en hashes "enhi".
        /// </summary>
        [CPF.CefGlue.JSFunction]
        public string GetMessageFromDB(string messageId, string text, string conversationId, bool isGroup, bool isHistory, bool isSentByMe, bool forceReload)
        {
            var startTime = DateTime.Now;
            string translatedText = string.Empty;
            // Settings are resolved for the passed conversation, not for CurrentContact.
            var setting = GetTranslateSetting(conversationId);
            string sendLangTarget = setting.SendLangTarget;
            string langTarget = setting.LangTarget;
            bool translateHistoryEnabled = setting.TranslateHistory;
            bool autoTranslateGroupReceive = setting.AutoTranslateGroupReceive;
            bool autoTranslateReceive = setting.AutoTranslateReceive;
            string sendTranslationRoute = setting.SendTranslationSettings;
            string aiTranslationRoute = setting.AiTranslationSettings;
            bool enableTranslateBack = setting.TranslateBack;
            // Null text returns an empty label and stores nothing.
            if (text == null)
                return "";
            string messageHash = messageId;
            if (string.IsNullOrEmpty(messageHash))
            {
                if (isSentByMe)
                {
                    messageHash = Globals.Instance.GenerateHash(sendLangTarget+text);
                }
                else
                {
                    messageHash = Globals.Instance.GenerateHash(langTarget+text);
                }
                
            }
            
            // This is an own message just produced by TranslateHackMessage. Its stash entry
            // supplies the original, a new history row is written even if one already exists for
            // this hash, and the entry is removed afterwards.
            if (isSentByMe && this.tmpMessage.ContainsKey(text))
            {
                var model = new TransApp.Core.Models.TranslateHistoryListModel();
                model.ID = IdGeneratorUtil.NextId().ToString();
                model.AppId = this.ID;
                model.AppType = this.AppType.ToString();
                model.AppName = this.AppName;
                model.ConversationId = conversationId;
                model.IsGroup = isGroup;
                model.IsSentByMe = isSentByMe;
                model.MessageHash = messageHash;
                model.LangTarget = langTarget;
                model.Message = this.tmpMessage[text];
                translatedText = "原文：" + model.Message;
                // With translate-back on, the sent text is translated into LangTarget over a fixed
                // route, and that translation replaces the original in the label.
                if (enableTranslateBack)
                {
                    sendTranslationRoute = "GPT-5 mini";
                    var backTranslation = TranslateByAi(text, langTarget,sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                    model.TranslateTextBack = backTranslation;
                    translatedText = "译文：" + model.TranslateTextBack;
                }
                this.tmpMessage.Remove(text);

                model.TranslatedText = text;
                model.TranslationRoute = sendTranslationRoute;
                model.CreatedAt = DateTime.Now;
                model.ElapsedMilliseconds = (long)(DateTime.Now - startTime).TotalMilliseconds;
                translateService.AddTranslateHistory(model);
                return translatedText;
            }
            // Existing history is reused; the AI is called only on a forced reload or when a
            // back-translation is missing.
            var translateHistory = translateService.GetTranslateHistory(ID, messageHash);
            if (translateHistory != null)
            {
                if (isSentByMe)
                {
                    translatedText = "原文：" + translateHistory.Message;
                    
                    // A forced reload recomputes the back-translation of an own message and
                    // overwrites the stored one.
                    if (forceReload)
                    {
                        sendTranslationRoute = "GPT-5 mini";
                        var translation = TranslateByAi(text, langTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                        translateHistory.TranslateTextBack = translation;
                        translatedText = "译文：" + translation;
                        translateService.UpdateTranslateHistory(translateHistory);
                    }
                    else if (enableTranslateBack)
                    {
                        // A stored back-translation is used when present; otherwise it is computed
                        // once and saved.
                        if(!string.IsNullOrEmpty(translateHistory.TranslateTextBack))
                            translatedText = "译文：" + translateHistory.TranslateTextBack;
                        else
                        {
                            sendTranslationRoute = "GPT-5 mini";
                            var translation = TranslateByAi(text, langTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                            translateHistory.TranslateTextBack = translation;
                            translatedText = "译文：" + translation;
                            translateService.UpdateTranslateHistory(translateHistory);
                        }
                    }
                }
                else
                {
                    // For received messages, a reload retranslates the stored Message rather than
                    // the passed text.
                    if (forceReload)
                    {
                        sendTranslationRoute = "GPT-5 mini";
                        var translation = TranslateByAi(translateHistory.Message, langTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                        translateHistory.TranslatedText = translation;
                        translatedText = "译文：" + translation;
                        translateService.UpdateTranslateHistory(translateHistory);
                    }
                    else {
                        translatedText = "译文：" + translateHistory.TranslatedText;
                    }
                }
            }
            else
            {
                // With no history yet, a new row is built and always saved at the end, even when
                // the result is a fixed notice, so the next call with this hash takes the history
                // branch.
                var model = new TransApp.Core.Models.TranslateHistoryListModel();
                model.ID = IdGeneratorUtil.NextId().ToString();
                model.AppId = this.ID;
                model.AppType = this.AppType.ToString();
                model.AppName = this.AppName;
                model.ConversationId = conversationId;
                model.IsGroup = isGroup;
                model.IsSentByMe = isSentByMe;
                model.Message = text;
                model.MessageHash = messageHash;
                model.LangTarget = langTarget;
                // The character check for the text length runs before any new translation.
                Globals.CheckAvailableCharAndShowWarning(text.Length,typeof(TransApp.Controls.MessageBox.MessageBoxImpl)).ConfigureAwait(false).GetAwaiter().GetResult();
                if (isSentByMe)
                {
                    // Forced reload of an own message: back-translate when that is enabled;
                    // otherwise translate to SendLangTarget, keep the result in the row and show
                    // the original text.
                    if (forceReload)
                    {

                        if (enableTranslateBack)
                        {
                            sendTranslationRoute = "GPT-5 mini";
                            var backTranslation = TranslateByAi(text, langTarget,sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                            model.TranslateTextBack = backTranslation;
                            translatedText = "译文：" + model.TranslateTextBack;
                        }
                        else
                        {
                            sendTranslationRoute = GetTransRoute(sendTranslationRoute, aiTranslationRoute, true);
                            var translation = TranslateByAi(text, sendLangTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                            model.TranslatedText = translation;
                            translatedText = "原文：" + text;
                        }
                        
                        
                    }
                    else if (isHistory && !translateHistoryEnabled)
                    {

                        // History loads of own messages are not translated while history
                        // translation is off.
                        translatedText = "历史消息不翻译";
                    }
                    else if (text != null && this.tmpMessage.ContainsKey(text))
                    {
                        model.Message = this.tmpMessage[text];
                        translatedText = "原文：" + model.Message;
                        this.tmpMessage.Remove(text);
                        model.TranslatedText = text;
                    }
                    else
                    {
                        // An own message seen for the first time is translated into LangTarget
                        // over the send-side route. With translate-back on, the label shows this
                        // result under 译文： instead of 原文：.
                        sendTranslationRoute = GetTransRoute(sendTranslationRoute, aiTranslationRoute, true);
                        var translation = TranslateByAi(text, langTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                        model.TranslatedText = translation;
                        translatedText = "原文：" + translation;
                        if(enableTranslateBack)
                        {
                            model.TranslateTextBack = translation;
                            translatedText = "译文：" + model.TranslateTextBack;
                        }
                    }


                    
                }
                else 
                {
                    // Auto-reply fires only for live received messages. It runs before the group
                    // and direct auto-translate switches are checked, so it works even when
                    // translation is off.
                    if (!isHistory)
                        AutoReply(text, conversationId, isGroup);
                    if (isGroup && !autoTranslateGroupReceive)
                    {
                        translatedText = "群消息不翻译";
                    }
                    else if (!isGroup && !autoTranslateReceive)
                    {
                        translatedText = "手动翻译";
                    }
                    else
                    {

                        // Chooses the receive-side route, then translates into LangTarget.
                        sendTranslationRoute = GetTransRoute(sendTranslationRoute, aiTranslationRoute, false);
                        var translation = TranslateByAi(text, langTarget, sendTranslationRoute).ConfigureAwait(false).GetAwaiter().GetResult();
                        model.TranslatedText = translation;
                        translatedText = "译文：" + translation;
                    }
                }
                // The route, creation time and milliseconds elapsed since the call began are set
                // before the row is saved.
                model.TranslationRoute = sendTranslationRoute;
                model.CreatedAt = DateTime.Now;
                model.ElapsedMilliseconds = (long)(DateTime.Now - startTime).TotalMilliseconds;
                translateService.AddTranslateHistory(model);
            }
            return translatedText;
        }

        /// <summary>
        /// Resolved from the container when the instance is built.
        /// </summary>
        private IAutoReplyService autoReplyService = IocUtil.Instance.Resolve<IAutoReplyService>();

        /// <summary>
        /// 自动回复：收到的消息命中规则的关键词（全词匹配为整条相等，否则包含）时，在该聊天里发送规则的回复内容；群消息只用开了群聊的规则
        /// </summary>
        private void AutoReply(string text, string conversationId, bool isGroup)
        {
            var autoReply = autoReplyService.GetAutoReply();
            if (!autoReply.UseAutoReply)
                return;
            // Only the first rule in list order with a matching keyword is used. Blank keywords
            // never match, and group messages skip rules without group use.
            var rule = autoReply.Datas.FirstOrDefault(r => (!isGroup || r.UseGroup) && r.Datas.Any(k => !string.IsNullOrEmpty(k.KeyWord) && (k.AllEquals ? text == k.KeyWord : text.Contains(k.KeyWord))));
            if (rule == null)
                return;
            // The reply goes through the app entry in MainWindow's list whose ID equals this
            // app's; if either the window or the entry is missing, nothing is sent.
            Dispatcher.MainThread.Invoke(() =>
            {
                var window = CPF.Controls.Window.Windows.FirstOrDefault(a => a.GetType().Name == "MainWindow");
                (window as MainWindow)?.appCenterView.AppList.FirstOrDefault(a => a.ID == ID)?.addAndSendMsgToChat(conversationId, rule.Notes);
            });
        }

        /// <summary>
        /// Returns the AI route name instead of the normal one when the AI record for this app and
        /// CurrentContact enables AI for the direction given by isSend. With no record, the normal
        /// route is returned.
        /// </summary>
        private string GetTransRoute(string sendTranslationRoute, string aiTranslationRoute, bool isSend)
        {
            string transRoute = sendTranslationRoute;
            var transRouteModel = transServices.GetAITrans(ID, CurrentContact);
            var useAiRoute = transRouteModel != null && (isSend ? transRouteModel.AITranslateSend : transRouteModel.AITranslateReceive);
            if (useAiRoute)
            {
                transRoute = aiTranslationRoute;
            }
            return transRoute;
        }

        #endregion
    }

    /// <summary>
    /// Carries the received text raised with UserReciveMsg.
    /// </summary>
    public class UserReciveMsgEventArgs : EventArgs
    {

        #region public
        public UserReciveMsgEventArgs(string text)
        {
            this.Text = text;
        }
        public string Text { get; set; }
        #endregion
    }
}
