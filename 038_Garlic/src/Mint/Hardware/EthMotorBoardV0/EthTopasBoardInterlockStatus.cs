namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// The numeric values are set explicitly, so Closed stays 0 and Opened stays 1.
    /// </summary>
    public enum EthTopasBoardInterlockStatus
    {
        Closed = 0,
        Opened = 1
    }

}
