/*
 * Supports both Telegram web clients, K and A, from one panel. It loads both script pairs at
 * construction, starts on A, and lets equalsUrl swap WebUrl and the active scripts when the page
 * URL moves to the other client.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using TransApp.Core;
using TransApp.ViewModel;  
using CPF.Shapes;

namespace TransApp.View.App
{
    class Telegram : BaseApp
    {
        /// <summary>
        /// Script copies for each client. CoreJs and WelvoTecJs hold whichever pair is active, and
        /// A's callbacks also seed that active pair.
        /// </summary>
        private string CoreJsK;
        private string CoreJsA;
        private string WelvoTecJsK;
        private string WelvoTecJsA;

        string WebUrlK = "https://web.telegram.org/k/";
        string WebUrlA = "https://web.telegram.org/a/";
        public Telegram(string ID) : base(ID)
        {
            AppType = enumAppType.Telegram;

            this.WebUrl = WebUrlA;
            ResourceManager.GetText("res://TransApp/Resources/App/TelegramK.TransApp.Core.js", (coreJs) =>
            {
                CoreJsK = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Telegram.TransApp.Core.js", (coreJs) =>
            {
                CoreJsA = coreJs;
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/TelegramK.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJsK = welvoTecJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Telegram.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJsA = welvoTecJs;
                WelvoTecJs = welvoTecJs;
            });
        }

        public override bool equalsUrl(string url)
        {
            if (url.Length <= 15)
            {
                return false;
            }
            if (url.StartsWith(WebUrlK))
            {
                // Comparing CoreJs with the K script tells whether K is already active. On a
                // switch, FinishLoadedApp is reset so the panel counts as not yet loaded with the
                // new scripts.
                if (CoreJs != CoreJsK)
                {
                    WebUrl = WebUrlK;
                    CoreJs = CoreJsK;
                    WelvoTecJs = WelvoTecJsK;
                    FinishLoadedApp = false;

                }
            }
            if (url.StartsWith(WebUrlA))
            {
                if (CoreJs != CoreJsA)
                {
                    WebUrl = WebUrlA;
                    CoreJs = CoreJsA;
                    WelvoTecJs = WelvoTecJsA;
                    FinishLoadedApp = false;
                }
            }
            // Both client addresses are 27 characters long, so this checks for the whole current
            // WebUrl; URLs of 15 characters or fewer were already rejected above.
            return url.Contains(this.WebUrl.Substring(0, 27));
        }
    }
}
