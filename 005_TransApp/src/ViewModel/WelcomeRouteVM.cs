/*
 * Bindable route entry that holds a route name, its URL and a measured latency in milliseconds,
 * with a display form used when the object is shown as text.
 */
using CPF;

namespace TransApp.ViewModel
{
    public class WelcomeRouteVM : CpfObject
    {
        public string RouteName
        {
            get
            {
                return (string)GetValue("RouteName");
            }

            set
            {
                this.SetValue(value, "RouteName");
            }
        }
        public string RouteUrl
        {
            get
            {
                return (string)GetValue("RouteUrl");
            }

            set
            {
                this.SetValue(value, "RouteUrl");
            }
        }
        public int millisecond
        {
            get
            {
                return (int)GetValue("millisecond");
            }

            set
            {
                this.SetValue(value, "millisecond");
            }
        }

        /// <summary>
        /// Passes "Globals" and RouteName to T.L and appends the latency in parentheses; for
        /// example, 35 gives "&lt;result&gt;(35ms)".
        /// </summary>
        public override string ToString()
        {
            return T.L("Globals", RouteName) + "(" + millisecond.ToString() + "ms)";
        }
    }
}
