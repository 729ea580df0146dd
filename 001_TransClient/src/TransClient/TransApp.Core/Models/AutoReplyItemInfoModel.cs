/*
 * One keyword entry with a position index and an AllEquals flag that starts false.
 */
using LiteDB;
using System;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models
{
    public class AutoReplyItemInfoModel
    {
        public int Index { get; set; }
        public string KeyWord { get; set; }
        public bool AllEquals { get; set; } = false;
    }
}
