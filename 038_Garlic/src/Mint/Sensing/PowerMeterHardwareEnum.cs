namespace Mint.Sensing
{
    /// <summary>
    /// Power meter sources, including a demo source and a value derived from the spectrometer.
    /// </summary>
    public enum PowerMeterHardwareEnum
    {
        Fode,
        Ophir,
        /// <summary>
        /// Power is derived from spectrometer
        /// </summary>
        FromSpectrometer,
        Demo,
        EthMotorBoard
    }
}
