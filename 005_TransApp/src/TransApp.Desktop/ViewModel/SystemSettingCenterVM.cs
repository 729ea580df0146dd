/*
 * Backs the system settings screen. It loads per-user display flags, the global translation routes
 * and a global proxy record from the setting services, and writes them back when the bound
 * properties change. It also measures and prunes the on-disk cache under AppBuilder.Root. The
 * system-setting and proxy loads and saves are keyed by
 * CurrentUserUtil.Instance.CurrentUser.userId, so that user must be set before Init or any save
 * runs. The route lists start with fixed entries in the constructor and grow in getRoutes
 * according to the user's subscription plan. Cache upkeep lists the per-ID folders under
 * LocalStorage, measures or deletes only the subfolders named in cacheDirs, and removes whole
 * folders whose ID has no chat record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TransApp.Core;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Service.impl;
using TransApp.Utils;
using Velopack.Exceptions;

namespace TransApp.ViewModel
{
    /// <summary>
    /// Each bindable property keeps its value in the CpfObject property store under the name passed
    /// to GetValue. That string has to match the property name for bindings and the PropertyChanged
    /// handlers below to see the value.
    /// </summary>
    public class SystemSettingCenterVM : CpfObject
    {
        /// <summary>
        /// Pairs of label and stored value for the translation-route picker, with the same text as
        /// key and value in each entry. The constructor adds the two entries every user gets, and
        /// getRoutes appends the plan-specific ones without checking for existing entries.
        /// </summary>
        public CPF.Collection<KeyValuePair<string, string>> Routes { get => (CPF.Collection<KeyValuePair<string, string>>)GetValue("Routes"); set => SetValue(value); }
        /// <summary>
        /// Pairs of shown label and model identifier for AI translation. For some entries the value
        /// differs from the label, so the value is what identifies the route.
        /// </summary>
        public CPF.Collection<KeyValuePair<string, string>> AiRoutes { get => (CPF.Collection<KeyValuePair<string, string>>)GetValue("AiRoutes"); set => SetValue(value); }

        /// <summary>
        /// Set by TestPoxy to the public IP text returned through the proxy; a failed test leaves
        /// the previous value.
        /// </summary>
        public string ProxyIP { get => (string)GetValue("ProxyIP"); set => SetValue(value); }


        /// <summary>
        /// First IPv4 address of this host, set asynchronously by GetLocalIP. It stays unset if
        /// name resolution fails or the host has no IPv4 address.
        /// </summary>
        public string localIP { get => (string)GetValue("localIP"); set => SetValue(value); }

        /// <summary>
        /// Readable cache size produced by FormatSize, written from a background task by
        /// RefreshCacheSize.
        /// </summary>
        public string totalCount { get => (string)GetValue("totalCount"); set => SetValue(value); }

        public bool DayMode { get => (bool)GetValue("DayMode"); set => SetValue(value); }


        public bool LandscapeMode { get => (bool)GetValue("LandscapeMode"); set => SetValue(value); }

        /// <summary>
        /// Loaded in Init and written by SaveChanged; Save does not write it.
        /// </summary>
        public bool IsAutoSetting { get => (bool)GetValue("IsAutoSetting"); set => SetValue(value); }

        /// <summary>
        /// A change to this or AiTranslationRoute is written into the global translation setting by
        /// SaveChangedTranslationSetting.
        /// </summary>
        public string SendTranslationRoute { get => (string)GetValue("SendTranslationRoute"); set => SetValue(value); }

        public string AiTranslationRoute { get => (string)GetValue("AiTranslationRoute"); set => SetValue(value); }

        public string TranslationLanguage { get => (string)GetValue("TranslationLanguage"); set => SetValue(value); }

        public bool IsAutoGroupMessage { get => (bool)GetValue("IsAutoGroupMessage"); set => SetValue(value); }

        /// <summary>
        /// These six fields mirror the global SystemProxyModel. A change to any one of them
        /// rewrites the whole stored record through SaveChangedPoxy.
        /// </summary>
        public bool UseProxy { get => (bool)GetValue("UseProxy"); set => SetValue(value); }
        public string ProxyProtocol { get => (string)GetValue("ProxyProtocol"); set => SetValue(value); }
        public string Host { get => (string)GetValue("Host"); set => SetValue(value); }
        public int Port { get => (int)GetValue("Port"); set => SetValue(value); }
        public string UserName { get => (string)GetValue("UserName"); set => SetValue(value); }
        public string Password { get => (string)GetValue("Password"); set => SetValue(value); }

        /// <summary>
        /// Service references are set once in the constructor and used by the load, save and
        /// cleanup methods below.
        /// </summary>
        ISystemSettingService systemSettingService;
        ISystemProxyService systemProxyService;
        IAppVersionService appVersionService;
        IChatListService chatListService;
        ITranslateService translateService;
        ISubscriptionPlansService subscriptionPlansService;
        /// <summary>
        /// Stores the services and seeds both route lists with the entries every plan gets. The
        /// lists must exist here because getRoutes only appends to them.
        /// </summary>
        public SystemSettingCenterVM(
        ISubscriptionPlansService subscriptionPlansService,
            ISystemSettingService systemSettingService, ISystemProxyService systemProxyService, IAppVersionService appVersionService, IChatListService chatListService, ITranslateService translateService)
        {
            this.subscriptionPlansService = subscriptionPlansService;
            this.systemSettingService = systemSettingService;
            this.systemProxyService = systemProxyService;
            this.appVersionService = appVersionService;
            this.chatListService = chatListService;
            this.translateService = translateService;
            Routes = new CPF.Collection<KeyValuePair<string, string>>();
            Routes.Add(new KeyValuePair<string, string>("自动", "自动"));
            Routes.Add(new KeyValuePair<string, string>("有道", "有道"));

            AiRoutes = new CPF.Collection<KeyValuePair<string, string>>();
            AiRoutes.Add(new KeyValuePair<string, string>("国产大模型2", "qwen-max"));
       }

     
        /// <summary>
        /// Being async void, it returns to its caller at the first await inside getRoutes. The
        /// remaining loads finish later, and the caller cannot await them or receive their
        /// exceptions.
        /// </summary>
        public async void Init()
        {

            // Awaited first so that the plan-dependent entries are in Routes before
            // SendTranslationRoute and AiTranslationRoute are assigned below.
            await getRoutes();
            GetLocalIP();
            // Starts a background size count without waiting for it; totalCount changes when that
            // task ends.
            RefreshCacheSize();
            string userId = CurrentUserUtil.Instance.CurrentUser.userId;

            SystemSettingModel systemSetting = this.systemSettingService.GetSystemSetting(userId);

            // Passing null selects the global translation setting rather than one for a specific
            // app ID. The result is used without a null check, so the service must return a model.
            var model = this.translateService.GetGlobelTranslateSetting(null);
            // Assigning these fires SaveChangedTranslationSetting, which writes the value just
            // loaded back into the global setting.
            SendTranslationRoute = model.SendTranslationSettings;
            AiTranslationRoute = model.AiTranslationSettings;

            // With a stored record, all four flags come from it. Without one, IsAutoSetting and
            // IsAutoGroupMessage keep their property defaults.
            if (systemSetting != null)
            {
                LandscapeMode = systemSetting.LandscapeMode;
                DayMode = systemSetting.DayMode;
                IsAutoSetting = systemSetting.IsAutoSetting;
                IsAutoGroupMessage = systemSetting.IsAutoGroupMessage;
            }
            else
            {
                // First run for this user: the record's ID is the user ID, so there is one
                // system-setting record per user. It starts with landscape and day mode on, the
                // current group-view flag and the OS install UI culture name, such as "en-US". It
                // is stored now so later saves take the update path.
                systemSetting = new SystemSettingModel();
                systemSetting.ID = userId;
                LandscapeMode = true;
                DayMode = true;

                systemSetting.LandscapeMode = true;
                systemSetting.DayMode = true;
                systemSetting.IsGroupView = CurrentUserUtil.Instance.IsGroupView;
                systemSetting.GlobalCultureName = CultureInfo.InstalledUICulture.Name;
                this.systemSettingService.AddSystemSetting(systemSetting);

            }

            // Copies the loaded display flags into the shared CurrentUserUtil instance; Save does
            // the same after writing.
            CurrentUserUtil.Instance.LandscapeMode = LandscapeMode;
            CurrentUserUtil.Instance.DayMode = DayMode;
            // The proxy record is keyed by the user ID plus the fixed app ID "globel", the same
            // key SaveChangedPoxy uses.
            var proxyModel = systemProxyService.GetSystemProxy(userId, "globel");
            if (proxyModel != null)
            {
                // Each assignment that changes a value fires SaveChangedPoxy, which rewrites the
                // record with the fields set so far.
                UseProxy = proxyModel.UseProxy;
                ProxyProtocol = proxyModel.ProxyProtocol;
                Host = proxyModel.Host;
                Port = proxyModel.Port;
                UserName = proxyModel.UserName;
                Password = proxyModel.Password;
            }
            else
            {
                // No stored proxy exists yet, so a record is built from the current property
                // values and stored. Later edits then take the update path in SaveChangedPoxy.
                proxyModel = new SystemProxyModel();
                proxyModel.UserId = userId;
                proxyModel.AppID = "globel";
                proxyModel.UseProxy = UseProxy;
                proxyModel.ProxyProtocol = ProxyProtocol;
                proxyModel.Host = Host;
                proxyModel.Port = Port;
                proxyModel.UserName = UserName;
                proxyModel.Password = Password;
                systemProxyService.AddSystemProxy(proxyModel);
            }

        }

        /// <summary>
        /// Looks up the user's subscription plan and appends translation routes by plan name. The
        /// two plans in the first branch add two routes, the plan in the second branch adds five,
        /// and a missing plan or any other name adds none. The two extra AI routes are appended for
        /// every user.
        /// </summary>
        public async Task getRoutes()
        {

            var userId = CurrentUserUtil.Instance.CurrentUser.userId;


            var model = await this.subscriptionPlansService.SubscriptionPlansModelById(userId, 0);
            // Plan names are matched as exact strings; any other name falls through both branches.
            if (model != null && (model.plan_name == "基础套餐" || model.plan_name == "包月套餐"))
            {
                Routes.Add(new KeyValuePair<string, string>("百度", "百度"));
                Routes.Add(new KeyValuePair<string, string>("腾讯", "腾讯"));
            }
            else if (model != null && model.plan_name == "高级套餐")
            {
                Routes.Add(new KeyValuePair<string, string>("百度", "百度"));
                Routes.Add(new KeyValuePair<string, string>("腾讯", "腾讯"));
                Routes.Add(new KeyValuePair<string, string>("微软", "微软"));
                Routes.Add(new KeyValuePair<string, string>("Google", "Google"));
                Routes.Add(new KeyValuePair<string, string>("DeepL", "DeepL"));
            }


            // These do not depend on the plan, so after one call AiRoutes holds three entries: one
            // from the constructor and two from here.
            AiRoutes.Add(new KeyValuePair<string, string>("GPT-5 mini", "GPT-5 mini"));
            AiRoutes.Add(new KeyValuePair<string, string>("国产大模型1", "deepseek"));
        }
        /// <summary>
        /// Writes only LandscapeMode and DayMode, plus the current group-view flag when the record
        /// is new; IsAutoSetting and IsAutoGroupMessage are left to SaveChanged. Nothing is
        /// awaited, so it runs to the end synchronously.
        /// </summary>
        public async void Save()
        {
            string userId = CurrentUserUtil.Instance.CurrentUser.userId;
            var systemSetting = this.systemSettingService.GetSystemSetting(userId);
            if (systemSetting == null)
            {
                systemSetting = new SystemSettingModel();
                systemSetting.LandscapeMode = LandscapeMode;
                systemSetting.DayMode = DayMode;
                systemSetting.ID = userId;
                systemSetting.UserId = userId;
                systemSetting.IsGroupView = CurrentUserUtil.Instance.IsGroupView;
                this.systemSettingService.AddSystemSetting(systemSetting);
            }
            else
            {
                systemSetting.LandscapeMode = LandscapeMode;
                systemSetting.DayMode = DayMode;

                this.systemSettingService.UpdateSystemSetting(systemSetting);
            }
            // Keeps the shared CurrentUserUtil flags in step with what was just stored.
            CurrentUserUtil.Instance.LandscapeMode = LandscapeMode;
            CurrentUserUtil.Instance.DayMode = DayMode;

        }

        /// <summary>
        /// Checks the entered proxy by fetching the public IP through it. It returns a message
        /// string rather than throwing for a failed request, and on success ProxyIP holds the
        /// address the remote service saw.
        /// </summary>
        public async Task<string> TestPoxy()
        {

            if (ProxyProtocol == null) return "代理协议不能为空";
            if (Host == null) return "主机不能为空";
            WebProxy webProxy = new WebProxy(ProxyProtocol + "://" + Host + ":" + Port);

            // Credentials are attached only when a user name is set, and Password is passed as it
            // is, null included.
            if (UserName != null)
            {
                webProxy.Credentials = new NetworkCredential(UserName, Password);
            }
            var handler = new HttpClientHandler()
            {
                Proxy = webProxy,
                UseProxy = true
            };
            // Any failure, including a non-success status from GetPublicIPAsync, becomes a message
            // with the exception text and leaves ProxyIP unchanged.
            try
            {
                ProxyIP = await GetPublicIPAsync(handler);
                return "测试代理成功";
            }
            catch (Exception ex)
            {
                return "测试代理错误，错误消息" + ex.Message;

            }
      
        }

        /// <summary>
        /// Inserts or updates all four system-setting flags for the current user from the current
        /// property values. It has the same callback shape as the PropertyChanged handlers below.
        /// </summary>
        internal async void SaveChanged(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {

            string userId = CurrentUserUtil.Instance.CurrentUser.userId;
            var systemSetting = this.systemSettingService.GetSystemSetting(userId);
            if (systemSetting == null)
            {
                systemSetting = new SystemSettingModel();

                systemSetting.LandscapeMode = LandscapeMode;
                systemSetting.DayMode = DayMode;
                systemSetting.IsAutoSetting = IsAutoSetting;
                systemSetting.IsAutoGroupMessage = IsAutoGroupMessage;
                systemSetting.ID = userId;
                systemSetting.UserId = userId;
                this.systemSettingService.AddSystemSetting(systemSetting);
            }
            else
            {
                systemSetting.LandscapeMode = LandscapeMode;
                systemSetting.DayMode = DayMode;
                systemSetting.IsAutoSetting = IsAutoSetting;
                systemSetting.IsAutoGroupMessage = IsAutoGroupMessage;
                systemSetting.UserId = userId;
                this.systemSettingService.UpdateSystemSetting(systemSetting);
            }

        }
        /// <summary>
        /// Reads the global setting fresh, overwrites only the field named by the changed property
        /// and writes it back, so each route is stored without touching the other.
        /// </summary>
        [PropertyChanged(nameof(AiTranslationRoute))]
        [PropertyChanged(nameof(SendTranslationRoute))]
        internal async void SaveChangedTranslationSetting(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            var model = this.translateService.GetGlobelTranslateSetting(null);
            if (attribute.PropertyName == nameof(SendTranslationRoute))
            {
                model.SendTranslationSettings = SendTranslationRoute;
            }
            if (attribute.PropertyName == nameof(AiTranslationRoute))
            {
                model.AiTranslationSettings = AiTranslationRoute;
            }
            translateService.UpdateTranslateSetting(model);

        }

        /// <summary>
        /// Runs on a change to any of the six proxy fields and writes all six in both branches. It
        /// inserts when no record exists for the user and "globel", and updates otherwise.
        /// </summary>
        [PropertyChanged(nameof(UseProxy))]
        [PropertyChanged(nameof(ProxyProtocol))]
        [PropertyChanged(nameof(Host))]
        [PropertyChanged(nameof(Port))]
        [PropertyChanged(nameof(UserName))]
        [PropertyChanged(nameof(Password))]
        internal async void SaveChangedPoxy(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {

            string userId = CurrentUserUtil.Instance.CurrentUser.userId;
            var proxyModel = systemProxyService.GetSystemProxy(userId, "globel");
            if (proxyModel == null)
            {
                proxyModel = new SystemProxyModel();
                proxyModel.UserId = userId;
                proxyModel.AppID = "globel";
                proxyModel.UseProxy = UseProxy;
                proxyModel.ProxyProtocol = ProxyProtocol;
                proxyModel.Host = Host;
                proxyModel.Port = Port;
                proxyModel.UserName = UserName;
                proxyModel.Password = Password;
                systemProxyService.AddSystemProxy(proxyModel);
            }
            else
            {

                proxyModel.UserId = userId;
                proxyModel.UseProxy = UseProxy;
                proxyModel.AppID = "globel";
                proxyModel.ProxyProtocol = ProxyProtocol;
                proxyModel.Host = Host;
                proxyModel.Port = Port;
                proxyModel.UserName = UserName;
                proxyModel.Password = Password;
                systemProxyService.UpdateSystemProxy(proxyModel);
            }
        }

        /// <summary>
        /// Returns the version of the newest release the update manager finds, falling back to
        /// "1.2.6" when no release is found or any part of the chain is null. A
        /// NotInstalledException also gives "1.2.6"; other exceptions reach the awaiting caller.
        /// </summary>
        public async Task<string> getVersion()
        {
            try
            {
                var mgr = Globals.CreateUpdateManager();

                var newVersion = await mgr.CheckForUpdatesAsync();

                return newVersion?.TargetFullRelease?.Version?.ToString() ?? "1.2.6";
            }
            catch (NotInstalledException)
            {
                // 当前是开发/Velopack 启动，返回默认版本
                return "1.2.6";
            }
        }



        /// <summary>
        /// An ID counts as known when the chat list service has a chat with it. CleanInvalidFolders
        /// uses this to choose between trimming a folder and deleting it whole.
        /// </summary>
        public bool IsIdInDatabase(string id)
        {
            return chatListService.ExistsChat(id);
        }

        // 从 localStorage 获取所有文件夹（ID）
        public string[] GetAllFolderIdsFromLocalStorage(string localStoragePath)
        {
            // Returns only the last path segment of each subfolder, so "<root>/LocalStorage/abc"
            // yields "abc". A missing or unreadable path is logged and gives an empty array, and
            // callers then do nothing.
            try
            {
                // 获取所有子文件夹，并提取文件夹名（即 ID）
                return Directory.GetDirectories(localStoragePath)
                    .Select(dir => Path.GetFileName(dir))
                    .ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving folders from localStorage: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        // 删除缓存文件夹
        public void DeleteCacheFiles(string folderPath)
        {

            // Deletes only the subfolders named in cacheDirs, recursively, and leaves any other
            // content. A missing folder is a no-op, and a failure on one subfolder is logged while
            // the loop moves on.
            if (!Directory.Exists(folderPath))
                return;

            foreach (var dir in cacheDirs)
            {
                var path = Path.Combine(folderPath, dir);
                if (Directory.Exists(path))
                {
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting cache files in {folderPath}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// For each ID folder, a known chat keeps its folder but loses the cacheDirs subfolders,
        /// while a folder with no matching chat is deleted whole. Errors on one folder are logged
        /// and do not stop the loop.
        /// </summary>
        public void CleanInvalidFolders(string localStoragePath)
        {
            // 1. 获取 localStorage 中的所有文件夹 ID
            var folderIds = GetAllFolderIdsFromLocalStorage(localStoragePath);

            // 2. 检查每个文件夹的 ID 是否存在于数据库
            foreach (var folderId in folderIds)
            {
                if (IsIdInDatabase(folderId))
                {
                    string folderPath = Path.Combine(localStoragePath, folderId);
                    DeleteCacheFiles(folderPath);
                }
                else
                {
                    // 如果 ID 不存在于数据库，则删除整个文件夹
                    string folderPath = Path.Combine(localStoragePath, folderId);

                    try
                    {
                        Directory.Delete(folderPath, true); // 删除文件夹及其内容
                        Console.WriteLine($"Successfully deleted folder: {folderPath}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting folder {folderId}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Empties the update folder but keeps the folder itself, deletes update.zip, then prunes
        /// LocalStorage. Exceptions from the file and folder deletes in the first two steps are not
        /// caught and end the method; the LocalStorage step logs its own errors. Returns true
        /// whenever it reaches the end.
        /// </summary>
        public bool ClearTempFilesInRoaming()
        {
            string tempFolderPath = Path.Combine(AppBuilder.Root, "update");
            // 清空临时文件夹

            if (Directory.Exists(tempFolderPath))
            {
                DirectoryInfo di = new DirectoryInfo(tempFolderPath);
                // 删除文件夹中的所有文件
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                // 删除文件夹中的所有子文件夹
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true); // 递归删除
                }
            }

            string tempFilePath = Path.Combine(AppBuilder.Root, "update.zip");
            // 删除更新压缩包

            if (File.Exists(tempFilePath))
            {

                File.Delete(tempFilePath);

            }

            string localStoragePath = Path.Combine(AppBuilder.Root, "LocalStorage");
            CleanInvalidFolders(localStoragePath);

            return true;
        }

        /// <summary>
        /// Sums GetCacheSize over all ID folders on a thread-pool task and sets totalCount from
        /// that task. For example, 3 MB plus 700 KB of cache is 3_862_528 bytes, which FormatSize
        /// shows as "3 MB".
        /// </summary>
        public void RefreshCacheSize()
        {
            Task.Run(() =>
            {
                string localStorage = Path.Combine(AppBuilder.Root, "LocalStorage");
                string[] folderIds = GetAllFolderIdsFromLocalStorage(localStorage);

                long total = 0;
                foreach (var folderId in folderIds)
                {
                    string folderPath = Path.Combine(localStorage, folderId);

                    // A folder listed a moment ago may be gone by now, so it is skipped rather
                    // than measured.
                    if (!Directory.Exists(folderPath))
                        continue;

                    long cacheSize = GetCacheSize(folderPath);
                    total += cacheSize;
                }
                totalCount = FormatSize(total);
            });
        }

        // 获取缓存总大小
        public long GetCacheSize(string parentFolder)
        {
            // 如果父文件夹不存在，返回0缓存大小
            if (!Directory.Exists(parentFolder))
                return 0;

            // 初始化总缓存大小
            long total = 0;

            // 遍历缓存目录，累加计算缓存总大小
            foreach (var dir in cacheDirs)
            {
                // 获取完整的目录路径
                var path = Path.Combine(parentFolder, dir);

                // 如果目录存在，计算并累加目录大小
                if (Directory.Exists(path))
                {
                    // Only cacheDirs subfolders are counted, so other data in the ID folder is not
                    // part of the reported size.
                    total += GetDirectorySize(path);
                }
            }

            // 返回总缓存大小
            return total;
        }

        // 递归计算文件夹大小（包括子文件夹）
        private long GetDirectorySize(string path)
        {
            // 初始化目录大小为0
            long size = 0;

            // Lists every file in the whole subtree in one call. If that listing throws, the
            // folder counts as 0 even if some files were readable, while a single unreadable file
            // is only skipped.
            try
            {
                // 获取当前目录下所有文件，并遍历每个文件
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // 获取文件信息，累加文件大小到总大小
                        size += new FileInfo(file).Length;
                    }
                    catch
                    {
                        // 忽略无法访问或读取的文件
                    }
                }
            }
            catch
            {
                // 忽略无法访问或读取的目录
            }

            // 返回目录的总大小
            return size;
        }

        // 格式化文件大小为合适的单位
        public static string FormatSize(long bytes)
        {
            // Thresholds are powers of 1024 and integer division truncates. So 1_610_612_736 bytes
            // (1.5 GB) shows as "1 GB", and 1_023 bytes shows as "1023 Bytes".
            if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824} GB";
            if (bytes >= 1_048_576) return $"{bytes / 1_048_576} MB";
            if (bytes >= 1_024) return $"{bytes / 1024} KB";
            return $"{bytes} Bytes";
        }



       

        /// <summary>
        /// Resolves this host's own name and keeps the first IPv4 address in the returned list,
        /// skipping IPv6 entries. Any resolution error is swallowed and leaves localIP unchanged.
        /// </summary>
        public async void GetLocalIP()
        {
            try
            {
                var hostEntry = await Dns.GetHostEntryAsync(Dns.GetHostName());

                // 取得第一个 IPv4 地址
                foreach (var ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        localIP = ip.ToString();
                        break;
                    }

                }
            }
            catch
            {
                
            }
         
        }

        /// <summary>
        /// Sends one GET through the given handler to a public IP echo service, or to the URL in
        /// TRANSAPP_IPIFY_URL when that variable is set, and returns the body text as it is.
        /// Disposing this HttpClient also disposes the handler by default, so the handler cannot be
        /// reused after the call.
        /// </summary>
        public async Task<string> GetPublicIPAsync(HttpClientHandler handler)
        {
            using HttpClient client = new HttpClient(handler);

            // 调用公共 IP 查询服务
            string url = Environment.GetEnvironmentVariable("TRANSAPP_IPIFY_URL") ?? "https://api.ipify.org";

            HttpResponseMessage response = await client.GetAsync(url);
            // A non-success status throws HttpRequestException, which TestPoxy turns into its
            // error message.
            response.EnsureSuccessStatusCode();

            string ip = await response.Content.ReadAsStringAsync();

            return ip;
        }
        /// <summary>
        /// Names of the subfolders inside each LocalStorage ID folder that count as disposable
        /// cache. Both the size count and the cleanup use only this list, matched by exact name.
        /// </summary>
        static string[] cacheDirs = new[]
        {
            "AutofillStrikeDatabase","blob_storage","BudgetDatabase","chrome_cart_db","Download Service",
            "Extension Rules","Extension Scripts","Extension State", "Feature Engagement Tracker",
            "GCM Store","JumpListIconsMostVisited","JumpListIconsRecentClosed","Local Extension Settings",
            "Network","parcel_tracking_db","PersistentOriginTrials","Safe Browsing Network","Segmentation Platform",
            "Service Worker","Shared Dictionary","shared_proto_db","VideoDecodeStats"
        };
    }
}
