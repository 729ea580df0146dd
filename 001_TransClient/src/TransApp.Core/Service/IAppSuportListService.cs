/*
 * Storage contract for app entries: fetched by id and user id, listed per user, and updated singly
 * or as a whole list.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IAppSuportListService
    {
        void Delete(AppSuportListModel m);
        AppSuportListModel GetApp(string id, string userid);
        List<AppSuportListModel> ListApp(string userid);
        void Update(AppSuportListModel m);
        void UpdateList(List<AppSuportListModel> appSuports);
    }
}
