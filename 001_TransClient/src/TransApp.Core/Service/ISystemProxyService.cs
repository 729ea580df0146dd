/*
 * Stores proxy settings, fetched either by user id and app id or by user id alone.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface ISystemProxyService
    {
        void UpdateSystemProxy(SystemProxyModel existing);
        void AddSystemProxy(SystemProxyModel model);
        SystemProxyModel GetSystemProxy(string userid, string appid);
        SystemProxyModel GetSystemProxyByUserId(string userid);
    }
}
