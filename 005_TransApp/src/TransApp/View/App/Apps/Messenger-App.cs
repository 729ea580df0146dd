/*
 * Configures a Messenger panel with Messenger's own scripts and a prefix-based URL matcher.
 */
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using CPF.Drawing;
using CPF.Shapes;
using TransApp.Core;
using TransApp.View;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    /// <summary>
    /// Messenger
    /// </summary>
    class Messenger : BaseApp
    {
        public Messenger(string ID) : base(ID)
        {
            AppType = enumAppType.Messenger;

            this.WebUrl = "https://www.messenger.com";
            ResourceManager.GetText("res://TransApp/Resources/App/Messenger.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Messenger.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });
        }

        public override bool equalsUrl(string url)
        {
            // The URL must be at least one character longer than WebUrl and must begin with it
            // exactly. The bare site address returns false, while the same address followed by a
            // conversation path returns true. A prefix appearing mid-string does not match.
            if (url.Length <= WebUrl.Length)
            {
                return false;
            }
            return url.Substring(0, WebUrl.Length) == WebUrl;
        }
    }
}
