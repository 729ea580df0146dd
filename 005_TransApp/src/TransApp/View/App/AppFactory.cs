/*
 * Maps an enumAppType value to a new BaseApp subclass for one account ID, so callers get a
 * platform-specific panel from a single switch. Each call builds a fresh instance; nothing is
 * cached or shared between calls.
 */
using CPF.Controls;
using TransApp.ViewModel;

namespace TransApp.View.App
{
    class AppFactory
    {
        public BaseApp CreateApp(enumAppType appType, string ID)
        {
            BaseApp app = null;
            // TelegramK builds the same Telegram class, which later picks its K or A scripts from
            // the page URL. FacebookBusiness leaves app null, so callers get null back. Any other
            // unlisted value falls back to WhatsApp.
            switch (appType)
            {
                case  enumAppType.WhatsApp: app = new WhatsApp(ID); break;
                case enumAppType.WhatsAppPlus: app = new WhatsAppMultiple(ID); break;
                case enumAppType.Telegram: app = new Telegram(ID); break;
                case enumAppType.TelegramK: app = new Telegram(ID); break;
                case enumAppType.Facebook: app = new Facebook(ID); break;
                case enumAppType.Messenger: app = new Messenger(ID); break;
                case enumAppType.Line: app = new Line(ID); break;
                case enumAppType.Zalo: app = new Zalo(ID); break;
                case enumAppType.Instagram: app = new Instagram(ID); break;
                case enumAppType.GoogleVoice: app = new GoogleVoice(ID); break;
                case enumAppType.Tiktok: app = new Tiktok(ID); break;
                case enumAppType.Discord: app = new Discord(ID); break;
                case enumAppType.Skype: app = new Skype(ID); break;
                case enumAppType.WeChat: app = new WeChat(ID); break;
                case enumAppType.Signal: app = new Signal(ID); break;
                case enumAppType.FacebookBusiness: break;
                default: app = new WhatsApp(ID); break;
            }


            return app;
        }
    }
}
