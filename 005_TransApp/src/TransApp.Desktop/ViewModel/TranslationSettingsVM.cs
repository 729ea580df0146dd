/*
 * Binds one set of translation options to the settings view and writes each change back through
 * ITranslateService. The set is either the global one (InitGlobel) or one per app ID and user
 * (Init, Create). The loaded TranslateSettingModel is kept and changed in place. Each load method
 * clears it first, so SaveTranslationSettings ignores the property assignments the load makes, and
 * stores it again at the end. Some changes are also pushed to the bound BaseAppVM through its
 * properties, TranslationSettings and Placeholder. Saving needs both a model with a non-null ID
 * and a non-null app.
 */
using CPF;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class TranslationSettingsVM : CpfObject
    {
        private ITranslateService translateService;
        /// <summary>
        /// The model being edited. It is null while a load copies values in, so
        /// SaveTranslationSettings returns early during that time.
        /// </summary>
        private TranslateSettingModel translateSettingModel;
        /// <summary>
        /// App view model that receives live setting changes. InitGlobel and Init set it; Create
        /// keeps whichever one was set before.
        /// </summary>
        BaseAppVM app;
        public TranslationSettingsVM(ITranslateService translateService)
        {
            this.translateService = translateService;
        }

        /// <summary>
        /// Loads the global setting, or the setting for app.ID when an app is given. A null app
        /// passes a null ID and also stops every later save, since SaveTranslationSettings returns
        /// when app is null.
        /// </summary>
        public void InitGlobel(BaseAppVM app)
        {
            this.app = app;
            string appId = null;
            if (app != null)
            {
                appId = app.ID;
            }
            // Cleared before the assignments so each PropertyChanged callback sees no model.
            // Otherwise the callbacks would copy the new values into the previously loaded model
            // and save it.
            translateSettingModel = null;
            var model = translateService.GetGlobelTranslateSetting(appId);
            Lang = model.Lang;
            LangTarget = model.LangTarget;
            SendLangTarget = model.SendLangTarget;
            TranslateSend = model.TranslateSend;
            AutoTranslateReceive = model.AutoTranslateReceive;
            AutoTranslateGroupReceive = model.AutoTranslateGroupReceive;
            TranslateHistory = model.TranslateHistory;
            SendInterceptChinese = model.SendInterceptChinese;
            FontSize = model.FontSize;
            FontColor = model.FontColor;
            SendAfterConfirmation = model.SendAfterConfirmation;
            GroupMultiFunctional = model.GroupMultiFunctional;

            TranslateBack = model.TranslateBack;
            // Stored last, once every property matches it, so only later edits are saved.
            translateSettingModel = model;
        }
        /// <summary>
        /// Same sequence as InitGlobel, but it loads the setting for a specific app ID and user
        /// name.
        /// </summary>
        public void Init(string appid, string currentUserName, BaseAppVM app)
        {
            this.app = app;
            translateSettingModel = null;
            var model = translateService.GetTranslateSetting(appid, currentUserName);
            Lang = model.Lang;
            LangTarget = model.LangTarget;
            SendLangTarget = model.SendLangTarget;
            TranslateSend = model.TranslateSend;
            AutoTranslateReceive = model.AutoTranslateReceive;
            AutoTranslateGroupReceive = model.AutoTranslateGroupReceive;
            TranslateHistory = model.TranslateHistory;
            SendInterceptChinese = model.SendInterceptChinese;
            FontSize = model.FontSize;
            FontColor = model.FontColor;
            SendAfterConfirmation = model.SendAfterConfirmation;
            GroupMultiFunctional = model.GroupMultiFunctional;
            TranslateBack= model.TranslateBack;
            translateSettingModel = model;
        }

        /// <summary>
        /// Adds a new setting for the app ID and user through the service and binds to the returned
        /// model. Like the other loads, it clears the model first so the copies below are not
        /// saved.
        /// </summary>
        public void Create( string appid, string currentUserName)
        {
            translateSettingModel = null;
            var model = translateService.AddTranslateSetting(appid, currentUserName);
            Lang = model.Lang;
            LangTarget = model.LangTarget;
            SendLangTarget = model.SendLangTarget;
            TranslateSend = model.TranslateSend;
            AutoTranslateReceive = model.AutoTranslateReceive;
            AutoTranslateGroupReceive = model.AutoTranslateGroupReceive;
            TranslateHistory = model.TranslateHistory;
            SendInterceptChinese = model.SendInterceptChinese;
            FontSize = model.FontSize;
            FontColor = model.FontColor;
            SendAfterConfirmation = model.SendAfterConfirmation;
            GroupMultiFunctional = model.GroupMultiFunctional;
            TranslateBack = model.TranslateBack;
            translateSettingModel = model;
        }


        public string Lang { get => (string)GetValue("Lang"); set => SetValue(value); }
        public string LangTarget { get => (string)GetValue("LangTarget"); set => SetValue(value); }
        public string SendLangTarget { get => (string)GetValue("SendLangTarget"); set => SetValue(value); }
        public bool AutoTranslateReceive { get => (bool)GetValue("AutoTranslateReceive"); set => SetValue(value); }
        public bool TranslateSend { get => (bool)GetValue("TranslateSend"); set => SetValue(value); }
        public bool TranslateBack { get => (bool)GetValue("TranslateBack"); set => SetValue(value); }
        public bool AutoTranslateGroupReceive { get => (bool)GetValue("AutoTranslateGroupReceive"); set => SetValue(value); }
        public bool TranslateHistory { get => (bool)GetValue("TranslateHistory"); set => SetValue(value); }
        public bool SendInterceptChinese { get => (bool)GetValue("SendInterceptChinese"); set => SetValue(value); }
        public bool SendAfterConfirmation { get => (bool)GetValue("SendAfterConfirmation"); set => SetValue(value); }
        public bool GroupMultiFunctional { get => (bool)GetValue("GroupMultiFunctional"); set => SetValue(value); }

        /// <summary>
        /// These four flags are recomputed when FontColor changes and compare it with fixed hex
        /// strings by exact, case-sensitive match. Any other value leaves all four false.
        /// </summary>
        [Computed(nameof(FontColor))]
        public bool FontColorGreen => FontColor == "#67C23A";

        [Computed(nameof(FontColor))]
        public bool FontColorRed => FontColor == "#F56C6C";

        [Computed(nameof(FontColor))]

        public bool FontColorYellow => FontColor == "#E6A23C";

        [Computed(nameof(FontColor))]
        public bool FontColorGray => FontColor == "#909399";

        public string FontColor { get => (string)GetValue("FontColor"); set => SetValue(value); }

        /// <summary>
        /// Each flag is true for one exact size: 20, 18, 14 or 13. Any other size, such as 16,
        /// leaves all four false.
        /// </summary>
        [Computed(nameof(FontSize))]
        public bool FontSizeExtralarge => FontSize == 20;

        [Computed(nameof(FontSize))]
        public bool FontSizeLarge => FontSize == 18;

        [Computed(nameof(FontSize))]
        public bool FontSizeMedium => FontSize == 14;
        [Computed(nameof(FontSize))]
        public bool FontSizeSmall => FontSize == 13;
        public int FontSize { get => GetValue<int>("FontSize"); set => SetValue(value); }
        /// <summary>
        /// Handles a change to any listed property by copying only the changed field into the held
        /// model, then saving the whole model. Several branches act only when the new value differs
        /// from the model. Reassigning the same value then sends nothing to the app, but the model
        /// is still written to the store.
        /// </summary>
        [PropertyChanged(nameof(TranslateBack))]
       
        [PropertyChanged(nameof(Lang))]

        [PropertyChanged(nameof(LangTarget))]
        [PropertyChanged(nameof(SendLangTarget))]
        [PropertyChanged(nameof(AutoTranslateReceive))]
        [PropertyChanged(nameof(TranslateSend))]
        [PropertyChanged(nameof(AutoTranslateGroupReceive))]
        [PropertyChanged(nameof(TranslateHistory))]
        [PropertyChanged(nameof(SendInterceptChinese))]

        [PropertyChanged(nameof(FontColor))]
        [PropertyChanged(nameof(FontSize))]
        [PropertyChanged(nameof(SendAfterConfirmation))]
        [PropertyChanged(nameof(GroupMultiFunctional))]
        void SaveTranslationSettings(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {

            // With no model (during a load), a model without an ID, or no app, the change is not
            // written to the model or the store.
            if (translateSettingModel == null) return;
            if (translateSettingModel.ID == null) return;
            if (app == null) return;
            var model = translateSettingModel;
            if (attribute.PropertyName == nameof(Lang))
            {
                model.Lang = this.Lang;
            }
            if (attribute.PropertyName == nameof(LangTarget))
            {
                model.LangTarget = this.LangTarget;
            }
            // Besides storing the value, this updates the app's own SendLangTarget, sends the
            // setting for the current contact and refreshes the input placeholder. A null target
            // is stored but not pushed to the app.
            if (attribute.PropertyName == nameof(SendLangTarget) && model.SendLangTarget != SendLangTarget)
            {
                model.SendLangTarget = this.SendLangTarget;

                if (app != null && SendLangTarget != null)
                {
                    app.SendLangTarget = SendLangTarget;
                    app.TranslationSettings(app.CurrentContact, "SendLangTarget", SendLangTarget.ToString());

                    //更新发送栏目的placeholder
                    app.Placeholder();
                }

            }
            // Copied to the app without a difference check and without a TranslationSettings call.
            if (attribute.PropertyName == nameof(AutoTranslateReceive))
            {
                model.AutoTranslateReceive = this.AutoTranslateReceive;
                if (app != null)
                {
                    app.AutoTranslateReceive = AutoTranslateReceive;

                }

            }
            if (attribute.PropertyName == nameof(TranslateSend) && model.TranslateSend != TranslateSend)
            {
                model.TranslateSend = this.TranslateSend;
                if (app != null)
                {
             
                    app.TranslateSend = TranslateSend;
                    app.TranslationSettings(app.CurrentContact, "TranslateSend", TranslateSend ? "true" : "false");
                    app.Placeholder();

                }
            }

            // The guard above has already ensured app is not null, so this branch and the font
            // branches call it directly.
            if (attribute.PropertyName == nameof(TranslateBack) && model.TranslateBack != TranslateBack)
            {
                model.TranslateBack = this.TranslateBack;
                app.TranslationSettings(app.CurrentContact, "TranslateBack", TranslateBack ? "true" : "false");
            }
            if (attribute.PropertyName == nameof(AutoTranslateGroupReceive))
            {
                model.AutoTranslateGroupReceive = this.AutoTranslateGroupReceive;
            }
            if (attribute.PropertyName == nameof(TranslateHistory))
            {
                model.TranslateHistory = this.TranslateHistory;
            }
            if (attribute.PropertyName == nameof(SendInterceptChinese) && model.SendInterceptChinese != SendInterceptChinese)
            {
                model.SendInterceptChinese = this.SendInterceptChinese;
                if (app != null)
                {
                    app.SendInterceptChinese = SendInterceptChinese;

                    if (app != null)
                    {
                        app.TranslationSettings(app.CurrentContact, "SendInterceptChinese", SendInterceptChinese ? "true" : "false");
                    }


                }
            }

            // Font color and size are sent with a null contact, while the per-contact settings
            // above pass app.CurrentContact.
            if (attribute.PropertyName == nameof(FontColor) && model.FontColor != FontColor)
            {
                model.FontColor = this.FontColor;
                app.TranslationSettings(null, "color", FontColor.ToString());
            }

            // The size is sent as decimal text, so 18 becomes "18".
            if (attribute.PropertyName == nameof(FontSize) && model.FontSize != FontSize)
            {
                model.FontSize = this.FontSize;
                app.TranslationSettings(null, "fontSize", FontSize.ToString());
            }
            if (attribute.PropertyName == nameof(SendAfterConfirmation) && model.SendAfterConfirmation != SendAfterConfirmation)
            {
                model.SendAfterConfirmation = this.SendAfterConfirmation;
                if (app != null)
                {
                    app.TranslationSettings(null, "SendAfterConfirmation", SendAfterConfirmation ? "true" : "false");

                }
            }

            if (attribute.PropertyName == nameof(GroupMultiFunctional))
            {
                model.GroupMultiFunctional = this.GroupMultiFunctional;
            }
            // Writes the whole held model, so fields changed by earlier calls are stored again
            // with this one.
            if (translateSettingModel != null && translateSettingModel.ID == model.ID)
            {
                translateService.UpdateTranslateSetting(model);
            }


        }

        /// <summary>
        /// Reads a setting straight from the service without binding it or touching the held model.
        /// </summary>
        public TranslateSettingModel GetTranslateSetting(string appid, string currentUserName)
        {
            return translateService.GetTranslateSetting(appid, currentUserName);
        }

        /// <summary>
        /// Deletes through the service only. The held model and the bound properties stay as they
        /// are, even if they belong to the deleted setting.
        /// </summary>
        public void DeleteTranslateSetting(string appid, string currentUserName)
        {
            translateService.DeleteTranslateSetting(appid, currentUserName);
        }
    }
}
