/*
 * Declares the private state of the dual-beam view model: hardware and board access objects, the
 * beam controllers and the active one, stabilization and calibration values and flags, logging
 * settings and two cancellation sources. Most fields are wrapped one-to-one by properties in the
 * PrivateProperties part; firstFlag, isTriggerWaiting and isSettingsDirty have no wrapper there.
 */
using System.Collections.Generic;
using System.Threading;
using BeamPositioning.Models;
using CanProviders.Topas4;
using EvmeVia.Abstractions;
using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using QuadrantsBeamPositioning.Positioning;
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

        private OffsetCalculatorResult snapsBeforeOffsets;

        private string offsetCurveName;

        private bool isCalibrated;

        private string sylosLogsRoot;

        private IBeamViewModelInjection viewModelInjection;

        private int loggingIntervalMs;

        private bool isEnabled;

        private ILogger logger;

        private int beamId;

        private bool firstFlag;
        private bool isTriggerWaiting;

        private bool isSettingsDirty;

        private EthBoardViaTopas4 canHardwareBoard;
        private ILepreCanProvider canProvider;
        private QuadrantBoard quadrantBoard;
        private BeamController beamController;
        private BeamController secondBeamController;
        private string beamName;
        /// <summary>
        /// Starts as an empty list, so the controller list is never null unless something replaces
        /// it.
        /// </summary>
        private List<BeamController> beamControllers = new List<BeamController>();
        private MultiStepStabilizationStrategy multiStepStabilizationStrategy;
        private double offsetX;
        private double offsetY;
        private bool isStabilizing;
        private bool isCalibrating;
        /// <summary>
        /// Null until assigned, so reads made before then see no default position.
        /// </summary>
        private DoubleXYPositions defaultPositionValue;
        private bool isBusy;
        private bool isPaused;
        private double tolerance;
        private double timeout;
        private double progress;
        private BeamController activeController;
        private bool isRunning;
        private CancellationTokenSource optimizationCancellation;
        private CancellationTokenSource cancelSource;
    }
}
