/*
 * Event data carrying one settable string, which the constructor sets.
 */
using System;

namespace TransApp.View
{
    public class FastTrackClickEventArgs: EventArgs
    {
        public FastTrackClickEventArgs(string content)
        {
            this.Content=content;
        }
        public string Content { get; set; }
    }
}
