/*
 * Thin wrapper over a SystemSettingModel repository: lookups and updates go by string ID, and
 * adding goes through upsert.
 */
using TransApp.Core.Models;
using TransApp.Core.NoSQL;
using TransApp.Core.Utils;

namespace TransApp.Core.Service.impl
{
    public class SystemSettingService: ISystemSettingService
    {
        private Repository<SystemSettingModel> repository = new Repository<SystemSettingModel>();

        public SystemSettingService()
        {
        }

        public void AddSystemSetting(SystemSettingModel model) {
            // Because Add upserts, adding a model whose ID already exists replaces the stored
            // setting.
            repository.Add(model);
        }

        public SystemSettingModel GetSystemSetting(string id)
        {
            return repository.FindByID(id);
        }

        public void UpdateSystemSetting(SystemSettingModel model)
        {
            repository.Update(model);
        }
    }
}
