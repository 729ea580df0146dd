/*
 * Configures a Facebook panel with Facebook's own script resources and a URL matcher keyed on the
 * messages path.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Input;
using CPF.Styling;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    class Facebook : BaseApp
    {
        public Facebook(string ID) : base(ID)
        {

            AppType = enumAppType.Facebook;

            WebUrl = "https://www.facebook.com/messages/t/10000000000001/";
            ResourceManager.GetText("res://TransApp/Resources/App/Facebook.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Facebook.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });

        }

        /// <summary>
        /// URLs of 15 characters or fewer are rejected. Otherwise the first 36 characters of
        /// WebUrl, which end just after the messages/t/ path segment, must appear somewhere in url.
        /// That way any conversation id after that prefix matches.
        /// </summary>
        public override bool equalsUrl(string url)
        {
            if (url.Length <= 15)
            {
                return false;
            }
            return url.Contains(this.WebUrl.Substring(0, 36));
        }
    }
}
