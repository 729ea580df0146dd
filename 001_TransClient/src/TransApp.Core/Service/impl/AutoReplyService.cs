/*
 * Keeps one global auto-reply record under the fixed ID "globel". GetAutoReply creates and stores
 * an empty record on first read, so callers never receive null, and Update writes changes back.
 */
using TransApp.Core.Models;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Service.impl
{
    internal class AutoReplyService : IAutoReplyService
    {
        private Repository<AutoReplyModel> repository = new Repository<AutoReplyModel>();

        public AutoReplyService()
        {

        }

        public AutoReplyModel GetAutoReply()
        {
            var p = repository.FindByID("globel");
            if(p==null)
            {
                p= new AutoReplyModel();
                p.ID = "globel";
               repository.Add(p);

            }

            return p;
        }

        public void Update(AutoReplyModel model)
        {
                repository.Update(model);
        }
    }
}
