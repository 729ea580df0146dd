/*
 * Event data that holds a user name plus a setting's name and value, all strings set by the
 * constructor and writable afterwards.
 */
using System;

namespace TransApp.View
{
    public class TranslationSettingsChangedEventArgs : EventArgs
    {
        public TranslationSettingsChangedEventArgs(string username, string name, string value)
        {
            Name = name;
            Value = value;
            UserName = username;
        }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
