/*
 * Loads translation tables from embedded JSON files into one static dictionary, grouped by
 * category, and uses them to translate UI text. Text is translated either on demand through L or
 * by walking a control tree after a window opens. LoadAllLanguagesAsync must finish first; until
 * then every lookup finds no category and returns its input unchanged. Each JSON file maps
 * category, then Chinese key, to one translation, and entries for the same key from different
 * files merge into one LanguageGroup. A lookup accepts text in any of the four stored languages
 * and returns it in Globals.Instance.GlobalCultureName, so walking a tree again can switch from
 * one translated language to another.
 */
using CPF;
using CPF.Controls;
using CPF.Styling;
using System;
using System.Collections.Generic; 
using System.Text.Json; 
using System.Threading.Tasks;
using TransApp; 



 /// <summary>
    /// 简单易用的多语言（Localization/Globalization）转换扩展  2026.3.2
    /// </summary>
    public static class T
    {
        /// <summary>
        /// 触发翻译控件（must in OnOpened 方法）
        /// </summary>
        public static async Task InitCultureOnLoaded(this UIElement window)
        {
            // The category is the runtime class name, not the element's Name, so a window class
            // MainWindow reads the "MainWindow" section of the JSON.
            var viewTypeName = window.GetType().Name;

            // Nothing is awaited, so the whole tree walk finishes inside this call.
            UpdateControlsLanguage(viewTypeName, window);
        }


        /// <summary>
        /// Shared by loading, L and the tree walk, and never cleared. Loading twice reuses the
        /// existing groups and overwrites their translations rather than adding duplicates.
        /// </summary>
        private static LanguageDictionary _dicts = new LanguageDictionary();


        /// <summary>
        /// 读取 resource 文件中的语言json
        /// </summary>
        /// <returns></returns>
        public static async Task LoadAllLanguagesAsync()
        {
            // Chinese has no file of its own; it comes from the JSON keys in each of these files.
            var languages = new[] { "en-US", "es-ES", "ja-JP" };

            foreach (var lang in languages)
            {
                // Any exception, such as a missing resource, invalid JSON or a non-string value,
                // silently abandons the rest of that file only. Entries already merged from it
                // stay in the dictionary.
                try
                {
                    string jsonText = await ResourceManager.GetText($"res://TransApp/Resources/i18n/{lang}.json", true);

                    using var doc = JsonDocument.Parse(jsonText);

                   // The document is disposed when this iteration ends, so the parser copies every
                   // string it needs into the groups.
                   ParseLanguageJson(doc.RootElement, lang);
                }
                catch { }
            }
        }
 


        /// <summary>
        /// 扁平化解析器
        /// </summary>
        private static void ParseLanguageJson(JsonElement root, string currentLang)
        {
            // Top-level property names become categories; a value that is not an object is skipped
            // below.
            foreach (var categoryProp in root.EnumerateObject())
            {
                string category = categoryProp.Name;
                JsonElement categoryElement = categoryProp.Value;

                if (categoryElement.ValueKind == JsonValueKind.Object)
                {
                    // 获取该分类下的列表
                    var group = _dicts.GetOrCreateLanguageGroup(category);

                    // 遍历中文键值对
                    foreach (var prop in categoryElement.EnumerateObject())
                    {
                        string chineseKey = prop.Name;
                        // A JSON null becomes an empty string, and lookup treats an empty
                        // translation as missing.
                        string translation = prop.Value.GetString() ?? string.Empty;

                        // 在组里寻找是否已有这个中文键对应的对象
                        LanguageGroup? targetGroupObj = null;
                        // The search is linear and compares exactly, while lookups later ignore
                        // case.
                        foreach (var item in group)
                        {
                            if (chineseKey == item.Chinese)
                            {
                                targetGroupObj = item;
                                break;
                            }
                        }

                        // 如果没有找到，就新建一个
                        if (targetGroupObj == null)
                        {
                            targetGroupObj = new LanguageGroup { Chinese = chineseKey };
                            group.Add(targetGroupObj);
                        }

                        // 将当前文件的语言赋值给对应属性
                        switch (currentLang)
                        {
                            // A later file or a repeated key overwrites the value stored for the
                            // same Chinese key.
                            case "en-US":
                                targetGroupObj.English = translation;
                                break;
                            case "ja-JP":
                                targetGroupObj.Japanese = translation;
                                break;
                            case "es-ES":
                                targetGroupObj.Spanish = translation;  
                                break;
                        }
                    }
                }
            }
        }




        /// <summary>
        /// 翻译  2026.3.2
        /// </summary>
        public static string L(this UIElement window, string key)
        {
            // For example, this.L("保存") called in a class SettingsView searches only the
            // "SettingsView" category.
            string winTypeName = window.GetType().Name;

            // The key comes back unchanged when the category is missing, no group matches, or the
            // matching translation is empty.
            return _dicts.GetTranslation(winTypeName, key, Globals.Instance.GlobalCultureName) ?? key;
        }



        /// <summary>
        /// 翻译  2026.3.2
        /// </summary>
        public static string L(string category, string sourceText)
        {
            //根据 category 名字查找翻译字典
            return _dicts.GetTranslation(category, sourceText, Globals.Instance.GlobalCultureName) ?? sourceText;
        }

 

        /// <summary>
        /// 控件 語言轉換（T.cs）  2026.3.2
        /// </summary>
        /// <param name="parent"></param>
        private static void UpdateControlsLanguage(string winTypeName, UIElement parent)
        {
            // 处理窗口标题
            if (parent is Window win)
            {
                win.Title = L(winTypeName, win.Title);
            }

            // Each child is both translated and recursed into below, so the whole subtree is
            // visited.
            foreach (var child in parent.GetChildren())
            {
                // ================== 1. 控件文本替换逻辑 ==================
                switch (child)
                {
                    // The first matching case wins. Tooltips and contents pass through ToString,
                    // so non-string content is replaced by its translated text.
                    case Border border when border.ToolTip != null:
                        border.ToolTip = L(winTypeName, border.ToolTip.ToString()); break;
                    case TextBlock textBlock:
                        textBlock.Text = L(winTypeName, textBlock.Text); break;
                    case Button button:
                        if (button.ToolTip != null) button.ToolTip = L(winTypeName, button.ToolTip.ToString());
                        if (button.Content != null) button.Content = L(winTypeName, button.Content.ToString()); break;
                    case Panel panel when panel.ToolTip != null:
                        panel.ToolTip = L(winTypeName, panel.ToolTip.ToString()); break;
                    case RadioButton radioButton when radioButton.Content != null:
                        radioButton.Content = L(winTypeName, radioButton.Content.ToString()); break;
                    case TabControl tabControl:
                        // Only string headers are translated, which leaves custom header elements
                        // as they are.
                        foreach (TabItem item in tabControl.Items)
                            if (item.Header != null && item.Header is string)
                                item.Header = L(winTypeName, item.Header.ToString());
                        break;
                    case DataGrid grid:
                        foreach (DataGridColumn column in grid.Columns)
                            if (column.Header != null && column.Header is string)
                                column.Header = L(winTypeName, column.Header.ToString());
                        break;
                }

                // ================== 2. 递归进入下一层的逻辑 ==================

                // 只有这种情况才用子类自己的 Name 寻找对应的翻译分类
                if (_dicts.ContainsCategory(child.GetType().Name))
                {
                    // A child whose own type has a JSON section switches itself and its subtree to
                    // that section. This holds even for a category that loaded with no entries.
                    UpdateControlsLanguage(child.GetType().Name, child);
                }
                else
                {
                    // 使用父窗口传递下来的   只有这种情况才往子级传递同分类
                    UpdateControlsLanguage(winTypeName, child);

                }
            }
        }


        #region Dict/Group 资料结构  2026-0302 

        /// <summary>
        /// 一个语言组（一个中文 + 多个译文
        /// </summary>
        private class LanguageGroup
        {
            /// <summary>
            /// Set from the JSON key; the other three stay empty until their language file supplies
            /// a value.
            /// </summary>
            public string Chinese { get; set; } = string.Empty;
            public string English { get; set; } = string.Empty;
            public string Japanese { get; set; } = string.Empty;
            public string Spanish { get; set; } = string.Empty;

            /// <summary>
            /// 根据源文本判断它是哪种语言，然后翻译成目标语言
            /// </summary>
            public string? GetTranslation(string sourceText, string targetLanguage)
            {
                // 1. 先判断源文本是哪种语言
                string? sourceLanguage = null;

                // The group matches if any of its four texts equals the source text, ignoring
                // case. Empty fields match only an empty source text.
                if (Chinese.Equals(sourceText, StringComparison.OrdinalIgnoreCase))
                    sourceLanguage = "zh-CN";
                else if (English.Equals(sourceText, StringComparison.OrdinalIgnoreCase))
                    sourceLanguage = "en-US";
                else if (Japanese.Equals(sourceText, StringComparison.OrdinalIgnoreCase))
                    sourceLanguage = "ja-JP";
                else if (Spanish.Equals(sourceText, StringComparison.OrdinalIgnoreCase))
                    sourceLanguage = "es-ES";

                // 如果在这个组里找不到原文，说明这个组不对
                if (sourceLanguage == null)
                    return null;

                // 2. 根据源语言和目标语言，返回对应的文本
                string? result = targetLanguage switch
                {
                    "zh-CN" => Chinese,
                    "en-US" => English,
                    "ja-JP" => Japanese,
                    "es-ES" => Spanish,
                    _ => null
                };
                // An empty stored translation or an unknown target culture gives null. For
                // example, target "ja-JP" with no Japanese entry returns null, so the caller tries
                // later groups.
                return string.IsNullOrEmpty(result) ? null : result;
            }
        }

        /// <summary>
        /// 字典管理器
        /// </summary>
        private class LanguageDictionary
        {
            // 按类型名 -> 该类型的翻译组列表
            private readonly Dictionary<string, List<LanguageGroup>> _categories = new Dictionary<string, List<LanguageGroup>>();

            /// <summary>
            /// 获取或创建某类型的翻译组列表
            /// </summary>
            public List<LanguageGroup> GetOrCreateLanguageGroup(string category)
            {
                // Categories are created on demand, so even an empty JSON object still makes
                // ContainsCategory return true.
                if (!_categories.TryGetValue(category, out var group))
                {
                    group = new List<LanguageGroup>();
                    _categories[category] = group;
                }
                return group;
            }

            /// <summary>
            /// 获取翻译
            /// </summary>
            /// <param name="category">类型名</param>
            /// <param name="sourceText">原文（任意语言）</param>
            /// <param name="targetLanguage">目标语言</param>
            public string? GetTranslation(string category, string sourceText, string targetLanguage)
            {
                // 1. 没这个类型 → 返回 null（上层会处理）
                if (!_categories.TryGetValue(category, out var groups))
                    return null;

                // 2. 在这个类型的所有翻译组中查找
                foreach (var group in groups)
                {
                    // 判断这个组里是否有这个原文
                    var translation = group.GetTranslation(sourceText, targetLanguage);
                    // The first group in load order wins. If two Chinese keys share the same
                    // English text, the earlier group decides the result.
                    if (translation != null)
                        return translation;
                }

                // 3. 没找到
                return null;
            }

            /// <summary>
            /// 获取某类型是否有翻译
            /// </summary>
            public bool ContainsCategory(string category) => _categories.ContainsKey(category);
        }


        #endregion


    }  
