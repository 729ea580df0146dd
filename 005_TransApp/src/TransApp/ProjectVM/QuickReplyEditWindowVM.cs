/*
 * Backs the window that creates or edits one quick reply. The constructor copies an existing
 * QuickReplyModel into bindable properties, or fills defaults when it is null. TrySubmitAsync
 * rebuilds a model from the edited values and hands it to UserCenterVM.SaveQuickReplyAsync, whose
 * result it returns.
 */
using System;
using System.Threading.Tasks;
using CPF;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;

namespace TransApp.ViewModel
{
    internal class QuickReplyEditWindowVM : CpfObject
    {
        private readonly UserCenterVM _userCenterVm;

        public QuickReplyEditWindowVM(UserCenterVM userCenterVm, QuickReplyModel? quickReply)
        {
            _userCenterVm = userCenterVm ?? throw new ArgumentNullException(nameof(userCenterVm));

            // A null reply yields Id 0, CreatedAt now, empty strings, ReplyType text and IsPublic
            // true; ReplyType also falls back to text when an existing type is blank or
            // whitespace.
            Id = quickReply?.id ?? 0;
            CreatedAt = quickReply?.created_at ?? DateTime.Now;
            Image = quickReply?.image ?? string.Empty;
            Name = quickReply?.name ?? string.Empty;
            Label = quickReply?.label ?? string.Empty;
            ReplyType = string.IsNullOrWhiteSpace(quickReply?.type) ? "text" : quickReply!.type!;
            Content = quickReply?.content ?? string.Empty;
            IsPublic = quickReply?.is_public ?? true;
        }

        public int Id
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public DateTime CreatedAt
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public string Image
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Name
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Label
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string ReplyType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Content
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public bool IsPublic
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public async Task<bool> TrySubmitAsync()
        {
            // Every field, including Id and CreatedAt, comes from the properties, so an edited
            // reply keeps its original id and creation time.
            var quickReply = new QuickReplyModel
            {
                id = Id,
                created_at = CreatedAt,
                name = Name,
                label = Label,
                type = ReplyType,
                content = Content,
                image = Image,
                is_public = IsPublic
            };

            return await _userCenterVm.SaveQuickReplyAsync(quickReply);
        }
    }
}
