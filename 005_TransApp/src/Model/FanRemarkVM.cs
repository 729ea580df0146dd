/*
 * Keeps one contact's customer record in step between bound view properties and a customer
 * service. Init looks the record up by the current contact name, inserts a new one if none exists,
 * and copies its fields into the properties while IsEditing is set. After that, Save runs on
 * property changes and writes each edited field back through Update. A phone change also fills
 * Country from the number's dialing code. The note list changes only in memory through AddItem and
 * DeleteItem until SaveItem copies every field and the whole list into the record and updates it.
 */
using CPF;
using System;
using System.Collections.Generic;
using System.Linq;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using TransApp.Utils;
using static TransApp.Utils.CurrentAppUtil;


namespace TransApp.ViewModel
{
    public class FanRemarkVM : CpfObject
    {
        /// <summary>
        /// Backing record shared by Init, Save and SaveItem. It is null until Init's lookup or
        /// insert completes, and Save checks for that before writing.
        /// </summary>
        private CustomerModel customerModel;
        private ICusTomerService cusTomerService;

        public FanRemarkVM(ICusTomerService cusTomerService)
        {
            this.cusTomerService = cusTomerService;
        }

        /// <summary>
        /// CurrentContact and App must be set before this runs, because both the lookup and any new
        /// record use them. Being async void, it cannot be awaited by callers, so Save keeps
        /// returning early until customerModel is assigned.
        /// </summary>
        public async void Init()
        {
            customerModel = await cusTomerService.GetCustomerModelByName(CurrentContact);
            if (customerModel == null)
            {
                customerModel = new CustomerModel();
                customerModel.Name = CurrentContact;
                customerModel.application = App.ToString();
                // The record returned by Insert replaces the local one, so the Id copied below is
                // whatever the service assigned.
                customerModel = await cusTomerService.Insert(customerModel);
            }
            // IsEditing stays true while the record's fields are copied in, so each property
            // change below returns early in Save instead of sending the value straight back.
            IsEditing = true;
            Id = customerModel.Id;
            Email = customerModel.Email;
            PhoneNumber = customerModel.PhoneNumber;
            Gender = customerModel.gender;
            Notes = customerModel.Notes;
            OrderStage = customerModel.orderStage;
            ReamkeName = customerModel.reamkeName;
            Country = customerModel.country;
            Grade = customerModel.grade;
            SaleStage = customerModel.saleStage;
            MediaSources = customerModel.mediaSources;
            CustomTags = customerModel.customTags;
            Company = customerModel.company;
            Position = customerModel.position;
            Remake = customerModel.remake;
            // Cleared only after every field is loaded, so edits made from the view from here on
            // go through Save.
            IsEditing = false;
            // The note list is rebuilt as view items. A null remakeDatas yields an empty
            // collection rather than null, so AddItem, DeleteItem and SaveItem always have a list
            // to work on.
            Collection<FanRemarkItemVM> items = new Collection<FanRemarkItemVM>();
            if (customerModel.remakeDatas != null)
            {
                foreach (var item in customerModel.remakeDatas)
                {
                    items.Add(new FanRemarkItemVM()
                    {
                        Remake = item.Remake,
                        createdAt = item.createdAt
                    });
                }
            }
            // RemakeDatas is not in Save's trigger list, so assigning it here does not write to
            // the record.
            RemakeDatas = items;
        }


        /// <summary>
        /// Each attribute makes CPF call Save when that property changes, passing the property's
        /// name in attribute.PropertyName. The branches below copy only that one field into the
        /// record.
        /// </summary>
        [PropertyChanged(nameof(Email))]
        [PropertyChanged(nameof(PhoneNumber))]
        [PropertyChanged(nameof(App))]
        [PropertyChanged(nameof(Gender))]
        [PropertyChanged(nameof(Notes))]
        [PropertyChanged(nameof(OrderStage))]
        [PropertyChanged(nameof(ReamkeName))]
        [PropertyChanged(nameof(Country))]
        [PropertyChanged(nameof(Grade))]
        [PropertyChanged(nameof(SaleStage))]
        [PropertyChanged(nameof(MediaSources))]
        [PropertyChanged(nameof(CustomTags))]
        [PropertyChanged(nameof(Company))]
        [PropertyChanged(nameof(Position))]
        [PropertyChanged(nameof(Remake))]
        internal async void Save(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            // Without a contact name there is no record to write to.
            if (string.IsNullOrEmpty(CurrentContact))
            {
                return;
            }
            // Set by Init during its bulk copy, so loading a record does not send it straight
            // back.
            if (IsEditing)
            {
                return;
            }
            // Changes made before Init has a record are dropped rather than stored.
            if (customerModel == null)
            {
                return;
            }
            if (attribute.PropertyName == nameof(Email))
            {
                customerModel.Email = Email;
            }
            if (attribute.PropertyName == nameof(PhoneNumber))
            {
                customerModel.PhoneNumber = PhoneNumber;
                // 由电话号码的国家码得出国家
                var country = getCountryByPhone(PhoneNumber);
                // An empty result leaves Country as it was. Otherwise, setting Country re-enters
                // Save for Country, which writes customerModel.country and calls Update a second
                // time. Example: +44 20 0000 0000 sets Country to 英国.
                if (country != "")
                {
                    Country = country;
                }
            }
            if (attribute.PropertyName == nameof(Gender))
            {
                customerModel.gender = Gender;
            }
            if (attribute.PropertyName == nameof(Notes))
            {
                customerModel.Notes = Notes;
            }
            if (attribute.PropertyName == nameof(OrderStage))
            {
                customerModel.orderStage = OrderStage;
            }
            if (attribute.PropertyName == nameof(ReamkeName))
            {
                customerModel.reamkeName = ReamkeName;
            }
            if (attribute.PropertyName == nameof(Country))
            {
                customerModel.country = Country;
            }
            if (attribute.PropertyName == nameof(Grade))
            {
                customerModel.grade = Grade;
            }
            if (attribute.PropertyName == nameof(SaleStage))
            {
                customerModel.saleStage = SaleStage;
            }
            if (attribute.PropertyName == nameof(MediaSources))
            {
                customerModel.mediaSources = MediaSources;
            }
            if (attribute.PropertyName == nameof(CustomTags))
            {
                customerModel.customTags = CustomTags;
            }
            if (attribute.PropertyName == nameof(Company))
            {
                customerModel.company = Company;
            }
            if (attribute.PropertyName == nameof(Position))
            {
                customerModel.position = Position;
            }
            if (attribute.PropertyName == nameof(Remake))
            {
                customerModel.remake = Remake;
            }
            // Update follows every change that passes the guards. That includes App, which matches
            // no branch and so resends the record unchanged.
            cusTomerService.Update(customerModel);
        }


        /// <summary>
        /// Guard flag read by Save. Init sets it only while copying record fields into the
        /// properties.
        /// </summary>
        public bool IsEditing
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }
        public int Id
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string Email
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Name that Init uses to find or create the record. Save does nothing while it is null or
        /// empty.
        /// </summary>
        public string CurrentContact
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string PhoneNumber
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string Notes
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        

        
        public string ReamkeName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string Country
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        /// <summary>
        /// Derived from Gender: 0 reads as man and 1 as woman. Any other value makes both IsMan and
        /// IsWoman false.
        /// </summary>
        public bool IsMan
        {
            get
            {
                return Gender == 0;
            }
        }
        public bool IsWoman
        {
            get
            {
                return Gender == 1;
            }
        }

        public int Gender
        {
            get { return this.GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public string Grade
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string OrderStage
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string SaleStage
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string MediaSources
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string CustomTags
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string Company
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        
        public string Position
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
        // 备注的字符列表
        public Collection<FanRemarkItemVM> RemakeDatas
        {
            get { return this.GetValue<Collection<FanRemarkItemVM>>(); }
            set { this.SetValue(value); }
        }
        // 显示备注的文本框 添加
        public string Remake
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
        
        /// <summary>
        /// Its text form is stored as the application field of a record that Init creates.
        /// </summary>
        public enumAppType App
        {
            get { return this.GetValue<enumAppType>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The clicked row's DataContext is the FanRemarkItemVM to remove. The removal stays in
        /// memory until SaveItem runs.
        /// </summary>
        public void DeleteItem(CpfObject sender, object eventArgs)
        {
            // 删除这条备注 
            RemakeDatas.Remove((FanRemarkItemVM)sender.DataContext);
        }
        /// <summary>
        /// Adds the current Remake text stamped with local time. Remake itself is not cleared, and
        /// nothing reaches the record until SaveItem.
        /// </summary>
        public void AddItem(CpfObject sender, object eventArgs)
        {
            // 添加一条备注
            RemakeDatas.Add(new FanRemarkItemVM()
            {
                Remake = Remake,
                createdAt = System.DateTime.Now
            });
        }
        /// <summary>
        /// Writes every field and the full note list to the record in one Update. It relies on Init
        /// having set customerModel and RemakeDatas.
        /// </summary>
        public void SaveItem(CpfObject sender, object eventArgs)
        {
            customerModel.Email = Email;
            customerModel.PhoneNumber = PhoneNumber;
            customerModel.gender = Gender;
            customerModel.Notes = Notes;
            customerModel.orderStage = OrderStage;
            customerModel.reamkeName = ReamkeName;
            customerModel.country = Country;
            customerModel.grade = Grade;
            customerModel.saleStage = SaleStage;
            customerModel.mediaSources = MediaSources;
            customerModel.customTags = CustomTags;
            customerModel.company = Company;
            customerModel.position = Position;
            customerModel.remake = Remake;
            // The record's note list is replaced wholesale with copies of the view items. Deleted
            // rows therefore vanish, and added rows appear with their createdAt.
            var remakeItems = new List<RemakeItem>();
            foreach (FanRemarkItemVM item in RemakeDatas)
            {
                remakeItems.Add(new RemakeItem()
                {
                    Remake = item.Remake,
                    createdAt = item.createdAt
                });
            }
            customerModel.remakeDatas = remakeItems;
            cusTomerService.Update(customerModel);
        }


        /// <summary>
        /// 根据手机号归属地匹配国家
        /// </summary>
        /// <param name="phone">手机号（支持带国家码、空格、-）</param>
        /// <returns>国家中文名</returns>
        public string getCountryByPhone(string phone)
        {
            // Null, empty or whitespace-only input yields an empty string, which Save treats as no
            // country.
            if (string.IsNullOrWhiteSpace(phone))
            {
                return string.Empty;
            }

            // 1. 清理手机号：移除空格、-、()、.等，只保留数字和+
            var cleanPhone = new System.Text.StringBuilder();
            foreach (char c in phone.Trim())
            {
                // A plus sign is kept only when it would be the first kept character, and every
                // other non-digit is dropped. Example: (+86) 138-0000-0000 becomes +8613800000000.
                if (c == '+' && cleanPhone.Length == 0)
                {
                    cleanPhone.Append(c);
                }
                else if (char.IsDigit(c))
                {
                    cleanPhone.Append(c);
                }
            }
            string cleanStr = cleanPhone.ToString();

            // Input with no digits and no leading plus, such as letters only, ends here.
            if (string.IsNullOrEmpty(cleanStr))
            {
                return string.Empty;
            }

            // 2. 去掉开头的+号
            string country = string.Empty;
            // Only the digits after an optional leading plus are length-checked. The lookup below
            // still uses cleanStr, plus included.
            string phoneWithoutCode = cleanStr.StartsWith("+") ? cleanStr.Substring(1) : cleanStr;

            // 长度校验：国际号码最少7位，最多15位（E.164标准）
            if (phoneWithoutCode.Length < 7 || phoneWithoutCode.Length > 15)
            {
                // Example: +86 123 has five digits after the plus and returns empty before any
                // lookup.
                return string.Empty;
            }

            // 3. 国家归属地映射表（国家码 → 中文国家名）
            // 直接在此初始化，不依赖外部属性
            var countryMap = new Dictionary<string, string>
        {
            { "+86", "中国" },
            { "+852", "中国香港" },
            { "+853", "中国澳门" },
            { "+886", "中国台湾" },
            { "+81", "日本" },
            { "+82", "韩国" },
            { "+850", "朝鲜" },
            { "+84", "越南" },
            { "+60", "马来西亚" },
            { "+62", "印度尼西亚" },
            { "+63", "菲律宾" },
            { "+65", "新加坡" },
            { "+66", "泰国" },
            { "+95", "缅甸" },
            { "+855", "柬埔寨" },
            { "+856", "老挝" },
            { "+673", "文莱" },
            { "+670", "东帝汶" },
            { "+91", "印度" },
            { "+92", "巴基斯坦" },
            { "+880", "孟加拉国" },
            { "+94", "斯里兰卡" },
            { "+977", "尼泊尔" },
            { "+960", "马尔代夫" },
            { "+975", "不丹" },
            { "+90", "土耳其" },
            { "+98", "伊朗" },
            { "+964", "伊拉克" },
            { "+962", "约旦" },
            { "+961", "黎巴嫩" },
            { "+972", "以色列" },
            { "+970", "巴勒斯坦" },
            { "+963", "叙利亚" },
            { "+971", "阿拉伯联合酋长国" },
            { "+973", "巴林" },
            { "+974", "卡塔尔" },
            { "+968", "阿曼" },
            { "+966", "沙特阿拉伯" },
            { "+965", "科威特" },
            { "+993", "土库曼斯坦" },
            { "+992", "塔吉克斯坦" },
            { "+996", "吉尔吉斯斯坦" },
            { "+998", "乌兹别克斯坦" },
            { "+994", "阿塞拜疆" },
            { "+995", "格鲁吉亚" },
            { "+374", "亚美尼亚" },
            { "+44", "英国" },
            { "+353", "爱尔兰" },
            { "+49", "德国" },
            { "+33", "法国" },
            { "+39", "意大利" },
            { "+34", "西班牙" },
            { "+351", "葡萄牙" },
            { "+31", "荷兰" },
            { "+32", "比利时" },
            { "+41", "瑞士" },
            { "+43", "奥地利" },
            { "+45", "丹麦" },
            { "+46", "瑞典" },
            { "+47", "挪威" },
            { "+358", "芬兰" },
            { "+352", "卢森堡" },
            { "+36", "匈牙利" },
            { "+420", "捷克" },
            { "+421", "斯洛伐克" },
            { "+48", "波兰" },
            { "+40", "罗马尼亚" },
            { "+380", "乌克兰" },
            { "+7", "俄罗斯" },
            { "+375", "白俄罗斯" },
            { "+372", "爱沙尼亚" },
            { "+371", "拉脱维亚" },
            { "+370", "立陶宛" },
            { "+386", "斯洛文尼亚" },
            { "+385", "克罗地亚" },
            { "+381", "塞尔维亚" },
            { "+382", "黑山" },
            { "+389", "北马其顿" },
            { "+387", "波斯尼亚和黑塞哥维那" },
            { "+30", "希腊" },
            { "+357", "塞浦路斯" },
            { "+354", "冰岛" },
            { "+423", "列支敦士登" },
            { "+376", "安道尔" },
            { "+356", "马耳他" },
            { "+378", "圣马力诺" },
            { "+379", "梵蒂冈" },
            { "+1", "美国/加拿大" },
            { "+1242", "巴哈马" },
            { "+1264", "安圭拉" },
            { "+1268", "安提瓜和巴布达" },
            { "+1284", "英属维尔京群岛" },
            { "+1345", "开曼群岛" },
            { "+1441", "百慕大" },
            { "+1473", "格林纳达" },
            { "+1649", "特克斯和凯科斯群岛" },
            { "+1664", "蒙特塞拉特" },
            { "+1670", "北马里亚纳" },
            { "+1671", "关岛" },
            { "+1684", "美属萨摩亚" },
            { "+1721", "荷属圣马丁" },
            { "+1758", "圣卢西亚" },
            { "+1767", "多米尼克" },
            { "+1784", "圣文森特和格林纳丁斯" },
            { "+1787", "波多黎各" },
            { "+1809", "多米尼加共和国" },
            { "+1868", "特立尼达和多巴哥" },
            { "+1869", "圣基茨和尼维斯" },
            { "+1876", "牙买加" },
            { "+52", "墨西哥" },
            { "+501", "伯利兹" },
            { "+502", "危地马拉" },
            { "+503", "萨尔瓦多" },
            { "+504", "洪都拉斯" },
            { "+505", "尼加拉瓜" },
            { "+506", "哥斯达黎加" },
            { "+507", "巴拿马" },
            { "+509", "海地" },
            { "+58", "委内瑞拉" },
            { "+57", "哥伦比亚" },
            { "+56", "智利" },
            { "+55", "巴西" },
            { "+54", "阿根廷" },
            { "+595", "巴拉圭" },
            { "+598", "乌拉圭" },
            { "+591", "玻利维亚" },
            { "+592", "圭亚那" },
            { "+593", "厄瓜多尔" },
            { "+594", "法属圭亚那" },
            { "+597", "苏里南" },
            { "+61", "澳大利亚" },
            { "+64", "新西兰" },
            { "+675", "巴布亚新几内亚" },
            { "+679", "斐济" },
            { "+682", "库克群岛" },
            { "+683", "纽埃" },
            { "+684", "美属萨摩亚" },
            { "+685", "萨摩亚" },
            { "+686", "基里巴斯" },
            { "+687", "新喀里多尼亚" },
            { "+688", "图瓦卢" },
            { "+689", "法属波利尼西亚" },
            { "+690", "托克劳" },
            { "+691", "密克罗尼西亚联邦" },
            { "+692", "马绍尔群岛" },
            { "+672", "南极洲及外岛" },
            { "+20", "埃及" },
            { "+212", "摩洛哥" },
            { "+213", "阿尔及利亚" },
            { "+216", "突尼斯" },
            { "+218", "利比亚" },
            { "+221", "塞内加尔" },
            { "+222", "毛里塔尼亚" },
            { "+223", "马里" },
            { "+224", "几内亚" },
            { "+225", "科特迪瓦" },
            { "+226", "布基纳法索" },
            { "+227", "尼日尔" },
            { "+228", "多哥" },
            { "+229", "贝宁" },
            { "+230", "毛里求斯" },
            { "+231", "利比里亚" },
            { "+232", "塞拉利昂" },
            { "+233", "加纳" },
            { "+234", "尼日利亚" },
            { "+235", "乍得" },
            { "+236", "中非共和国" },
            { "+237", "喀麦隆" },
            { "+238", "佛得角" },
            { "+239", "圣多美和普林西比" },
            { "+240", "赤道几内亚" },
            { "+241", "加蓬" },
            { "+242", "刚果（布）" },
            { "+243", "刚果（金）" },
            { "+244", "安哥拉" },
            { "+245", "几内亚比绍" },
            { "+246", "英属印度洋领地" },
            { "+247", "阿森松岛" },
            { "+248", "塞舌尔" },
            { "+249", "苏丹" },
            { "+250", "卢旺达" },
            { "+251", "埃塞俄比亚" },
            { "+252", "索马里" },
            { "+253", "吉布提" },
            { "+254", "肯尼亚" },
            { "+255", "坦桑尼亚" },
            { "+256", "乌干达" },
            { "+257", "布隆迪" },
            { "+258", "莫桑比克" },
            { "+260", "赞比亚" },
            { "+261", "马达加斯加" },
            { "+262", "留尼汪/马约特" },
            { "+263", "津巴布韦" },
            { "+264", "纳米比亚" },
            { "+265", "马拉维" },
            { "+266", "莱索托" },
            { "+267", "博茨瓦纳" },
            { "+268", "埃斯瓦蒂尼" },
            { "+269", "科摩罗" },
            { "+27", "南非" }
        };

            // 4. 优先匹配长国家码（精准匹配，避免+1匹配到+1242的误判）
            foreach (var pair in countryMap.OrderByDescending(p => p.Key.Length))
            {
                // The map is built anew on every call, and its initializer adds each pair, so a
                // repeated key would throw here at run time. Every key starts with a plus, so a
                // cleanStr without one never matches, and country stays empty.
                if (cleanStr.StartsWith(pair.Key, StringComparison.Ordinal))
                {
                    // Keys are tried longest first, and two different keys of equal length cannot
                    // both prefix one string, so the first match is the longest. Example:
                    // +12420000000 matches the five-character key +1242, 巴哈马, before +1 is
                    // reached.
                    country = pair.Value;
                    break;
                }
            }

            // 5. 兜底策略：无国家码 + 11位手机号 → 判定为中国（中国大陆主流特征）
            if (!cleanStr.StartsWith("+", StringComparison.Ordinal))
            {
                // 中国大陆11位手机号：以1开头
                if (phoneWithoutCode.Length == 11 &&
                    phoneWithoutCode.StartsWith("1", StringComparison.Ordinal))
                {
                    // Reached only for input without a plus. Eleven digits starting with 1, such
                    // as 13800000000, return 中国 even though no key matched. Other plus-less input,
                    // such as 8613800000000, falls through to an empty country.
                    return "中国";
                }
            }

            // Empty when no key matched, which Save treats as leaving Country unchanged.
            return country;
        }

    }
}
