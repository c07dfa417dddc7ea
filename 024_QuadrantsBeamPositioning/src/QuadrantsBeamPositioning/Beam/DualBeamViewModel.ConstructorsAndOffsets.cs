/*
 * Builds a view model that drives two beams, in three variants that differ only in how each beam's
 * position is sensed: quadrant detectors reached over CAN through a Topas board, dummy providers,
 * or cameras. Each variant creates two BeamControllers with ids 1 and 2, each on its own pair of
 * consecutive Topas motors starting at firstMotorIndex. It registers Positioner1 and Positioner2
 * as stages, selects the first one, subscribes to their changes and binds commands last.
 * OptimizeOffsets later snapshots every stage and can shift each stage's motors by a
 * wavelength-dependent offset.
 */
using BeamPositioning.Models;
using CanProviders;
using CanProviders.Topas4;
using Garlic;
using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Models;
using QuadrantsBeamPositioning.Positioning.Motors;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel : IBeamPositionerInjection, IOffsetCalibrationCalculatorInputs, IBeamStabilization
    {
        /// <summary>
        /// Quadrant-detector variant. It is the only constructor that sets IsEnabled and
        /// RestClient, and all hardware, controller and stage setup depends on the Topas board id
        /// being found.
        /// </summary>
        protected DualBeamViewModel(LeanLocator topas, int topasBoardWithQuadrantsId, string sylosLogsFolder, int loggingInterval, string name, int firstMotorIndex, int quadrantBoardId, IBeamViewModelInjection injected, ILogger logger, int beamOrigin)
        {

            this.Logger = logger;
            this.Topas = topas;
            this.LoggingIntervalMs = loggingInterval;
            this.BeamId = beamOrigin;
            SylosLogsRoot = sylosLogsFolder;
            IsEnabled = true;
            BeamName = name;
            RestClient = new JsonRestClientHelperV2(() => PassThroughUrl);

            QuadrantsPassTroughClient.Timeout = 150;
            var topasBoardWithQuadrants = topasBoardWithQuadrantsId;
            // A board id of -1 skips everything up to the command binding, so no controllers,
            // offset calculator or stages are created in that case.
            if (topasBoardWithQuadrants == -1)
            {
                Logger.Error("Unable to locate Topas board with quadrants connected to it");
            }
            else
            {
                EthBoard = new EthBoardViaTopas4(topasBoardWithQuadrants, SendCommand);
                // A failed connection is only logged; the CAN provider and quadrant board are
                // still built on top of it.
                if (!CanHardwareAccess.Connect(topasBoardWithQuadrants)) Logger.Error("Failed to connect to topas board with quadrants");

                LepreCanProvider = new UniversalCanProvider(CanHardwareAccess);
                CanProvider.GetRegisterRetries = 2;
                CanProvider.SetRegisterRetries = 2;


                // Both position providers below read QuadrantBoard, channel 0 for beam 1 and
                // channel 1 for beam 2.
                ActiveQuadrantBoard = new QuadrantBoard(quadrantBoardId, CanProvider);

                ViewModelInjection = injected;

                //setup pairs of positioners for measurement

                this.BeamController = new BeamController(1, this, 
                    new Detectors.Quadrants.QuadrantPositionProvider(QuadrantBoard, 0),
                    new MotorProviderViaTopas4(Topas, firstMotorIndex),
                    new MotorProviderViaTopas4(Topas, firstMotorIndex + 1),
                    Logger);

                // Beam 2 takes the next two motors. For example, with firstMotorIndex 4, beam 1
                // uses motors 4 and 5 and beam 2 uses motors 6 and 7.
                this.SecondBeamController = new BeamController(2, this,
                   new Detectors.Quadrants.QuadrantPositionProvider(QuadrantBoard, 1),
                   new MotorProviderViaTopas4(Topas, firstMotorIndex + 2),
                   new MotorProviderViaTopas4(Topas, firstMotorIndex + 3),
                   Logger);

                // The calculator receives this instance as its inputs, so it must be created after
                // both controllers exist.
                OffsetCalculator = new OffsetCalibrationCalculator(this);

                Stages.Add(Positioner1);
                Stages.Add(Positioner2);

                // Selects whichever stage is first in Stages, which is Positioner1 when the list
                // starts empty.
                SelectedStage = Stages.FirstOrDefault();

                Positioner1.PropertyChanged += Stage_PropertyChanged;
                Positioner2.PropertyChanged += Stage_PropertyChanged;
            }

            // Binding runs after every property has been assigned, so bound commands see a fully
            // wired instance.
            PostSharpCommandBinder.BindCommands(this);
        }
        /// <summary>
        /// Dummy variant without CAN, board or REST setup. Position providers are built with null,
        /// and the motor layout is the same as in the quadrant variant.
        /// </summary>
        protected DualBeamViewModel(LeanLocator topas, string sylosLogsFolder, int loggingInterval, string name, int firstMotorIndex, IBeamViewModelInjection injected, ILogger logger, int beamOrigin)
        {

            this.Logger = logger;
            this.Topas = topas;
            SylosLogsRoot = sylosLogsFolder;
            BeamName = name;
            this.LoggingIntervalMs = loggingInterval;
            this.BeamId = beamOrigin;

            //setup pairs of positioners for measurement

            this.BeamController = new BeamController(1, this,
                new Detectors.Dummy.DummyPositionProvider(null),
                new MotorProviderViaTopas4(Topas, firstMotorIndex),
                new MotorProviderViaTopas4(Topas, firstMotorIndex + 1),
                Logger);

            this.SecondBeamController = new BeamController(2, this,
               new Detectors.Dummy.DummyPositionProvider(null),
               new MotorProviderViaTopas4(Topas, firstMotorIndex + 2),
               new MotorProviderViaTopas4(Topas, firstMotorIndex + 3),
               Logger);

            ViewModelInjection = injected;

            OffsetCalculator = new OffsetCalibrationCalculator(this);

            Stages.Add(Positioner1);
            Stages.Add(Positioner2);

            SelectedStage = Stages.FirstOrDefault();

            Positioner1.PropertyChanged += Stage_PropertyChanged;
            Positioner2.PropertyChanged += Stage_PropertyChanged;

            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Camera variant. The cameras list must hold at least two entries, or indexing throws
        /// ArgumentOutOfRangeException. Entries after the second are ignored.
        /// </summary>
        protected DualBeamViewModel(LeanLocator topas, string sylosLogsFolder, int loggingInterval, string name, int firstMotorIndex, List<CameraConnectionConfig> cameras, IBeamViewModelInjection injected, ILogger logger, int beamOrigin)
        {

            this.Logger = logger;
            this.Topas = topas;
            SylosLogsRoot = sylosLogsFolder;
            BeamName = name;
            this.LoggingIntervalMs = loggingInterval;
            this.BeamId = beamOrigin;

            //setup pairs of positioners for measurement

            this.BeamController = new BeamController(1, this,
                CreateCamera(cameras[0]),
                new MotorProviderViaTopas4(Topas, firstMotorIndex),
                new MotorProviderViaTopas4(Topas, firstMotorIndex + 1),
                Logger);

            this.SecondBeamController = new BeamController(2, this,
               CreateCamera(cameras[1]),
               new MotorProviderViaTopas4(Topas, firstMotorIndex + 2),
               new MotorProviderViaTopas4(Topas, firstMotorIndex + 3),
               Logger);

            ViewModelInjection = injected;

            OffsetCalculator = new OffsetCalibrationCalculator(this);

            Stages.Add(Positioner1);
            Stages.Add(Positioner2);

            SelectedStage = Stages.FirstOrDefault();

            Positioner1.PropertyChanged += Stage_PropertyChanged;
            Positioner2.PropertyChanged += Stage_PropertyChanged;

            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Always clears IsSingleOptimizationRunning at the end, because failures are caught and
        /// logged rather than rethrown.
        /// </summary>
        public async Task OptimizeOffsets(bool disableFeedback, bool isSuccessfull, CancellationToken cancel)
        {
            try
            {
                // Feedback is switched off on all stages before the snapshots are taken, so the
                // snapshots reflect the state after the switch.
                foreach (var d in Stages)
                {
                    if (disableFeedback)
                        d.TriggerFeedbackState(false);
                }
                // The snapshot record is stored whether or not the optimization succeeded. Its
                // Wavelength may be NaN.
                LastOptimizationSnapsBeforeOffsets = new OffsetCalculatorResult() { Snaps = Stages.Select(d => d.GetCurrentSnapshot(false)).ToList(), 
                    Wavelength = Injected.GetCurrentTargetWavelength(),
                    IsSuccessfullOptimization = isSuccessfull
                };

                foreach (var stage in Stages)
                {
                    // This condition does not change between iterations, so when it is false no
                    // stage is moved at all.
                    if (isSuccessfull && IsOffsetCalibrationEnabled)
                    {
                        var lambda = Injected.GetCurrentTargetWavelength();
                        // A NaN target wavelength has no offset to look up, so that stage keeps
                        // its position.
                        if (double.IsNaN(lambda))
                        {
                            continue;
                        }
                        // The offset is looked up by the stage's Index, the wavelength and the
                        // selected curve, giving one value per axis.
                        var (xOffset, yOffset) = OffsetCalculator.GetOffset(stage.Index, lambda, SelectedOffsetCurveName);
                        // The X and Y moves run concurrently and both are awaited. A
                        // TaskCanceledException is swallowed, and the loop goes on to the next
                        // stage.
                        try
                        {
                            await Task.WhenAll(
                                MotorHelpers.MoveMotorByOffset(xOffset, stage.XAxisPositioner.Motor, cancel),
                                MotorHelpers.MoveMotorByOffset(yOffset, stage.YAxisPositioner.Motor, cancel));
                        }
                        catch (TaskCanceledException)
                        {

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop, so stages after the failing one are not
                // moved.
                Logger.Error(ex, "Ending optimization failed.");
            }
            IsSingleOptimizationRunning = false;
        }
    }
}
