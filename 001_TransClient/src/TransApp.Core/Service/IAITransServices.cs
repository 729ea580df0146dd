/*
 * Storage contract for AI translation records, looked up by app id and user name, with items added
 * separately and trimmed per record id via KeepLatest100Items.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IAITransServices
    {
        void AddAITrans(AITransModel model);
        void AddAITransItem(AITransItemModel model);
        void KeepLatest100Items(string  aiTransID);
        AITransModel GetAITrans(string appid, string currentUserName);
        IEnumerable<AITransItemModel> GetAITransItems(string appid, string currentUserName);
        void UpdateAITrans(AITransModel existing);
    }
}
