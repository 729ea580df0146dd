/*
 * Configures an Instagram panel pointed at the direct inbox, with Instagram's own scripts, and
 * matches a URL only when it contains the whole inbox address.
 */
using System;
using System.Linq;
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
    /// Instagram
    /// </summary>
    class Instagram : BaseApp
    {
        public Instagram(string ID) : base(ID)
        {
            AppType = enumAppType.Instagram;

            this.WebUrl = "https://www.instagram.com/direct/inbox/";
            ResourceManager.GetText("res://TransApp/Resources/App/Instagram.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Instagram.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });
        }

        /// <summary>
        /// Null is rejected before any length is read. A URL shorter than WebUrl cannot contain it,
        /// so it fails early. An exact match, or a longer URL that extends the inbox path, passes
        /// the Contains test.
        /// </summary>
        public override bool equalsUrl(string url)
        {
            if (url == null)
                return false;
            if (url.Length < WebUrl.Length)
            {
                return false;
            }
            return url.Contains(WebUrl);

        }
    }
}
