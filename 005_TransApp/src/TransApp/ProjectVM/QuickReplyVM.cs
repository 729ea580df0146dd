/*
 * A view model that loads quick replies for the current user from IQuickReplyService. Init fetches
 * the label choices and then switches IsPublic on. Changes to IsPublic, SelectLable or SelectName
 * run GetQuickReplyList, which rebuilds Datas from the service using all three values.
 */
using System.Collections.Generic;
using System.Linq;
using CPF;
using SignalCpf;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service.impl;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class QuickReplyVM:CpfObject
    {
        private IQuickReplyService quickReplyService;

        public QuickReplyVM(IQuickReplyService quickReplyService)
        {
            this.quickReplyService = quickReplyService;
        }


        public async void Init()
        {
          var data= await quickReplyService.GetQuickReplyLable(CurrentUserUtil.Instance.CurrentUser.userId, IsPublic);
          // Several replies can share a label, so Distinct leaves one entry per label for the
          // label choices.
          Lables = data.Select(p => p.label).Distinct().ToList();
          // When this changes the value, the IsPublic handler below runs, which fetches the labels
          // again with IsPublic true and then loads the list.
          IsPublic = true;
        }

        [PropertyChanged(nameof(IsPublic))]
        [PropertyChanged(nameof(SelectLable))]
        [PropertyChanged(nameof(SelectName))]
        public async void GetQuickReplyList(object newValue,object oldValue, PropertyMetadataAttribute attribute)
        {
            // Only a change to IsPublic changes which labels exist, so a change of label or name
            // skips this fetch and only reloads the list.
            if (attribute.PropertyName == nameof(IsPublic))
                Lables = (await quickReplyService.GetQuickReplyLable(CurrentUserUtil.Instance.CurrentUser.userId, IsPublic)).Select(p => p.label).Distinct().ToList();
            var list= await quickReplyService.GetQuickReplyList(CurrentUserUtil.Instance.CurrentUser.userId, IsPublic, SelectLable, SelectName);
            var quickReplyItemVMs = new List<QuickReplyItemVM>();
            foreach (var item in list)
            {
                var model = new QuickReplyItemVM()
                {
                    Label = item.label,
                    Name = item.name,
                    Content = item.content
                };  
                quickReplyItemVMs.Add(model);
            }
            // A new list is assigned rather than the old one being changed, so SetValue receives a
            // different object.
            Datas = quickReplyItemVMs;

        }

        public List<QuickReplyItemVM> Datas
        {
            get => (List<QuickReplyItemVM>)GetValue();
            set => SetValue(value);
        }

        public List<string> Lables
        {
           get => (List<string>)GetValue();
            set => SetValue(value);
        }

        public string SelectLable
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string SelectName
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public bool IsPersonal
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        public bool IsPublic
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

    }
}
