/*
 * LiteDB document of translation preferences for one app id and user name. It holds boolean
 * switches for sending, receiving, history and back-translation, the language codes, the font
 * colour and size, and two free-form settings strings.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class TranslateSettingModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public string AppId { get; set; }
    public string UserName { get; set; }
    public bool TranslateSend { get; set; }
    public bool AutoTranslateReceive { get; set; }
    public bool AutoTranslateGroupReceive { get; set; }
    public bool TranslateHistory { get; set; }
    public bool TranslateBack { get; set; }
    public bool SendInterceptChinese { get; set; }
    public bool SendAfterConfirmation { get; set; }
    public bool GroupMultiFunctional { get; set; }
    public string SendLangTarget { get; set; }
    public string Lang { get; set; }
    public string LangTarget { get; set; }
    public string FontColor { get; set; }
    /// <summary>
    /// An int, so it is 0 when never set.
    /// </summary>
    public int FontSize { get; set; }
    public string SendTranslationSettings { get; set; }
    public string AiTranslationSettings { get; set; }

    public string GetID()
    {
        return ID;
    }
}
