/*
 * Drives a bulk-message screen. It loads quick-reply names, gathers recipients from typed text, a
 * file reader or the app's contact list, and sends one message per selected contact.
 * StartGroupSend builds a plan from HavedContactsSelected with a random pause per contact and
 * sorts it by pause. It then sends through the current app and writes progress lines to Logs. The
 * import lists are filled with every entry preselected, but only the HavedContacts selection is
 * sent to.
 */
using CPF;
using CPF.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TransApp.Core.Service;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service.impl;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class GroupMessageVM : CpfObject
    {
        private IQuickReplyService quickReplyService;
        private IContractReader contractReader;
        /// <summary>
        /// One shared instance, so successive plans draw fresh pauses.
        /// </summary>
        private Random random = new Random();
        public GroupMessageVM(IQuickReplyService quickReplyService, IContractReader contractReader)
        {
            this.quickReplyService = quickReplyService;
            this.contractReader = contractReader;
            ImportContacts = new Collection<string>();
            ImportContactsSelected = new Collection<string>();
            HavedContacts = new Collection<string>();
            HavedContactsSelected = new Collection<string>();
            Logs = new Collection<string>();
        }
        /// <summary>
        /// Names becomes the distinct quick-reply names. The contact list loads only once an app
        /// has finished loading.
        /// </summary>
        public async void Init()
        {
            var quickReplyModels = await quickReplyService.GetQuickReplyList();
            Names = quickReplyModels.Select(p => p.name).Distinct().ToList();
            if (CurrentAppUtil.Instance.FinishLoadedAppId!= null)
            {
                GetHavedContacts();
            }
        }

        public string InputContacts
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
        /// <summary>
        /// Full-width commas become ASCII ones before splitting, with no trimming or removal of
        /// empty parts: a，b, c gives a, b and c with a leading space. Empty input leaves both lists
        /// as they were. Otherwise both lists are replaced, so every entry starts selected.
        /// </summary>
        public void ImportInputContacts()
        {
            if (!string.IsNullOrEmpty(InputContacts))
            {
                var userList = InputContacts.Replace("，", ",").Split(',');
                ImportContacts.Clear();
                ImportContactsSelected.Clear();
                ImportContacts.AddRange(userList);
                ImportContactsSelected.AddRange(userList);
            }
        }
        public void ImportExcelContacts(string path)
        {
            // Replaces both import lists with the reader's result, again all selected.
            var users = contractReader.WhatsAppReader(path);
            ImportContacts.Clear();
            ImportContactsSelected.Clear();
            ImportContacts.AddRange(users);
            ImportContactsSelected.AddRange(users);
        }

        //获取我的所有联系人
        internal async void GetHavedContacts()
        {
            var contacts = await CurrentAppUtil.Instance.AllContacts();
            // Appends without clearing, so a second call repeats contacts already listed.
            HavedContacts.AddRange(contacts);
        }

        internal async void StartGroupSend()
        {
            // Only HavedContactsSelected is sent to; the import lists play no part here.
            var sendPlan = GenerateSendPlan(HavedContactsSelected);
            await ExecuteSendPlan(sendPlan);
        }
        private List<(string User, string Message, int Delay)> GenerateSendPlan(Collection<string> users)
        {
            var allMessages = new List<(string User, string Message, int Delay)>();

            foreach (var user in users)
            {
                // Random.Next excludes its upper bound, hence the +1. Math.Max keeps the range
                // valid when EndInterval is below StartInterval, which fixes the pause at
                // StartInterval. With the defaults of 10 and 15, each pause is 10 to 15 seconds.
                int delay = random.Next(StartInterval, Math.Max(StartInterval, EndInterval) + 1); //间隔（秒）
                // An empty MsgContent falls back to a greeting with the contact's name.
                string message = string.IsNullOrEmpty(MsgContent) ? $"Hello, {user}! This is your scheduled message." : MsgContent;
                allMessages.Add((user, message, delay));
            }

            // Contacts go out in order of their drawn pause, not in list order.
            return allMessages.OrderBy(x => x.Delay).ToList();
        }
        private async Task ExecuteSendPlan(List<(string User, string Message, int Delay)> sendPlan)
        {
            foreach (var item in sendPlan)
            {
                Logs.Add($"向{item.User}发送:\n{item.Message}");
                CurrentAppUtil.Instance.App.addAndSendMsgToChat(item.User, item.Message);
                // The pause comes after each message, so the last contact's pause also delays the
                // final log line.
                await Task.Delay(item.Delay * 1000);
            }
            Logs.Add($"发送完毕!");
        }

        /// <summary>
        /// Default lower bound, in seconds, of the pause range that GenerateSendPlan draws from;
        /// EndInterval defaults to 15.
        /// </summary>
        [PropertyMetadata(10)]
        public int StartInterval
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }
        [PropertyMetadata(15)]
        public int EndInterval
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }
        public Image Screenshot 
        { 
            get { return this.GetValue<Image>(); } 
            set { this.SetValue(value); } 
        }

        public string SelectName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string MsgContent
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public List<string> Names
        {
            get { return this.GetValue<List<string>>(); }
            set { this.SetValue(value); }
        }

        public bool AddPic
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }
        public bool IsTextOnPic
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }
        public bool IsManualInput
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        // 导入的群组成员
        public Collection<string> ImportContacts
        {
            get { return this.GetValue<Collection<string>>(); }
            set { this.SetValue(value); }
        }

        // 导入的群组成员选择的
        public Collection<string> ImportContactsSelected
        {
            get { return this.GetValue<Collection<string>>(); }
            set { this.SetValue(value); }
        }

        public Collection<string> HavedContacts
        {
            get { return this.GetValue<Collection<string>>(); }
            set { this.SetValue(value); }
        }

        public Collection<string> HavedContactsSelected
        {
            get { return this.GetValue<Collection<string>>(); }
            set { this.SetValue(value); }
        }

        public Collection<string> Logs
        {
            get { return this.GetValue<Collection<string>>(); }
            set { this.SetValue(value); }
        }
    }
}
