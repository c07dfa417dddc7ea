/*
 * Wraps the fields of the Fields part in private properties that only read and write the field,
 * with no checks and no change notification, so setting one simply replaces the stored value.
 * SylosLogsRoot, LoggingIntervalMs and BeamId have public getters but private setters, so outside
 * code can read them and only the class itself changes them. The Get and Set accessor methods
 * elsewhere in the class read and write through these properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CanProviders.Topas4;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using EvmeVia.Abstractions;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Models;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Beam.Models;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel : IBeamPositionerInjection, IOffsetCalibrationCalculatorInputs, IBeamStabilization, IDisposable
    {
        #region Private properties

        /// <summary>
        /// EthBoard, LepreCanProvider and ActiveQuadrantBoard are backed by canHardwareBoard,
        /// canProvider and quadrantBoard; the names differ, so trace writes by field name.
        /// </summary>
        private EthBoardViaTopas4 EthBoard { get { return canHardwareBoard; } set { canHardwareBoard = value; } }
        private ILepreCanProvider LepreCanProvider { get { return canProvider; } set { canProvider = value; } }
        private QuadrantBoard ActiveQuadrantBoard { get { return quadrantBoard; } set { quadrantBoard = value; } }

        /// <summary>
        /// Backed by leanLocator; GetTopasLocator and SetTopasLocator both go through this
        /// property.
        /// </summary>
        private Garlic.LeanLocator LeanLocator { get { return leanLocator; } set { leanLocator = value; } }
        private BeamController BeamController { get { return beamController; } set { beamController = value; } }
        private BeamController SecondBeamController { get { return secondBeamController; } set { secondBeamController = value; } }

        private string BeamName { get { return beamName; } set { beamName = value; } }
        /// <summary>
        /// The setter replaces the whole list, and GetControllers hands out the same instance this
        /// returns.
        /// </summary>
        private List<BeamController> BeamControllers { get { return beamControllers; } set { beamControllers = value; } }
        private MultiStepStabilizationStrategy StabilizationStrategy { get { return multiStepStabilizationStrategy; } set { multiStepStabilizationStrategy = value; } }
        private double OffsetX { get { return offsetX; } set { offsetX = value; } }
        private double OffsetY { get { return offsetY; } set { offsetY = value; } }
        /// <summary>
        /// Each flag is a separate field, and setting one never changes another.
        /// </summary>
        private bool IsStabilizing { get { return isStabilizing; } set { isStabilizing = value; } }
        private bool IsCalibrating { get { return isCalibrating; } set { isCalibrating = value; } }
        /// <summary>
        /// Returns the defaultPositionValue instance itself, so changes made through
        /// DefaultPositionValue show up in that field.
        /// </summary>
        private DoubleXYPositions DefaultPositionValue { get { return defaultPositionValue; } set { defaultPositionValue = value; } }

        private bool IsBusy { get { return isBusy; } set { isBusy = value; } }
        private bool IsPaused { get { return isPaused; } set { isPaused = value; } }

        /// <summary>
        /// Tolerance, Timeout and Progress take any double, since nothing here limits their range.
        /// </summary>
        private double Tolerance { get { return tolerance; } set { tolerance = value; } }
        private double Timeout { get { return timeout; } set { timeout = value; } }
        private double Progress { get { return progress; } set { progress = value; } }

        private BeamController ActiveController { get { return activeController; } set { activeController = value; } }
        private bool IsRunning { get { return isRunning; } set { isRunning = value; } }
        /// <summary>
        /// Shares optimizationCancellation, so cancelling or replacing StopSource affects every
        /// user of that field.
        /// </summary>
        private CancellationTokenSource StopSource { get { return optimizationCancellation; } set { optimizationCancellation = value; } }
        private CancellationTokenSource CancelSource { get { return cancelSource; } set { cancelSource = value; } }
        /// <summary>
        /// GetOffsetResult and SetOffsetResult read and replace the result through this property.
        /// </summary>
        private OffsetCalculatorResult SnapsBeforeOffsets { get { return snapsBeforeOffsets; } set { snapsBeforeOffsets = value; } }
        private IOffsetCalibrationCalculator OffsetCalculator { get { return offsetCalculator; } set { offsetCalculator = value; } }
        /// <summary>
        /// GetCalibrationText and SetCalibrationText read and write this same name.
        /// </summary>
        private string OffsetCurveName { get { return offsetCurveName; } set { offsetCurveName = value; } }
        private bool IsCalibrated { get { return isCalibrated; } set { isCalibrated = value; } }
        public string SylosLogsRoot { get { return sylosLogsRoot; } private set { sylosLogsRoot = value; } }
        private IBeamViewModelInjection ViewModelInjection { get { return viewModelInjection; } set { viewModelInjection = value; } }
        public int LoggingIntervalMs { get { return loggingIntervalMs; } private set { loggingIntervalMs = value; } }
        /// <summary>
        /// GetDescription reads BeamId, so changing it changes the description text.
        /// </summary>
        public int BeamId { get { return beamId; } private set { beamId = value; } }
        private bool IsEnabled { get { return isEnabled; } set { isEnabled = value; } }
        /// <summary>
        /// Same logger instance as the logger field; replacing it here redirects all logging that
        /// goes through that field.
        /// </summary>
        private Serilog.ILogger Logger { get { return logger; } set { logger = value; } }

        #endregion
    }
}
