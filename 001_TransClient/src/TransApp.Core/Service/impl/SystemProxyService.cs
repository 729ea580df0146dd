/*
 * Reads and writes per-user system proxy settings through the repository. The lookup by user and
 * app, and the lookup by user alone, are done by repository methods specific to this model.
 */
using TransApp.Core.Models;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Service
{
    //系统代理相关
    public class SystemProxyService:ISystemProxyService
    {
        private Repository<SystemProxyModel> repository = new Repository<SystemProxyModel>();
        public SystemProxyService()
        {
        }

        public void UpdateSystemProxy(SystemProxyModel existing)
        {
            repository.Update(existing);
        }
        public void AddSystemProxy(SystemProxyModel model)
        {
            repository.Add(model);
        }

        public SystemProxyModel GetSystemProxy(string userid, string appid)
        {
            // The arguments are passed on in the order userid, appid.
            return repository.FindByAppAndUserId(userid, appid);
        }

        public SystemProxyModel GetSystemProxyByUserId(string userid)
        {
            return repository.FindByUserId(userid);
        }
    }
}
