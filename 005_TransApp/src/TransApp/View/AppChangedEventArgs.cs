/*
 * Event data that carries only the string id passed to its constructor.
 */
using System;

namespace TransApp.View
{
    public class AppChangedEventArgs : EventArgs
    {
        public AppChangedEventArgs(string id)
        {
            this.id = id;
        }
        public string id { get; set; }
    }
}
