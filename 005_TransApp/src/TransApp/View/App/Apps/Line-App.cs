/*
 * Configures a Line panel that loads a Chrome extension page rather than a website, using the Line
 * scripts that several other panels reuse.
 */
using System;
using System.Linq;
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
    /// Line
    /// </summary>
    class Line : BaseApp
    {
        public Line(string ID) : base(ID)
        {

            AppType = enumAppType.Line;

            WebUrl = "chrome-extension://ophjlpahpchlmihnnnihgmmeilfjmjjc/index.html";
            ResourceManager.GetText("res://TransApp/Resources/App/Line.TransApp.Core.js", (coreJs) =>
            {
                CoreJs = coreJs;
            });
            ResourceManager.GetText("res://TransApp/Resources/App/Line.TransApp.js", (welvoTecJs) =>
            {
                WelvoTecJs = welvoTecJs;
            });
        }
        public override bool equalsUrl(string url)
        {
           
            // 62 is the length of WebUrl, so only URLs strictly longer than it pass, such as the
            // page followed by a route or query. The exact WebUrl itself returns false.
            if (url == null || url.Length <= 62) { 
                return false;
            }
            return url.Contains(WebUrl);

        }

    }
}
