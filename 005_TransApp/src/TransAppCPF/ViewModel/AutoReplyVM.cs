/*
 * Edits the auto-reply rules and saves them on every change. The constructor builds entry and
 * keyword view models from the service's stored model. It hooks collection and property events so
 * that each add, remove or edit rebuilds the whole stored rule list from Datas and passes it to
 * Update. The UI handlers add entries and keywords with computed indexes and remove them.
 */
using System;
using CPF;
using TransApp.Core.Models;
using TransApp.Core.Service;

namespace TransApp.ViewModel
{
    public class AutoReplyVM : CpfObject
    {
        /// <summary>
        /// 使用规则
        /// </summary>
        public bool UseAutoReply { get => (bool)GetValue(); set => SetValue(value); }

        public CPF.Collection<AutoReplyItemVM> Datas { get => (CPF.Collection<AutoReplyItemVM>)GetValue(); set => SetValue(value); }
        /// <summary>
        /// Collection handlers are attached before items are added. Each Add during loading
        /// therefore calls Update with the entries added so far. After the last Add, the stored
        /// list matches the loaded one.
        /// </summary>
        public AutoReplyVM(IAutoReplyService autoReplyService)
        {
            this.autoReplyService = autoReplyService;
            var model = autoReplyService.GetAutoReply();
            UseAutoReply = model.UseAutoReply;
            Datas = new CPF.Collection<AutoReplyItemVM>();
            Datas.CollectionChanged += OnCollectionChanged;
            if (model.Datas != null)
            {
                foreach (var autoReplyItemModel in model.Datas)
                {
                    var itemVM = new AutoReplyItemVM();
                    // The fields are set before PropertyChanged is subscribed, so loading them
                    // does not trigger a save.
                    itemVM.Index = autoReplyItemModel.Index;
                    itemVM.Notes = autoReplyItemModel.Notes;
	                    itemVM.UseGroup = autoReplyItemModel.UseGroup;
                    itemVM.PropertyChanged += SaveAutoReplyItem;
                    itemVM.Datas.CollectionChanged += OnCollectionChangedItem;
                    if (autoReplyItemModel.Datas != null)
                    {
                        foreach (var replyItemInfoModel in autoReplyItemModel.Datas)
                        {
                            var itemInfoVM = new AutoReplyItemInfoVM();
                            itemInfoVM.Index = replyItemInfoModel.Index;
                            itemInfoVM.AllEquals = replyItemInfoModel.AllEquals;
                            itemInfoVM.KeyWord = replyItemInfoModel.KeyWord;
                            itemInfoVM.PropertyChanged += SaveAutoReplyItemInfo;
                            itemVM.Datas.Add(itemInfoVM);
                        }
                    }
                    Datas.Add(itemVM);
                }
            }
        }

        /// <summary>
        /// Rereads the stored model so UseAutoReply is kept, then replaces its Datas with a fresh
        /// copy of every entry and keyword in the view models, in collection order. An empty Datas
        /// stores an empty list.
        /// </summary>
        private void OnCollectionChangedItem(object sender, CollectionChangedEventArgs<AutoReplyItemInfoVM> e)
        {
            var model = autoReplyService.GetAutoReply();
            model.Datas = new();
            if (Datas != null)
            {
                foreach (var itemVM in Datas)
                {
                    var autoReplyItemModel = new AutoReplyItemModel();
                    autoReplyItemModel.Index = itemVM.Index;
                    autoReplyItemModel.Notes = itemVM.Notes;
                    autoReplyItemModel.UseGroup = itemVM.UseGroup;
                    foreach (var autoReplyItemInfoVM in itemVM.Datas)
                    {
                        var replyItemInfoModel = new AutoReplyItemInfoModel();
                        replyItemInfoModel.Index = autoReplyItemInfoVM.Index;
                        replyItemInfoModel.AllEquals = autoReplyItemInfoVM.AllEquals;
                        replyItemInfoModel.KeyWord = autoReplyItemInfoVM.KeyWord;
                        autoReplyItemModel.Datas.Add(replyItemInfoModel);
                    }
                    model.Datas.Add(autoReplyItemModel);
                }
            }
            autoReplyService.Update(model);
        }

        /// <summary>
        /// Same rebuild as OnCollectionChangedItem, run when entries are added or removed.
        /// </summary>
        private void OnCollectionChanged(object sender, CollectionChangedEventArgs<AutoReplyItemVM> e)
        {
            var model = autoReplyService.GetAutoReply();
            model.Datas = new();
            if (Datas != null)
            {
                foreach (var itemVM in Datas)
                {
                    var autoReplyItemModel = new AutoReplyItemModel();
                    autoReplyItemModel.Index = itemVM.Index;
                    autoReplyItemModel.Notes = itemVM.Notes;
                    autoReplyItemModel.UseGroup = itemVM.UseGroup;
                    foreach (var autoReplyItemInfoVM in itemVM.Datas)
                    {
                        var replyItemInfoModel = new AutoReplyItemInfoModel();
                        replyItemInfoModel.Index = autoReplyItemInfoVM.Index;
                        replyItemInfoModel.AllEquals = autoReplyItemInfoVM.AllEquals;
                        replyItemInfoModel.KeyWord = autoReplyItemInfoVM.KeyWord;
                        autoReplyItemModel.Datas.Add(replyItemInfoModel);
                    }
                    model.Datas.Add(autoReplyItemModel);
                }
            }
            autoReplyService.Update(model);
        }

        /// <summary>
        /// Same rebuild, run when any field of a keyword rule changes.
        /// </summary>
        private void SaveAutoReplyItemInfo(object sender, CPFPropertyChangedEventArgs e)
        {
            var model = autoReplyService.GetAutoReply();
            model.Datas = new();
            if (Datas != null)
            {
                foreach (var itemVM in Datas)
                {
                    var autoReplyItemModel = new AutoReplyItemModel();
                    autoReplyItemModel.Index = itemVM.Index;
                    autoReplyItemModel.Notes = itemVM.Notes;
                    autoReplyItemModel.UseGroup = itemVM.UseGroup;
                    foreach (var autoReplyItemInfoVM in itemVM.Datas)
                    {
                        var replyItemInfoModel = new AutoReplyItemInfoModel();
                        replyItemInfoModel.Index = autoReplyItemInfoVM.Index;
                        replyItemInfoModel.AllEquals = autoReplyItemInfoVM.AllEquals;
                        replyItemInfoModel.KeyWord = autoReplyItemInfoVM.KeyWord;
                        autoReplyItemModel.Datas.Add(replyItemInfoModel);
                    }
                    model.Datas.Add(autoReplyItemModel);
                }
            }
            autoReplyService.Update(model);
        }

        /// <summary>
        /// Same rebuild, run when any field of an entry changes.
        /// </summary>
        private void SaveAutoReplyItem(object sender, CPFPropertyChangedEventArgs e)
        {
            var model = autoReplyService.GetAutoReply();
            model.Datas = new();
            if (Datas != null)
            {
                foreach (var itemVM in Datas)
                {
                    var autoReplyItemModel = new AutoReplyItemModel();
                    autoReplyItemModel.Index = itemVM.Index;
                    autoReplyItemModel.Notes = itemVM.Notes;
                    autoReplyItemModel.UseGroup = itemVM.UseGroup;
                    foreach (var autoReplyItemInfoVM in itemVM.Datas)
                    {
                        var replyItemInfoModel = new AutoReplyItemInfoModel();
                        replyItemInfoModel.Index = autoReplyItemInfoVM.Index;
                        replyItemInfoModel.AllEquals = autoReplyItemInfoVM.AllEquals;
                        replyItemInfoModel.KeyWord = autoReplyItemInfoVM.KeyWord;
                        autoReplyItemModel.Datas.Add(replyItemInfoModel);
                    }
                    model.Datas.Add(autoReplyItemModel);
                }
            }
            autoReplyService.Update(model);
        }

        /// <summary>
        /// Writes only the flag. The stored rule list is saved unchanged.
        /// </summary>
        [PropertyChangedAttribute(nameof(UseAutoReply))]
        void SaveUseAutoReply(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            var model = autoReplyService.GetAutoReply();
            if (attribute.PropertyName == nameof(UseAutoReply))
            {
                model.UseAutoReply = UseAutoReply;
            }
            autoReplyService.Update(model);
        }

        internal void Delete(CpfObject obj, EventArgs eventArgs)
        {
            // The entry is taken from the clicked element's DataContext. Removing it fires
            // OnCollectionChanged, which saves the shorter list.
            Datas.Remove((AutoReplyItemVM)obj.DataContext);
        }

        internal void DeleteItem(CpfObject obj, EventArgs eventArgs)
        {
            var itemInfoVM = (AutoReplyItemInfoVM)obj.DataContext;
            // The owning entry is not known, so the keyword is removed from every entry. Only the
            // one that holds it changes and fires the save.
            foreach (var itemVM in Datas)
            {
                itemVM.Datas.Remove(itemInfoVM);
            }
        }

        internal void OnItemClick(CpfObject obj, EventArgs eventArgs)
        {
            var autoReplyItemVM = (AutoReplyItemVM)obj.DataContext;
            var itemVM = new AutoReplyItemInfoVM();
            // Indexes encode the entry. For entry 3, the first keyword gets 30001. If the last
            // keyword is 30004, then 30004 % 10000 = 4 and the new one gets 30005.
            if (autoReplyItemVM.Datas.Count == 0)
            {
                itemVM.Index = autoReplyItemVM.Index * 10000 + 1;
            }
            else
            {
                itemVM.Index = autoReplyItemVM.Index * 10000 + (autoReplyItemVM.Datas[autoReplyItemVM.Datas.Count - 1].Index % 10000) + 1;

            }
            // The handler is attached before Add, so the save fired by Add already includes this
            // keyword and later edits save too.
            itemVM.PropertyChanged += SaveAutoReplyItemInfo;
            autoReplyItemVM.Datas.Add(itemVM);

        }
        
        internal void OnClick()
        {
            var itemVM = new AutoReplyItemVM();
            // An empty list starts at 1. Otherwise the new entry gets the last entry's Index plus
            // 1, so it does not reuse a number after middle items are deleted.
            if (Datas.Count == 0)
            {
                itemVM.Index = 1;
            }
            else
            {
                itemVM.Index = Datas[Datas.Count - 1].Index + 1;
            }
            itemVM.PropertyChanged += SaveAutoReplyItem;
            itemVM.Datas.CollectionChanged += OnCollectionChangedItem;
            Datas.Add(itemVM);
        }

        /// <summary>
        /// Every save path reads the stored model and writes it back through this service.
        /// </summary>
        private IAutoReplyService autoReplyService;
    }
}
