/*
 * Bindable pair of strings, a user name and the last update time, for one welcome item; both are
 * stored as CPF property values keyed by name.
 */
using CPF;

namespace TransApp.ViewModel
{
    public class WelcomeItemVM : CpfObject
    {
        public string UserName
        {
            get
            {
                return (string)this.GetValue("UserName");
            }

            set
            {
                this.SetValue(value, "UserName");
            }
        }
        public string LastUpdateTime
        {
            get
            {
                return (string)this.GetValue("LastUpdateTime");
            }

            set
            {
                this.SetValue(value, "LastUpdateTime");
            }
        }
    }
}
