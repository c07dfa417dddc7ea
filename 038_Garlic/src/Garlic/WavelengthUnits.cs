namespace Garlic
{
    /// <summary>
    /// The unit used to show and enter wavelengths.
    /// </summary>
    public enum WavelengthUnits
    {
        /// <summary>
        /// Vacuum wavelength
        /// </summary>
        Nm,
        /// <summary>
        /// In air, it is actually cm-1
        /// </summary>
        Cm1
    }
}
