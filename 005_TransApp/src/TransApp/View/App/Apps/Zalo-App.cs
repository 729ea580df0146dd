/*
 * Configures a Zalo panel with its type and chat start URL and loads the Line script resources
 * into CoreJs and WelvoTecJs. It overrides no other members, so URL matching follows the base
 * class.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using TransApp.Core;
using TransApp.ViewModel;
using CPF.Drawing;
using CPF.Shapes;
using CPF;
using CPF.Platform;
using TransApp.View;

namespace TransApp.View.App
{
    /// <summary>
    /// Zalo
    /// </summary>
    class Zalo : BaseApp
    {
        public Zalo(string ID) : base(ID)
        {
            AppType = enumAppType.Zalo;

            this.WebUrl = "https://chat.zalo.me/";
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
