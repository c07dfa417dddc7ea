namespace SylaTec
{
    /// <summary>
    /// Msgpack_1 carries the log file text, Msgpack_2 carries millisecond offsets and values.
    /// </summary>
    public enum FileDataUploadVersion
    {
        Msgpack_1,
        Msgpack_2
    }
}
