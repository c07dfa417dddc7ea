/*
 * Declares the HTTP operations of the smooth wavelength scan. MoveFromAToB starts a scan, and the
 * speed calculation tells beforehand how fast one can go. A running scan can be stopped in three
 * ways, and GetStatus tells whether one is running.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for scanning the output wavelength smoothly between two wavelengths, back and
    /// forth, at a given speed.
    /// </summary>
    [ServiceContract]
    public interface ISmoothWavelengthSetterService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/MoveFromAToB", Method = "POST")]
        [Description("Starts scan from start to end wavelength with given speed and number of repeats.")]
        SmoothWavelengthSetterResult MoveFromAToB(SmoothWavelengthSetterParams parameters);

        /// <summary>
        /// Uses POST because it takes a parameter body, though it only calculates and moves
        /// nothing. Its result gives the speed in nanometers per second and a message on what
        /// limits it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CalculateMaxPossibleSpeedForSmoothMovementRoundTrip", Method = "POST")]
        [Description("Calculates maximal scan speed for given parameters and the factor that limits it.")]
        SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(SmoothWavelengthSetterCalculatorParams parameters);

        /// <summary>
        /// The three stops differ in where the scan ends: only at its start wavelength, at
        /// whichever end comes next, or wherever it is at that moment.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanOnStartingPosition", Method = "POST")]
        [Description("Stops scan when it reaches its start wavelength.")]
        void StopScanOnStartingPosition();

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanOnEndpoint", Method = "POST")]
        [Description("Stops scan when it reaches its start or end wavelength.")]
        void StopScanOnEndpoint();

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanImmediately", Method = "POST")]
        [Description("Stops scan immediately.")]
        void StopScanImmediately();

        [OperationContract]
        [WebGet(UriTemplate = "/Status")]
        [Description("Gets status of smooth wavelength setter.")]
        SmoothWavelengthSetterStatus GetStatus();
    }
}
