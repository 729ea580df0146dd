/*
 * Configures a Skype panel with its type and start URL and loads the Line script resources into
 * CoreJs and WelvoTecJs. No URL matcher or other member is overridden, so the base class handles
 * the rest.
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
    /// Skype
    /// </summary>
    class Skype : BaseApp
    {
        public Skype(string ID) : base(ID)
        {

            AppType = enumAppType.Skype;

            WebUrl = "https://web.skype.com";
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
