using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Garlic
{
    /// <summary>
    /// Output wavelength control, which can be paused by several parties through IPausable.
    /// </summary>
    public interface IOutputControlViewModel : INotifyPropertyChanged, IDisposable, IPausable
    {
        /// <summary>
        /// Controlled external from outside
        /// </summary>
        double TargetOutputWavelength { get; set; }
        double StepSize { get; set; }
        bool IsWavenumberUsed { get; }
        WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData);

        /// <summary>
        /// Pass timeout less or equal 0 to wait "as much as needed to finish"
        /// Pass 0 as parameter to use default value
        /// </summary>
        /// <param name="wavelengthData"></param>
        /// <param name="cancel"></param>
        /// <param name="timeoutInSeconds"></param>
        /// <returns></returns>
        Task<SetWavelengthAndWaitResult> SetWavelengthAndWaitTillCompletionAsync(WavelengthDataSingleInteraction wavelengthData, CancellationToken cancel = default, double timeoutInSeconds = 0);
        /// <summary>
        /// Takes the same timeout rules as the foreground variant above.
        /// </summary>
        Task<SetWavelengthAndWaitResult> SetWavelengthAndWaitTillCompletionForBackgroundAsync(WavelengthDataSingleInteraction wavelengthData, CancellationToken cancel = default, double timeoutInSeconds = 0);

        /// <summary>
        /// The informAboutGoodInteractions flag controls whether the usable interactions are listed
        /// in the message.
        /// </summary>
        WavelengthCantBeSetMessage GenerateMessageAfterWavelengthSettingFailed(double wavelength, WavelengthCalculationResult settingResult, bool informAboutGoodInteractions);

        Utils.FullyObservableCollection<BasicInteractionWithPriority> PossibleInteractions { get; }
        bool AllowToSuppressNonCriticalMessages { get; set; }
        bool AllowToIgnoreSeparation { get; set; }
        bool IgnoreSeparation { get; set; }
        bool ShowLaserControl { get; }
        /// <summary>
        /// This property has a setter, so assigning it opens or closes the shutter rather than only
        /// reporting its state.
        /// </summary>
        bool IsShutterOpen { get; set; }
        bool IsInterlockOpen { get; }
        /// <summary>
        /// True while the shutter is closed for safety reasons, for example while the interlock is
        /// open.
        /// </summary>
        bool IsShutterTemporarilyClosedDueSafetyReasons { get; }
        OutputData OpticalOutput { get; }
        string SerialNumber { get; }
        string DeviceModel { get; }
        LaserControlViewModel LaserControl { get; }
        /// <summary>
        /// The widest wavelength range the interactions cover without a gap.
        /// </summary>
        DoubleRange MaxGaplessCalibrationRange { get; }

        void OpticalConfigChanging();
        void SetFocusOnWavelengthTextBox();
    }
}
