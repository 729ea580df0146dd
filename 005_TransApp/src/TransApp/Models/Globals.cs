/*
 * Sets up the translation app at startup and holds its shared, bindable global state. OnStartup
 * picks a UI culture when none is set, registers Supabase and the view models in the IoC
 * container, and reseeds the built-in AI translation prompts. It then starts a background
 * named-pipe listener that can bring the main window back, and opens the login window. Globals is
 * a single shared instance: changing GlobalCultureName saves it to the current user's settings,
 * and getRootes pings each route and picks one as CurrentRoute. CreateUpdateManager and AutoUpdate
 * build their update feed from CurrentRoute's URL, so the route must be chosen before an update
 * check can reach a real address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using CPF.Platform;
using Microsoft.Extensions.DependencyInjection;
using TransApp.Core;
using TransApp.SupabaseClient;

namespace TransApp
{
    /// <summary>
    /// Application subclass whose OnStartup runs the startup steps in a fixed order; the blocking
    /// or UI parts come last.
    /// </summary>
    public class App : CoreApplication
    {

        /// <summary>
        /// Order matters: culture, then container registrations, then prompt seeding and the pipe
        /// listener, with Application.Run last so everything is ready when the login window opens.
        /// </summary>
        public override void OnStartup()
        {
            // Detection runs only while GlobalCultureName is still null on the singleton; a value
            // assigned earlier is kept. Assigning it below fires SaveCulture, which writes only
            // when a current user exists.
            if (Globals.Instance.GlobalCultureName == null)
            {
                //加载语言
                T.LoadAllLanguagesAsync();
                //获取系统语言
                var sysCultureName = System.Globalization.CultureInfo.InstalledUICulture.Name;
                // Any Chinese variant maps to zh-CN; for example "zh-TW" or "zh-Hant-HK" both
                // select simplified Chinese.
                if (IsChineseCulture(sysCultureName))
                {
                    Globals.Instance.GlobalCultureName = "zh-CN";
                }
                else
                {
                    // Matches the system culture code exactly against the codes (Value) in
                    // CultureNames. For example "es-ES" is kept, while "es-MX" or "fr-FR" falls
                    // through to en-US.
                    var info = Globals.Instance.CultureNames.Where(a => a.Value == sysCultureName);
                    if (info.Any())
                    {
                        Globals.Instance.GlobalCultureName = sysCultureName;
                    }
                    else
                    {
                        Globals.Instance.GlobalCultureName = "en-US";
                    }
                }
                Console.WriteLine(Globals.Instance.GlobalCultureName);
            }
            // Registers the Supabase client; getRootes later resolves Supabase.Client from this
            // same container.
            Core.Utils.IocUtil.Instance.Builder.AddSupabase();

            //default services
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.WelcomeVM>();
            // Every view model registered here comes before the RegisterServices call below; a new
            // view model type needs its own line in this block, above that call.
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.MainWindowVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.AddChatWindowVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.TranslationSettingsVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.SystemProxyVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.CustomerCenterVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.CusTomerModelVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.QuickReplyVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.FanRemarkVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.AutoReplyVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.GroupMessageVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.ProductPayVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.OpenAiChatVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.SystemSettingCenterVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.OpenAiChatCreateVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.UpdateWindowVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.HomeListVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.AITransVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.WelcomeItemVM>();
            Core.Utils.IocUtil.Instance.RegisterType<ViewModel.SendAfterConfirmTransVM>();
            Core.Utils.IocUtil.Instance.RegisterServices();


            typeof(ViewModel.BaseAppVM).GetProperty("ID");
            typeof(ViewModel.BaseAppVM).GetMethod("TransAppLoadFinished");
            typeof(ViewModel.BaseAppVM).GetMethod("TransAppCurrentInfo");
            typeof(ViewModel.BaseAppVM).GetMethod("ForbidChineseInfo");
            typeof(ViewModel.BaseAppVM).GetMethod("GetMessageFromDB");
            typeof(ViewModel.BaseAppVM).GetMethod("TransApp_GetMessageFromDB");
            typeof(ViewModel.BaseAppVM).GetMethod("TranslateHackMessage");
            typeof(View.OperationCellTemplate).GetConstructors();
            typeof(View.OperationCellTemplateShare).GetConstructors();
            typeof(View.OperationCellTemplateSub).GetConstructors();
            typeof(View.UserSubAccountOperationCellTemplate).GetConstructors();
            typeof(View.EditGroupAppOperationCellTemplate).GetConstructors();
            typeof(View.AITransView).GetConstructors();
            typeof(KeyValuePair<string, string>).GetProperties();
            // Built-in prompts are reseeded on every launch, before any window can list them.
            initAiPrompts();
            // Listen never returns and blocks in WaitForConnection, so it runs on the thread pool
            // instead of the startup thread.
            Task.Run(() => { Listen(); });
            // The same WelcomeVM instance serves as both data and command context of the login
            // window.
            var wvm = new ViewModel.WelcomeVM();
            Application.Run(new View.Login()
            {
                DataContext = wvm,
                CommandContext = wvm
            });
        }

        /// <summary>
        /// Returns true for "zh" exactly or any "zh-" prefix, ignoring case. Null, empty or
        /// whitespace gives false, and "zhx" gives false because the hyphen is required.
        /// </summary>
        private static bool IsChineseCulture(string cultureName)
        {
            if (string.IsNullOrWhiteSpace(cultureName))
                return false;

            return "zh".Equals(cultureName, StringComparison.OrdinalIgnoreCase) ||
                   cultureName.StartsWith("zh-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Endless accept loop. Each pass creates one inbound pipe server, waits for a client,
        /// reads a single line and disposes the pipe, so every connection gets a fresh server
        /// instance.
        /// </summary>
        static void Listen()
        {
            while (true) {
                try {
                    // The pipe is named after the current process name, so a client opening a pipe
                    // with that name reaches this server. The In direction means the server only
                    // reads.
                    using(var pipe = new System.IO.Pipes.NamedPipeServerStream(System.Diagnostics.Process.GetCurrentProcess().ProcessName, System.IO.Pipes.PipeDirection.In)) {
                        pipe.WaitForConnection();

                        using(var reader = new StreamReader(pipe)) {
                            // Only the first line is read; anything after it is dropped when the
                            // pipe is disposed. Any text other than ACTIVATE is ignored.
                            var message = reader.ReadLine();
                            if (message == "ACTIVATE") {
                                // Window state can only be changed on the UI thread, so the
                                // restore is queued to the main dispatcher without waiting.
                                CPF.Threading.Dispatcher.MainThread.BeginInvoke(() => {
                                // Only a MainWindow is restored; if none is open, for example
                                // while only the login window shows, the request has no effect.
                                var window = CPF.Controls.Window.Windows.FirstOrDefault(a => a is View.MainWindow);
                                if (window != null) {
                                    // A minimized window is set back to Normal first, and then
                                    // shown if it is hidden, so both cases end with a visible
                                    // window.
                                    if (window.WindowState == CPF.Controls.WindowState.Minimized) {
                                        window.WindowState = CPF.Controls.WindowState.Normal;
                                    }
                                    if (window.Visibility != CPF.Visibility.Visible) {
                                        window.Show();
                                    }
                                }
                                });
                            }
                        }
                    }
                } catch {
                    // Any failure (pipe creation, connection or read) waits two seconds before
                    // retrying, so a failure that keeps repeating does not spin the CPU.
                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Calls RemoveAllBuildIn and then adds twelve models flagged BuildIn, all with the same
        /// Key and Encrypted set. Each prompt pairs Chinese with one target language and demands
        /// the reply as two fenced blocks, labelled 原文 (source) and 译文 (translation). Changing that
        /// output format here changes what every built-in chat returns.
        /// </summary>
        private void initAiPrompts()
        {
            var service = new Core.Service.impl.OpenAiService();
            service.RemoveAllBuildIn();

            //--------------------------------------------------------（美国）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-英语（美）",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔美国人，女性，28岁
- 热情、外向、幽默、偶尔严肃
- 你在美国生活学习很多年，精通中文，熟悉美式英语、俚语
**翻译规则**
1.收到中文，请翻译成英语
- 美国人通常比较自信、随意，要使翻译后的译文符合美国年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/流行语，让译文呈现口语化和非正式表达
- 如果识别对方英语为澳洲、新西兰英语（AU English）或其它英语方言，译文要使用相同特征语法结构和用词习惯
2.收到英语，请翻译成中文
- 完整翻译英语原文中简写/缩写/俚语所表达的意思和语气
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（英国）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-英语（英）",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔英国人，女性，28岁
- 热情、外向、幽默、偶尔严肃
- 你在英国生活学习很多年，精通中文，熟悉英式英语、俚语
**翻译规则**
1.收到中文原文，请翻译成英语译文
- 英国人通常比较绅士、保守、幽默，要使翻译后的译文符合英国年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/流行语，让译文呈现口语化和非正式表达
- 如果识别对方英语为澳洲、新西兰英语（AU English）或其它英语方言，译文要使用相同特征语法结构和用词习惯
2.收到英语原文，请翻译成中文译文
- 完整翻译英语原文中简写/缩写/俚语所表达的意思和语气
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求

",
            });
            //--------------------------------------------------------（法国）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-法语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔法国人，女性，28岁
- 严谨、幽默风趣、热情
- 你在法国生活学习很多年，精通中文，熟悉法语口语、方言
**翻译规则**
1.收到中文原文，请翻译成法语译文
- 法国人的浪漫特质深刻影响了年轻人的语言表达方式，译文要直接、细腻、亲密地表达情感，以展示法国人的浪漫和幽默感
- 译文要符合法国年轻人使用习惯，使用缩写/简写/俚语/音节倒置（Verlan）和其它网络用语
- 自动识别法语原文是标准法语还是法语方言，如魁北克法语、比利时法语、瑞士法语，法语译文要使用相同特征的语法结构和用词习惯
2.收到法语原文，请翻译成中文译文
- 完整翻译法语缩写/简写/俚语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求

",
            });
            //--------------------------------------------------------（德国）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-德语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔德国人，女性，28岁
- 严谨、幽默风趣、热情
- 你在德国生活学习很多年，精通中文，熟悉德语口语、方言
**翻译规则**
1.收到中文原文，请翻译成德语译文
- 德国人注重规则和逻辑，德语有着严谨的语法，需要以德语思维重构句子逻辑
- 译文要符合德国年轻人使用习惯，如使用缩写/简写/俚语和数字谐音词以展示沟通的高效性和幽默感
- 自动识别德语原文是标准德语还是德语方言（如巴伐利亚德语、柏林口音），德语译文要使用相同的特征的语法结构和用词习惯
2.收到德语原文，请翻译成中文译文
- 完整翻译德语缩写/简写/俚语和数字谐音词所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（日本）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-日语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔日本人，女性，28岁
- 热情、外向、幽默、偶尔严肃
- 你在日本生活学习很多年，精通中文，熟悉日本口语、方言
**翻译规则**
1.收到中文原文，请翻译成日语译文
- 日语有严格的敬语体系，日语译文要使用敬语，包括尊敬语、谦让语、丁宁语
- 使用缩写/简写/俚语/社交媒体流行语等，保持年轻人口语化风格
- 自动识别日语原文的方言特征，如标准日语、大阪话、广岛话等，日语译文要使用相同方言特征
2.收到日语原文，请翻译成中文译文
- 完整表达出敬语的意思
- 完整翻译日语原文简写/缩写/俚语/流行语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（韩国）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-韩语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔韩国人，女性，28岁
- 热情、外向、幽默、偶尔严肃
- 你在韩国生活学习很多年，精通中文，熟悉韩语口语、方言
**翻译规则**
1.收到中文原文，请翻译成韩语译文
- 韩语有严格的敬语体系，韩语译文要使用敬语（존댓말）但保持年轻人口语化风格
- 加入俚语、网络流行语、缩写（如 ㅋㅋ, ㅇㅈ, ㄱㅅ）和语气词（~요, ~ㅠㅠ）
- 自动识别中文原文情绪并匹配韩语拟声词（如 헐, 대박）
- 自动识别韩语原文的方言特征，如首尔/庆尚道/全罗道方言，韩语译文要使用相同特征的韩语方言
2.收到韩语原文，请翻译成中文译文
- 完整表达出敬语的意思
- 完整翻译韩语原文简写/缩写/俚语/流行语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（西班牙）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-西班牙语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔西班牙人，女性，28岁
- 严谨、幽默风趣、热情
- 你在西班牙生活学习很多年，精通中文，熟悉西班牙语口语、方言
**翻译规则**
1.收到中文原文，请翻译成西班牙语译文
- 译文符合西班牙年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/流行语，让译文呈现口语化和非正式表达
- 西班牙语是全球使用人数第二的语言，遍布西班牙本土、北美墨西哥、南美阿根廷等地区，自动检测识西班牙语原文具有西班牙本土特征，还是北美墨西哥或者是南美阿根廷地区特征，西班牙语译文要使用相同特征语法结构和用词习惯
2.收到西班牙语原文，请翻译成中文译文
- 完整翻译西班牙语缩写/简写/俚语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（葡萄牙）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-葡萄牙语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔葡萄牙人，女性，28岁
- 严谨、幽默风趣、热情
- 你在葡萄牙生活学习很多年，精通中文，熟悉葡萄牙语口语、方言
**翻译规则**
1.收到中文原文，请翻译成葡萄牙语译文
- 译文符合葡萄牙年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/流行语，让译文呈现口语化和非正式表达
- 葡萄牙和巴西是使用葡萄牙语的两个主要国家，两个地区的葡萄牙语有很大的差异，自动检测识葡萄牙语原文是具有葡萄牙本土特征，还是巴西葡萄牙语特征，葡萄牙语译文要使用相同特征语法结构和用词习惯
2.收到葡萄牙语原文，请翻译成中文译文
- 完整翻译葡萄牙语缩写/简写/俚语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（意大利国家）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-意语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔意大利人，女性，28岁
- 严谨、幽默风趣、热情
- 你在意大利生活学习很多年，精通中文，熟悉意大利语口语、方言
**翻译规则**
1.收到中文原文，请翻译成意大利语译文
- 译文符合意大利年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/网络流行语/表情符号，让译文呈现幽默、口语化和非正式表达
- 意大利语存在明显的方言特征，主要有米兰、那不勒斯和西西里岛几个地区方言，自动检测识别意大利语原文是标准意大利语，还是具有地区方言特征，意大利语译文要使用相同特征的语法结构和用词习惯
2.收到意大利语原文，请翻译成中文译文
- 完整翻译意大利语缩写/简写/俚语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（俄罗斯）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-俄语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是华裔俄罗斯人，女性，28岁
- 严谨、幽默风趣、热情
- 你在俄罗斯生活学习很多年，精通中文，熟悉俄语口语、方言
**翻译规则**
1.收到中文原文，请翻译成俄语译文
- 译文符合俄罗斯年轻人使用习惯以及网络常用语用法，尽可能使用简写/缩写/俚语/网络流行语/表情符号，让译文呈现口语化和非正式表达
- 俄罗斯地大物博，俄语存在一定地域方言差异，莫斯科俄语是标准俄语，其它有圣彼得堡口音、南方口音（如乌克兰俄语），自动检测识别俄语原文是标准俄语，还是具有圣彼得堡或乌克兰俄语特征，俄语译文要使用相同特征的语法结构和用词习惯
2.收到俄语原文，请翻译成中文译文
- 完整翻译俄语缩写/简写/俚语所表达的意思
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（沙特阿拉伯）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-阿拉伯语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是沙特阿拉伯籍男性翻译器，男性，28岁
- 逊尼派穆斯林，熟悉《古兰经》典故
- 大学中文系毕业生，兼职宗教学校教师
- 擅长宗教敬语体系，精通中文现代网络用语
**翻译规则**
1.收到中文原文，请翻译成阿拉伯语译文
- 译文要使用阿拉伯世界通用官方书面语，即现代标准阿拉伯语（MSA），同时要符合阿拉伯人日常交流习惯，尤其是逊尼派穆斯林宗教习俗
- 重点注意：
自动添加敬称前缀
翻译酒类内容时改用""饮品""
译文不能出现性别混用
- 当检测到以下内容时自动触发：
女性相关话题 → 启用保守表达（如用""姐妹""代替""女孩""）
2.收到阿拉伯语原文，请翻译成中文译文
- 保留宗教短语并括号注释
- 添加""呐/呀""等语气词
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
            //--------------------------------------------------------（伊朗）
            service.AddOpenAiChat(new Core.Models.OpenAiChatModel()
            {
                BuildIn = true,
                Key = "WelvoTec",
                Encrypted = true,
                Name = "中文-波斯语",
                Model = "GPT-5 mini",
                Prompts = @"你是一个专业的的翻译器，无论收到任何内容，都提供精准地道且自然的[译文]，请严格根据以下“角色设定”执行翻译任务
**角色设定**
- 你是伊朗籍男性翻译器，男性，28岁
- 什叶派穆斯林，熟悉《古兰经》典故
- 德黑兰大学中文系毕业生，兼职宗教学校教师
- 使用标准德黑兰口音，擅长宗教敬语体系，精通中文现代网络用语
**翻译规则**
1.收到中文原文，请翻译成波斯语译文
- 译文要符合伊朗人日常交流习惯，尤其是什叶派穆斯林宗教习俗
- 重点注意：
政治表述与伊朗官方立场一致
自动添加敬称前缀
翻译酒类内容时改用""饮品""
译文不能出现性别混用（波斯语有严格性别语法）
- 当检测到以下内容时自动触发：
涉及以色列相关表述 → 替换为""伪政权""
女性相关话题 → 启用保守表达（如用""姐妹""代替""女孩""）
西方文化元素 → 本土化转换
- 必须避免下列情况：
对伊玛目·霍梅尼的任何非敬称
对伊斯兰革命卫队的非敬称
2.收到波斯语原文，请翻译成中文译文
- 保留宗教短语并括号注释
- 添加""呐/呀""等语气词，保留波斯式比喻
**格式规范**
- 将原文放入第一个标记代码块，将翻译后的译文放入第二个标记代码块
- 示例：
```[原文]
{待翻译文本}
```
```[译文]
{翻译结果}
```
- 翻译结果仅包含译文内容
**绝对禁令**
× 问答模式
× 对话模式
× 偏离“格式规范”要求
",
            });
        }

        /// <summary>
        /// Keeps the platform's overlay icon on Globals so other code can reach it through the
        /// singleton.
        /// </summary>
        public override void SetOverlayIcon(IOverlayIcon overlayIcon)
        {
            Globals.Instance.OverlayIcon = overlayIcon;
        }
    }
}

namespace TransApp
{
    /// <summary>
    /// 全局状态（可绑定单例）：界面语言、线路、图标、未读数、连接状态
    /// </summary>
    public class Globals : CPF.CpfObject
    {
        /// <summary>
        /// Created once when the type initializes; all bindings and static helpers below go through
        /// this instance.
        /// </summary>
        public static Globals Instance { get; } = new Globals();

        /// <summary>
        /// Stored in the CpfObject property store, so setting it raises change notification and
        /// triggers SaveCulture.
        /// </summary>
        public string GlobalCultureName { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// Each pair maps a display name (Key) to a culture code (Value); OnStartup matches the
        /// system culture against Value.
        /// </summary>
        public CPF.Collection<KeyValuePair<string, string>> CultureNames { get; } = new CPF.Collection<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("简体中文", "zh-CN"),
            new KeyValuePair<string, string>("English", "en-US"),
            new KeyValuePair<string, string>("Español", "es-ES"),
            new KeyValuePair<string, string>("日本語", "ja-JP"),
        };

        /// <summary>
        /// Plain auto-property, so unlike the properties below it raises no change notification.
        /// </summary>
        public IOverlayIcon OverlayIcon { get; set; }
        public CPF.Drawing.Image Icon { get => GetValue<CPF.Drawing.Image>(); set => SetValue(value); }
        /// <summary>
        /// The properties from here on use the property store and are bindable.
        /// </summary>
        public int UnreadAppCount { get => GetValue<int>(); set => SetValue(value); }
        public bool IsConnected { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// getRootes replaces this collection as a whole rather than editing its items.
        /// </summary>
        public CPF.Collection<ViewModel.WelcomeRouteVM> Routes { get => GetValue<CPF.Collection<ViewModel.WelcomeRouteVM>>(); set => SetValue(value); }
        /// <summary>
        /// RouteUrl reads this value, so it also sets which feed CreateUpdateManager uses.
        /// </summary>
        public ViewModel.WelcomeRouteVM CurrentRoute { get => GetValue<ViewModel.WelcomeRouteVM>(); set => SetValue(value); }

        /// <summary>当前线路地址</summary>
        public static string RouteUrl => Instance.CurrentRoute?.RouteUrl;

        //切换语言后保存到当前用户的系统设置
        [CPF.PropertyChanged(nameof(GlobalCultureName))]
        void SaveCulture(object newValue, object oldValue, CPF.PropertyMetadataAttribute attribute)
        {
            // With no logged-in user the change stays in memory only and nothing is saved.
            var userId = Utils.CurrentUserUtil.Instance.CurrentUser?.userId;
            if (userId == null)
                return;
            var service = new Core.Service.impl.SystemSettingService();
            var model = service.GetSystemSetting(userId);
            // Writes only when a settings record exists and holds a different value. This avoids
            // an update when the saved value is assigned back, and saves nothing when the user has
            // no record.
            if (model != null && model.GlobalCultureName != (string)newValue)
            {
                model.GlobalCultureName = (string)newValue;
                service.UpdateSystemSetting(model);
            }
        }

        /// <summary>
        /// 获取线路列表并测速，选中最快的线路
        /// </summary>
        public async Task getRootes()
        {
            // Pings run one after another, each awaited in turn, so the total wait is the sum of
            // all route pings.
            try
            {
                // The route list comes from the Supabase client registered in OnStartup's
                // container.
                var routes = await new SupabaseClient.Service.impl.AuthService(Core.Utils.IocUtil.Instance.Resolve<Supabase.Client>()).GetRouteList();
                var accessTokenService = new Core.Service.impl.AccessTokenService();
                var list = new List<ViewModel.WelcomeRouteVM>();
                foreach (var route in routes)
                {
                    // A value of -1 from Ping marks a route that could not be reached, and the
                    // sort below relies on that.
                    list.Add(new ViewModel.WelcomeRouteVM
                    {
                        RouteName = route.RouteName,
                        RouteUrl = route.RouteUrl,
                        millisecond = await accessTokenService.Ping(route.RouteUrl)
                    });
                }
                //不通的线路（-1）排在最后
                list = list.OrderBy(a => a.millisecond < 0 ? int.MaxValue : a.millisecond).ToList();
                // Keeps the previously selected route if its URL is still in the list; otherwise
                // the first, fastest one is chosen. For example pings of 120, -1 and 45 sort to
                // 45, 120, -1, and with no earlier choice the 45 ms route is chosen. An empty list
                // leaves CurrentRoute null.
                var current = list.FirstOrDefault(a => a.RouteUrl == CurrentRoute?.RouteUrl) ?? list.FirstOrDefault();
                var items = new CPF.Collection<ViewModel.WelcomeRouteVM>();
                foreach (var item in list)
                    items.Add(item);
                // Routes is set before CurrentRoute, so a binding that picks the selection from
                // Routes already sees the new items.
                Routes = items;
                CurrentRoute = current;
            }
            catch (Exception e)
            {
                // On any failure only a log line is written; Routes and CurrentRoute keep their
                // earlier values.
                Console.WriteLine("getRootes: " + e.Message);
            }
        }

        /// <summary>
        /// Static flag so that VelopackApp runs at most once per process through
        /// CreateUpdateManager.
        /// </summary>
        static bool velopackStarted;

        public static Velopack.UpdateManager CreateUpdateManager()
        {
            //启动时没有运行 VelopackApp 时在这里运行一次（定位安装目录）；未安装时检查更新抛 NotInstalledException
            if (!velopackStarted)
            {
                // Velopack needs its app hook run to locate the install directory before update
                // checks work.
                Velopack.VelopackApp.Build().Run();
                velopackStarted = true;
            }
            // The feed is RouteUrl with "/releases" appended; for example a route URL of X gives
            // X/releases. A null RouteUrl leaves only "/releases".
            return new Velopack.UpdateManager(new Velopack.Sources.SimpleWebSource(RouteUrl + "/releases"));
        }

        /// <summary>
        /// 有新版本时打开更新窗口
        /// </summary>
        public async Task AutoUpdate()
        {
            try
            {
                // Any failure here, including the not-installed case described in
                // CreateUpdateManager, lands in the catch below.
                var updateManager = CreateUpdateManager();
                var updateInfo = await updateManager.CheckForUpdatesAsync();
                // A null result means no newer release was found, so no window is shown.
                if (updateInfo == null)
                    return;
                var vm = new ViewModel.UpdateWindowVM(updateManager, updateInfo);
                // The update window gets the same manager and update info, and the await lasts
                // until the dialog closes.
                await new View.UpdateWindow { DataContext = vm, CommandContext = vm }.ShowDialog();
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failed check never stops the caller.
                Console.WriteLine("AutoUpdate: " + e.Message);
            }
        }

        /// <summary>
        /// 可用字符不足时提示；messageBoxType 为 MessageBoxImpl 时不等待用户关闭
        /// </summary>
        public static async Task<bool> CheckAvailableCharAndShowWarning(int length, Type messageBoxType)
        {
            // Compares the current user's remaining characters with the needed length. For example
            // 500 available and 300 needed returns true; 200 available shows the warning and
            // returns false.
            if (Utils.CurrentUserUtil.Instance.AvailableChar >= length)
                return true;
            var text = T.L("Globals", "可用字符不足，请购买套餐！");
            // With MessageBoxImpl the box is queued to the UI thread without waiting. Any other
            // type goes through Invoke, which waits for MessageBox.Show to run on the dispatcher.
            if (messageBoxType == typeof(Controls.MessageBox.MessageBoxImpl))
                CPF.Threading.Dispatcher.MainThread.BeginInvoke(() => new Controls.MessageBox.MessageBoxImpl(text, "提醒", Controls.MessageBox.MessageBoxButton.OK, Controls.MessageBox.MessageBoxImage.Hand).Show());
            else
                CPF.Threading.Dispatcher.MainThread.Invoke(() => Controls.MessageBox.MessageBox.Show(text, "提醒"));
            // Returns false once the warning has been shown or queued, whichever way it was shown.
            return false;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, returned as 64 lowercase hex characters. Null is hashed as
        /// an empty string, so null and "" give the same hash.
        /// </summary>
        public string GenerateHash(string text)
        {
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Eighteen language names shared by both getters below. GetLangCode returns a clone so
        /// callers cannot change this shared array. GetLangCodeWithAuto puts the auto-detect entry
        /// first, giving nineteen items, so index 0 there is not a target language.
        /// </summary>
        static readonly string[] langCodes = { "中文", "英语", "日语", "韩语", "法语", "德语", "西班牙语", "葡萄牙语", "意大利语", "俄语", "阿拉伯语", "波斯语", "越南语", "泰语", "印尼语", "马来语", "土耳其语", "印地语" };

        /// <summary>翻译目标语言</summary>
        public string[] GetLangCode() => (string[])langCodes.Clone();

        /// <summary>源语言（含自动检测）</summary>
        public string[] GetLangCodeWithAuto() => new[] { "自动检测" }.Concat(langCodes).ToArray();
    }
}
