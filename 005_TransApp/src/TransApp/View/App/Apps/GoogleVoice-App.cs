/*
 * Configures a Google Voice panel with its type and start URL, reusing the Line script resources
 * for CoreJs and WelvoTecJs. It overrides nothing else, so URL matching stays with the base class.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    /// <summary>
    /// Google voice
    /// </summary>
    class GoogleVoice : BaseApp
    {
        public GoogleVoice(string ID) : base(ID)
        {
            AppType = enumAppType.GoogleVoice;

            this.WebUrl = "https://www.google.com/voice";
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
