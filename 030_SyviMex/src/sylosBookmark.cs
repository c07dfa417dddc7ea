using System;

namespace SyviMex
{
    /// <summary>
    /// A line of a device's Bookmarks.txt: its time, the device folder it was found in and its text.
    /// </summary>
    public class sylosBookmark : IHaveTime
    {
        public DateTime time { get; set; }
        public string device { get; set; }
        public string text { get; set; }

        public sylosBookmark(DateTime time, string device, string text)
        {
            this.time = time;
            this.device = device;
            this.text = text;
        }
    }
}
