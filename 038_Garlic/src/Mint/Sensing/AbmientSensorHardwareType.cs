namespace Mint.Sensing
{
    public enum AbmientSensorHardwareType
    {
        EthMotorBoardDigital,
        EthMotorBoardADCThermistor10k_V0,

        /// <summary>
        /// Always returns Temperature = 999, Humidity = 888
        /// </summary>
        Demo
    }
}
