namespace SylaTec
{
    /// <summary>
    /// None uploads a single day; the other intervals pack every day of the period into one upload.
    /// </summary>
    public enum UploadJobInterval
    {
        None,
        Week,
        Month,
        Year
    }
}
