/*
 * Manages the list of supported apps. Records with a null UserId are shared and show up for every
 * user, alongside that user's own records.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Service
{
    public class AppSuportListService : IAppSuportListService
    {

        private Repository<AppSuportListModel> repository = new Repository<AppSuportListModel>();

        public AppSuportListService()
        {
           
        }
 

        public void Delete(AppSuportListModel m)
        {
            repository.Delete(m);
        }

        public AppSuportListModel GetApp(string id, string userid)
        {

            // A record matches if it belongs to this user or is shared. The first match is
            // returned, or null if there is none.
            return repository.Find(p => p.ID == id && (p.UserId == userid || p.UserId == null)).FirstOrDefault();
        }

        public List<AppSuportListModel> ListApp(string userid)
        {
            // Results are ordered by AppOrder, so display order follows that field, not insertion.
            return repository.Find(p => p.UserId == userid|| p.UserId==null).OrderBy(p => p.AppOrder).ToList();
        }

        public void Update(AppSuportListModel m)
        {
            // Acts as an upsert: the record is updated if its ID exists and added otherwise.
            if(repository.Exists(p => p.ID == m.ID))
            {
                repository.Update(m);
            }   else
                repository.Add(m);
        }

        public void UpdateList(List<AppSuportListModel> appSuports)
        {
            // Unlike Update, this loop calls repository.Update directly, with no existence check
            // and no add.
            foreach (var m in appSuports) {
                repository.Update(m);
            }
        }
       }
}
