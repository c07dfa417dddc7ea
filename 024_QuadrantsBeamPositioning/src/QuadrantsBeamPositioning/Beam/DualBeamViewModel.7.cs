using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using Serilog;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel
    {
        /// <summary>
        /// Calibration state and trigger flags for the view model, kept together in this part of
        /// the class.
        /// </summary>
        private IOffsetCalibrationCalculator offsetCalculator;

        private OffsetCalculatorResult calculatorResult;

        private string calibrationStatus;

        private bool isCalibrated;

        private string errorMessage;

        private IBeamViewModelInjection viewModelInjection;

        private int retryCount;

        private bool isEnabled;

        private ILogger logger;

        private int counterValue;

        private bool firstFlag;
        private bool isTriggerWaiting;

        private bool isSettingsDirty;
    }
}
