/*
 * Configures a WeChat panel with its type and start URL, reusing the Line script resources for
 * CoreJs and WelvoTecJs and leaving URL matching to the base class.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using Newtonsoft.Json;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    class WeChat : BaseApp
    {
        public WeChat(string ID) : base(ID)
        {

            AppType = enumAppType.WeChat;

            WebUrl = "https://web.wechat.com/";
            ResourceManager.GetText("res://TransApp/Resources/App/Line.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Line.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });
        }


    }
}
