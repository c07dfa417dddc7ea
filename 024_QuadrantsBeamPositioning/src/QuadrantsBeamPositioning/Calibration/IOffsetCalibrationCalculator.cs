using System;

namespace QuadrantsBeamPositioning.Calibration;

/// <summary>
/// This interface is created to make CalGrid independent 
/// </summary>
internal interface IOffsetCalibrationCalculator
{
    /// <summary>
    /// Get the centering offset for the given stage and wavelength.
    /// The offset is to add to the look-up position. <br />
    /// If an isub-beam calibration curve is provided, the sub-beam calibration point will be used for the offset calculation
    /// </summary>
    /// <param name="offsetCurve"> the isub-beam calibration curve name </param>
    Tuple<double,double> GetOffset(int stageindex, double wavelength, string? offsetCurve);

    /// <summary>
    /// Set the centering offset for the given stage and wavelength.
    /// </summary>
    /// <param name="offsetInteractionName"> the name of the interaction roll to add to (change offset) </param>
    /// <param name="offset"> the centering offset to be added to the look-up position </param>
    void SetOffset(int stageIndex, double wavelength, string offsetInteractionName, Tuple<double, double> offset);
}
