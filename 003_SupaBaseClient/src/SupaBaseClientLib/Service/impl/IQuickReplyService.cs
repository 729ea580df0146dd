/*
 * Declares the quick-reply store: lists filtered by user, public flag, label and name, a label
 * query per user, an unfiltered list, plus insert, update and delete by integer id, all
 * asynchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

// 与实现同在 impl 命名空间：005 的 UserCenterVM、QuickReplyVM、GroupMessageVM 只引用了 TransApp.SupabaseClient.Service.impl
namespace TransApp.SupabaseClient.Service.impl
{
    public interface IQuickReplyService
    {
        Task<List<QuickReplyModel>> GetQuickReplyList(string userId, bool IsPublic, string lable, string name);
        Task<List<QuickReplyModel>> GetQuickReplyLable(string userId, bool IsPublic);
        Task<List<QuickReplyModel>> GetQuickReplyList();
        Task<QuickReplyModel> Insert(QuickReplyModel quickReplyModel);
        Task<bool> UpdateQuickReply(QuickReplyModel quickReplyModel);
        Task<bool> DeleteQuickReply(int id);
    }
}
