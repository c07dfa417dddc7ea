using MessagePack;
using System.Collections.Generic;

namespace SylaTec
{
    /// <summary>
    /// Every day of one week, month or year of one log file, as it is uploaded.
    /// </summary>
    [MessagePackObject]
    public class MultiFileDataForUpload
    {
        [Key(0)]
        public FileUploadJob SyncInfo { get; set; }

        [Key(1)]
        public long UploadTimeUTCTicks { get; set; }

        [Key(2)]
        public UploadJobInterval Interval { get; set; }

        [Key(3)]
        public List<FileDataForUpload> Parts { get; set; } = new List<FileDataForUpload>();

        /// <summary>
        /// A period is identified by its interval, target, day and decimation; its parts are not
        /// added yet when the hash is taken.
        /// </summary>
        public string FullFillmentHashAsBase64()
        {
            return FileDataForUpload.HashAsBase64(Interval, SyncInfo.Target.Device, SyncInfo.Target.Name, SyncInfo.Day.Date.Ticks, false, -1, SyncInfo.DecimateDataTransform);
        }
    }
}
