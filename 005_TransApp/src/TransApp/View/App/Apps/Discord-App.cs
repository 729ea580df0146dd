/*
 * Configures a Discord panel: it sets the type and start URL and loads the Line script resources
 * into CoreJs and WelvoTecJs, so Discord shares Line's scripts. Each field is assigned when its
 * GetText callback runs.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using Newtonsoft.Json;
using TransApp.Core;
using TransApp.ViewModel;  
using CPF.Shapes;

namespace TransApp.View.App
{
    /// <summary>
    /// Discord
    /// </summary>
    class Discord : BaseApp
    {
        public Discord(string ID) : base(ID)
        {

            AppType = enumAppType.Discord;

            WebUrl = "https://discord.com/channels/@me";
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
