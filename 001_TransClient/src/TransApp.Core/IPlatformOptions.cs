/*
 * AppBuilder.UsePlatform calls InitPlatform and keeps AddToDeskTop in a static property.
 */
namespace TransApp.Core
{
    /// <summary>
    /// 平台相关的启动设置（各平台的启动项目实现）
    /// </summary>
    public interface IPlatformOptions
    {
        void AddToDeskTop();

        void InitPlatform();
    }
}
