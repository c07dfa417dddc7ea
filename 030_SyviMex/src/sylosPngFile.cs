/*
 * Pairs a timestamp with a file path, which is set after construction.
 */
using System;

namespace SyviMex
{
    public class sylosPngFile : IHaveTime
    {
        public DateTime time { get; set; }
        public string filePath { get; set; }

        public sylosPngFile(DateTime time)
        {
            this.time = time;
        }
    }
}
