using MessagePack;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SylaTec
{
    /// <summary>
    /// One day of one log file, as it is uploaded.
    /// </summary>
    [MessagePackObject]
    public class FileDataForUpload
    {
        public const string MetadataHeaderName = "header";
        public const string MetadataHashedFullFillment = "fullfillment";
        public const string MetadataHashedIsEmpty = "isempty";
        public const string MetadataIsTemporary = "istemporary";

        [Key(0)]
        public FileDataUploadVersion Version { get; set; }

        [Key(1)]
        public FileUploadJob SyncInfo { get; set; }

        [Key(2)]
        public bool IsEmptyFile { get; set; }

        /// <summary>
        /// The local day the values belong to; Msgpack_2 offsets count from its midnight.
        /// </summary>
        [Key(3)]
        public long LocalTimeDateTicks { get; set; }

        [Key(4)]
        public double LocalTimeOffsetHours { get; set; }

        [Key(5)]
        public long UploadTimeUTCTicks { get; set; }

        [Key(6)]
        public byte[] TxtData { get; set; }

        [Key(7)]
        public int[] XOffsets { get; set; }

        [Key(8)]
        public double[] YValues { get; set; }

        /// <summary>
        /// Hashes what the upload is made of: format, target, day, decimation and the local file's
        /// length. The upload time is left out, so preparing the same content again gives the same hash.
        /// </summary>
        public string FullFillmentHashAsBase64()
        {
            var length = SyncInfo.LocalFileExists ? new FileInfo(SyncInfo.LocalFile).Length : -1;
            return HashAsBase64(Version, SyncInfo.Target.Device, SyncInfo.Target.Name, LocalTimeDateTicks, IsEmptyFile, length, SyncInfo.DecimateDataTransform);
        }

        internal static string HashAsBase64(object version, string device, string name, long dayTicks, bool isEmpty, long length, DecimateDataTransform transform)
        {
            var text = string.Join("|", version, device, name, dayTicks, isEmpty, length,
                transform.IsEffectivelyEnabled, transform.SparsingMode, transform.SparsingRatio);
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
