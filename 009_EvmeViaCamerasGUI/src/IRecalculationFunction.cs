namespace EvmeVia.Cameras.GUI
{
    /// <summary>
    /// Remaps pixel intensities of the shown camera image, e.g. to bring out the wings of a beam
    /// </summary>
    public interface IRecalculationFunction
    {
        /// <summary>
        /// Function name shown in UI
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// Function to calculate normalized recalculated value
        /// </summary>
        /// <param name="x">Color intensity</param>
        /// <returns>New color intensity</returns>
        byte Calculate(byte x);
    }
}
