/*
 * Holds one agent's fields as CPF observable properties and moves them between the form, the
 * IOpenAiService store and JSON files. Apply copies every field but ID into a stored model and
 * writes the resulting ID back. Import and export use file dialogs owned by the last open window
 * and carry only name, model, prompts and description.
 */
using CPF;
using CPF.Controls;
using LiteDB;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 智能体（AI 角色）的创建、编辑、导入与导出
    /// </summary>
    public class OpenAiChatCreateVM : CpfObject
    {
        private readonly IOpenAiService openAiService;

        /// <summary>
        /// The parameterless form wires in a new OpenAiService; the other accepts any
        /// IOpenAiService for Apply's lookup, add and update.
        /// </summary>
        public OpenAiChatCreateVM() : this(new OpenAiService()) { }

        public OpenAiChatCreateVM(IOpenAiService openAiService)
        {
            this.openAiService = openAiService;
        }

        public string ID { get => GetValue<string>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        public string Prompts { get => GetValue<string>(); set => SetValue(value); }
        public string Model { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>加密提示词的密码</summary>
        public string Key { get => GetValue<string>(); set => SetValue(value); }
        public bool Encrypted { get => GetValue<bool>(); set => SetValue(value); }
        public string Description { get => GetValue<string>(); set => SetValue(value); }
        public bool BuildIn { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>保存（新建或更新）</summary>
        public void Apply()
        {
            // An ID that matches no stored agent also gives null here, so the form is added as a
            // new agent.
            var model = string.IsNullOrEmpty(ID) ? null : openAiService.GetOpenAiChat(new ObjectId(ID));
            var isNew = model == null;
            // Only new models get the current user's id; with nobody signed in UserId stays null.
            model ??= new OpenAiChatModel { UserId = CurrentUserUtil.Instance.CurrentUser?.userId };
            model.Name = Name;
            model.Prompts = Prompts;
            model.Model = Model;
            model.Key = Key;
            model.Encrypted = Encrypted;
            model.Description = Description;
            model.BuildIn = BuildIn;
            if (isNew)
                openAiService.AddOpenAiChat(model);
            else
                openAiService.UpdateOpenAiChat(model);
            // Writing the stored ID back makes a second Apply update this record instead of adding
            // a duplicate.
            ID = model.GetID();
        }

        /// <summary>
        /// Key, Encrypted, BuildIn and ID are absent here, so they never enter or leave through
        /// import and export.
        /// </summary>
        class AgentFile
        {
            public string Name { get; set; }
            public string Model { get; set; }
            public string Prompts { get; set; }
            public string Description { get; set; }
        }

        /// <summary>从 json 文件读入名称、模型、提示词与说明</summary>
        public async void import()
        {
            var dialog = new OpenFileDialog { Title = "导入智能体", AllowMultiple = false };
            dialog.Filters.Add(new FileDialogFilter { Name = "json", Extensions = "json" });
            var paths = await dialog.ShowAsync(Window.Windows.LastOrDefault());
            if (paths == null || paths.Length == 0)
                return;
            AgentFile agent;
            try
            {
                // Only the first chosen path is read; an unreadable file or bad JSON ends the
                // import with the fields unchanged.
                agent = JsonConvert.DeserializeObject<AgentFile>(File.ReadAllText(paths[0]));
            }
            catch (System.Exception)
            {
                return;
            }
            if (agent == null)
                return;
            Name = agent.Name;
            Model = agent.Model;
            Prompts = agent.Prompts;
            Description = agent.Description;
            // ID is left as it was, so Apply after import still updates the agent already loaded.
            Encrypted = false;
            BuildIn = false;
        }

        /// <summary>导出为 json 文件（加密的提示词不导出）</summary>
        public async void export()
        {
            var dialog = new SaveFileDialog { Title = "导出智能体", InitialFileName = (Name ?? "agent") + ".json" };
            dialog.Filters.Add(new FileDialogFilter { Name = "json", Extensions = "json" });
            var path = await dialog.ShowAsync(Window.Windows.LastOrDefault());
            if (string.IsNullOrEmpty(path))
                return;
            // When Encrypted is set, Prompts is written as null, so the file holds no prompt text.
            File.WriteAllText(path, JsonConvert.SerializeObject(new AgentFile { Name = Name, Model = Model, Prompts = Encrypted ? null : Prompts, Description = Description }, Formatting.Indented));
        }
    }
}
