/*
 * Adds, fetches by id and updates the SystemSettingModel document.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface ISystemSettingService
    {
        void AddSystemSetting(SystemSettingModel model);
        SystemSettingModel GetSystemSetting(string id);
        void UpdateSystemSetting(SystemSettingModel model);
    }
}
