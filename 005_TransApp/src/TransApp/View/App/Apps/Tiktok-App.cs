/*
 * Configures a TikTok panel on the messages page with TikTok's own scripts and a substring URL
 * matcher.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using Newtonsoft.Json;
using CPF.Drawing;
using CPF.Shapes;
using TransApp.Core;
using TransApp.View;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    /// <summary>
    /// Tiktok
    /// </summary>
    class Tiktok : BaseApp
    {
        public Tiktok(string ID) : base(ID)
        {
            AppType = enumAppType.Tiktok;

            WebUrl = "https://www.tiktok.com/messages";
            ResourceManager.GetText("res://TransApp/Resources/App/Tiktok.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Tiktok.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;

            });
        }
        public override bool equalsUrl(string url)
        {
            // WebUrl is 31 characters, so the 30-character cutoff rejects only URLs too short to
            // contain it. Longer URLs pass when WebUrl appears anywhere in them, such as the
            // messages page with a query string.
            if (url.Length <= 30)
            {
                return false;
            }
            return url.Contains(this.WebUrl);
        }
    }
}
