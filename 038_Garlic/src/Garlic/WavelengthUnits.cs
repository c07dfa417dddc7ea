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

    public static class WavelengthUnitsConversions
    {
        /// <summary>
        /// A wavelength in nm as shown in the units: 800 nm is 12500 cm-1.
        /// </summary>
        public static double FromNanometers(this WavelengthUnits units, double nanometers)
        {
            return units == WavelengthUnits.Cm1 ? 1e7 / nanometers : nanometers;
        }

        /// <summary>
        /// A value entered in the units as a wavelength in nm: 12500 cm-1 is 800 nm.
        /// </summary>
        public static double ToNanometers(this WavelengthUnits units, double value)
        {
            return units == WavelengthUnits.Cm1 ? 1e7 / value : value;
        }
    }
}
