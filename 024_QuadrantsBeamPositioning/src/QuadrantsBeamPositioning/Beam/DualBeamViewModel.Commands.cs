using PostSharp.Patterns.Xaml;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Positioning.Models;
using System.Windows.Input;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel : IBeamPositionerInjection, IOffsetCalibrationCalculatorInputs, BeamPositioning.Models.IBeamStabilization
    {
        #region IBeamPositionerInputs
        /// <summary>
        /// The setters are private, so only this partial class can assign these commands; the view
        /// can bind to and invoke them but cannot replace them.
        /// All manual stage moves, stage switching and taking offsets from the current position
        /// share one can-execute rule, so they are enabled and disabled together.
        /// </summary>
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand MoveSelectedStageHorizontalCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand MoveSelectedStageVerticalCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanStopOptimization))]
        public ICommand StopOptimizeTriggerDelayCommand { get; private set; }
        #endregion

        #region IOffsetCalibrationCalculatorInputs
        /// <summary>
        /// These act on the offset positions stored for the current wavelength, so the wavelength
        /// in effect when the command runs decides which entry changes.
        /// </summary>
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand SetOffsetPositionsFromCurrentPositionCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanClearCelibrationPositions))]
        public ICommand ClearOffsetPositionForCurrentWavelengthCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanSetDefaultPosition))]
        public ICommand MarkCurrentPositionAsDefaultCommand { get; private set; }

        #endregion

        #region IStabilizerInputs
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand SwitchSelectedStageCommand { get; private set; }

        #endregion
    }
}
