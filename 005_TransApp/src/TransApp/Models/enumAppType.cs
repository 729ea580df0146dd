/*
 * Member names are matched as strings against saved records and parsed from stored account types,
 * so renaming one detaches its saved data; values also fix the default sidebar order.
 */
namespace TransApp
{
    /// <summary>
    /// 应用类型（账户、图标与分组用）
    /// </summary>
    public enum enumAppType
    {
        WhatsApp,
        WhatsAppPlus,
        Telegram,
        TelegramK,
        Facebook,
        FacebookBusiness,
        Messenger,
        Line,
        Zalo,
        Instagram,
        GoogleVoice,
        Tiktok,
        Discord,
        Skype,
        WeChat,
        Signal,
        AI,
        //自定义分组
        UserDefined
    }
}
