/*
 * Groups keyword entries under an index and notes; Datas starts as an empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace TransApp.Core.Models
{
    public class AutoReplyItemModel
    {
        public int Index { get; set; }
        public string Notes { get; set; }
        public bool UseGroup { get; set; } = false;
        public List<AutoReplyItemInfoModel> Datas { get; set; } = new List<AutoReplyItemInfoModel>();

       

    }
}
