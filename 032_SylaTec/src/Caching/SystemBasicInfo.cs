namespace Caching
{
    /// <summary>
    /// Where one system's uploaded logs can be read: the blob container's URL with its read token
    /// (shared access signature) as the query.
    /// </summary>
    public class SystemBasicInfo
    {
        public string SystemId { get; set; }
        public string LogsContainerUrl { get; set; }

        /// <summary>
        /// Points at a host that never resolves, so reads fail and give no data.
        /// </summary>
        public static SystemBasicInfo InvalidUrlsInstance(string systemId)
        {
            return new SystemBasicInfo { SystemId = systemId, LogsContainerUrl = "https://invalid.invalid/" + systemId };
        }
    }
}
