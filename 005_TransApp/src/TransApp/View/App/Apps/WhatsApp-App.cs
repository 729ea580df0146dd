/*
 * Configures a WhatsApp panel with its type, start URL and WhatsApp's own script resources. Each
 * script field is filled when its GetText callback runs, and URL matching is left to the base
 * class.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    /// <summary>
    /// 灏辨槸Whatsapp
    /// </summary>
    class WhatsApp : BaseApp
    {

        public WhatsApp(string ID) : base(ID)
        {

            AppType = enumAppType.WhatsApp;

            WebUrl = "https://web.whatsapp.com/";
            ResourceManager.GetText("res://TransApp/Resources/App/WhatsApp.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/WhatsApp.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });

        }
    }
}
