using MessagePack;
using System;

namespace SylaTec
{
    [MessagePackObject]
    public class FileUploadTarget
    {
        [Key(0)]
        public string Device { get; set; }

        /// <summary>
        /// The log file name inside the device's day folder, for example "Energy.txt".
        /// </summary>
        [Key(1)]
        public string Name { get; set; }
    }

    /// <summary>
    /// One log file (or, with an interval, the files of one period) to be uploaded.
    /// </summary>
    [MessagePackObject]
    public class FileUploadJob
    {
        [Key(0)]
        public FileUploadTarget Target { get; set; }

        [Key(1)]
        public DateTime Day { get; set; }

        [Key(2)]
        public UploadJobInterval Interval { get; set; }

        /// <summary>
        /// The fulfillment hash of the content prepared for this job.
        /// </summary>
        [Key(3)]
        public string Fullfills { get; set; }

        [Key(4)]
        public string LocalFile { get; set; }

        [Key(5)]
        public bool LocalFileExists { get; set; }

        [Key(6)]
        public DecimateDataTransform DecimateDataTransform { get; set; } = new DecimateDataTransform();
    }
}
