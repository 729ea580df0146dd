/*
 * Holds the AI translation settings and message history for one account and contact, and saves
 * them as they change. The constructor loads the current user's chat configurations into Header
 * and picks a default Model and SelectHeader. Init must run after ID and CurrentContact are set:
 * it loads the stored record for that pair or creates one. Once the record exists, Save writes
 * each change to the listed properties back through the service. OnMessagesCollectionChanged
 * stores each added message as an item of that record. Before Init the record is null, so property
 * changes are not saved.
 */
using System;
using CPF;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Utils;

namespace TransApp.ViewModel
{
   public class AITransVM : CpfObject
   {
       public AITransVM()
       {
           // Assigning Messages here runs Save, which returns early because _AITransModel is still
           // null and so skips rewiring. The handler is therefore attached by hand.
           Messages = new Collection<message>();
            Messages.CollectionChanged += OnMessagesCollectionChanged;
            transServices = new AITransServices();
            openAiService = new OpenAiService();
            var openAiChatModels = openAiService.ListOpenAiChat(CurrentUserUtil.Instance.CurrentUser.userId);
            // translateService is set by its field initializer, which runs before this constructor
            // body, so it can be used here. A null setting keeps the default model name.
            var settingsText = translateService.GetGlobelTranslateSetting(null).AiTranslationSettings;
            Model = "qwen-max";
            if (settingsText != null)
            {
                Model = settingsText;
            }

            TransRoute = "GPT-5 mini";
            Header = new Collection<OpenAiChatCreateVM>();
            if (openAiChatModels.Count > 0)
            {
                foreach (var model in openAiChatModels)
                {
                    // Entries with a null Name are skipped, so Header can hold fewer items than
                    // the service returned.
                    if (model.Name == null) continue;
                    var vm = new OpenAiChatCreateVM(openAiService);
                    vm.ID = model.ID.ToString();
                    // Every entry gets the view model's Model, not a value from the stored entry.
                    vm.Model = Model;
                    vm.Name = model.Name;
                    vm.Prompts = model.Prompts;
                    vm.Key = model.Key;
                    vm.Encrypted = model.Encrypted;
                    vm.Description = model.Description;
                    vm.BuildIn = model.BuildIn;
                    Header.Add(vm);
                }

                // If no built-in entry has this exact name, SelectHeader stays null until Init
                // restores a stored choice. While it is null, added messages are not stored.
                var defaultHeader = Header.Find(x => x.BuildIn && x.Name == "中文-英语（美）");
                if (defaultHeader != null)
                {
                    SelectHeader = defaultHeader;
                }
            }
        }

       public string AIRole { get => GetValue<string>(); set => SetValue(value); }
       public string TransRoute { get => GetValue<string>(); set => SetValue(value); }
       public string Model { get => GetValue<string>(); set => SetValue(value); }
       public string ReplyTone { get => GetValue<string>(); set => SetValue(value); }
       public string Tone { get => GetValue<string>(); set => SetValue(value); }
       public string Scenario { get => GetValue<string>(); set => SetValue(value); }
       [PropertyMetadata(false)]
       public bool AITranslateSend { get => GetValue<bool>(); set => SetValue(value); }
       [PropertyMetadata(false)]
       public bool AITranslateReceive { get => GetValue<bool>(); set => SetValue(value); }
       [PropertyMetadata(false)]
       public bool IsOpenAIReply { get => GetValue<bool>(); set => SetValue(value); }

       
       public OpenAiChatCreateVM SelectHeader
       {
           get => (OpenAiChatCreateVM)GetValue();
           set => SetValue(value);
       }

       public Collection<OpenAiChatCreateVM> Header
       {
           get => (Collection<OpenAiChatCreateVM>)GetValue();
           set => SetValue(value);
       }
       public string ID { get => GetValue<string>(); set => SetValue(value); }
       public string LangTarget { get => GetValue<string>(); set => SetValue(value); }

       public string CurrentContact { get => GetValue<string>(); set => SetValue(value); }
       public Collection<message> Messages { get => GetValue<Collection<message>>(); set => SetValue(value); }

       /// <summary>
       /// While true, Save returns at once, so properties can be changed without writing to
       /// storage.
       /// </summary>
       public bool IgnoreUpdate { get=>GetValue<bool>(); set => SetValue(value); }
        public void Init()
        {
            // The record is looked up by the ID and CurrentContact pair. Both should be set before
            // calling.
            _AITransModel = transServices.GetAITrans(ID, CurrentContact);
            if (_AITransModel == null)
            {
                // The new record's key is the plain concatenation, for example ID "u1" and contact
                // "c9" give "u1c9".
                var id = ID + CurrentContact;
                _AITransModel = new AITransModel() { ID = id };
                _AITransModel.IsOpenAIReply = IsOpenAIReply;
                _AITransModel.AITranslateSend = AITranslateSend;
                _AITransModel.AITranslateReceive = AITranslateReceive;
                _AITransModel.OpenAiChatID = SelectHeader?.ID;
                _AITransModel.AIRole = AIRole;
                _AITransModel.TransRoute = TransRoute;
                
                _AITransModel.Tone = Tone;
                _AITransModel.Scenario = Scenario;

                // A new record copies the view model's current settings, including the constructor
                // defaults and SelectHeader's ID if one is selected.
                transServices.AddAITrans(_AITransModel);
            }
            else
            {
                var items = transServices.GetAITransItems(ID, CurrentContact);
                // The items are added before msgs is assigned to Messages. No handler is attached
                // yet, so reloading the history does not store it again.
                var msgs = new Collection<message>();
                foreach (var item in items)
                {
                    msgs.Add(new message() { role = item.role, content = item.content });
                }

                // This assignment runs Save, which moves the CollectionChanged subscription from
                // the old collection to msgs.
                Messages = msgs;
                // _AITransModel is already set, so each assignment below that changes a value runs
                // Save. Save then writes the record back with that value.
                IsOpenAIReply = _AITransModel.IsOpenAIReply;
                AITranslateSend = _AITransModel.AITranslateSend;
                AITranslateReceive = _AITransModel.AITranslateReceive;
                // A null stored value keeps whatever the property already holds, such as the
                // constructor's TransRoute default.
                if (_AITransModel.AIRole != null)
                {
                    AIRole = _AITransModel.AIRole;
                }


                if (_AITransModel.Tone != null)
                {
                    Tone = _AITransModel.Tone;
                }

                if (_AITransModel.ReplyTone != null)
                {
                    ReplyTone = _AITransModel.ReplyTone;
                }

                if (_AITransModel.Scenario != null)
                {
                    Scenario = _AITransModel.Scenario;
                }

                if (_AITransModel.TransRoute != null)
                {
                    TransRoute = _AITransModel.TransRoute;
                }
                // The stored choice is matched by ID string. If none matches, for example because
                // that entry was skipped for a null Name, the current selection stays.
                var vm = Header.Find(x => x.ID == _AITransModel.OpenAiChatID);
                if (vm != null)
                {
                    SelectHeader = vm;
                }
            }
        }

       

        /// <summary>
        /// CPF calls this after any of the listed properties changes. Each branch copies only the
        /// property that changed into the record.
        /// </summary>
        [PropertyChangedAttribute(nameof(AITranslateSend))]
        [PropertyChangedAttribute(nameof(IsOpenAIReply))]
        [PropertyChangedAttribute(nameof(AITranslateReceive))]
        [PropertyChangedAttribute(nameof(SelectHeader))]
        [PropertyChangedAttribute(nameof(Messages))]
        [PropertyChangedAttribute(nameof(AIRole))]
        [PropertyChangedAttribute(nameof(TransRoute))]
        [PropertyChangedAttribute(nameof(Tone))]
        [PropertyChangedAttribute(nameof(Scenario))]
        [PropertyChangedAttribute(nameof(ReplyTone))]
        internal async void Save(
           object newValue,
           object oldValue,
           PropertyMetadataAttribute attribute)
        {
            if (IgnoreUpdate) return;
            if (_AITransModel == null) return;
            if (attribute.PropertyName == nameof(ReplyTone))
            {
                _AITransModel.ReplyTone = ReplyTone;
            }
            if (attribute.PropertyName == nameof(Tone))
            {
                _AITransModel.Tone = Tone;
            }
            if (attribute.PropertyName == nameof(Scenario))
            {
                _AITransModel.Scenario = Scenario;
            }
            if (attribute.PropertyName == nameof(TransRoute))
            {
                _AITransModel.TransRoute = TransRoute;
            }
            if (attribute.PropertyName == nameof(AIRole))
            {
                _AITransModel.AIRole = AIRole;
            }
            if (attribute.PropertyName == nameof(AITranslateSend))
            {
                _AITransModel.AITranslateSend = AITranslateSend;
            }

            if (attribute.PropertyName == nameof(AITranslateReceive))
            {
                _AITransModel.AITranslateReceive = AITranslateReceive;
            }

            if (attribute.PropertyName == nameof(IsOpenAIReply))
            {
                _AITransModel.IsOpenAIReply = IsOpenAIReply;
            }

            // Clearing the selection leaves the stored chat ID unchanged, but the record is still
            // written below.
            if (attribute.PropertyName == nameof(SelectHeader) && SelectHeader != null)
            {
                _AITransModel.OpenAiChatID = SelectHeader.ID;
               
            }

            // A change of the Messages collection only moves the event subscription to the new
            // collection. Messages are stored item by item, not with the record.
            if (attribute.PropertyName == nameof(Messages))
            {
                if (oldValue is Collection<message> oldMessages)
                {
                    oldMessages.CollectionChanged -= OnMessagesCollectionChanged;
                }

                if (newValue is Collection<message> newMessages)
                {// 添加新的内容
                    newMessages.CollectionChanged += OnMessagesCollectionChanged;
                   
                }
            }
            else
            {
                transServices.UpdateAITrans(_AITransModel);
            }
            
            
        }

        /// <summary>
        /// Only Add actions are stored, and only while an entry is selected. A message whose
        /// content equals the selected entry's Prompts is not stored. After each insert the service
        /// is asked to keep only the latest items for this record.
        /// </summary>
        void OnMessagesCollectionChanged(object sender, CollectionChangedEventArgs<message> e)
        {
            if (e.Action == CollectionChangedAction.Add && SelectHeader != null && SelectHeader.Prompts != e.NewItem.content)
            {
                var model=new AITransItemModel();
                model.AITransID = _AITransModel.ID;
                model.role = e.NewItem.role;
                model.content = e.NewItem.content;
                transServices.AddAITransItem(model);
                transServices.KeepLatest100Items(model.AITransID);
            }
        }

        private AITransModel _AITransModel;
       IOpenAiService openAiService;
       private IAITransServices transServices;
       private ITranslateService translateService = new TranslateService();
    }
}
