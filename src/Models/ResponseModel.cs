/*
 * Question-and-answer shapes: OriginalItem with lower-case property names, and ResponseFormat
 * wrapping a list of ResponseItem.
 */
using VelvaRix.App.CustomControls;
using System.Collections.Generic;

namespace VelvaRix.App.Models
{
    public class OriginalItem
    {
        public string question { get; set; }
        public string answer { get; set; }
    }

    public class ResponseFormat
    {
        public List<ResponseItem> Response { get; set; }
    }

    public class ResponseItem
    {
        public string Question { get; set; }
        public string Answer { get; set; }
    }

}
