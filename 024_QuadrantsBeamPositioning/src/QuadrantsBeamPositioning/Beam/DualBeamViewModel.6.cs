using Cameras.Shared;
using EvmeVia.Abstractions;
using EvmeVia.WpfTools;
using MoreLinq;
using Newtonsoft.Json;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Positioning.Models;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel : IBeamPositionerInjection, IOffsetCalibrationCalculatorInputs, BeamPositioning.Models.IBeamStabilization
    {
        #region IBeamPositionerInputs
        /// <summary>
        /// The setters are private, so only this partial class can assign these commands; the view
        /// can bind to and invoke them but cannot replace them.
        /// </summary>
        public ICommand MoveSelectedStageHorizontalCommand { get; private set; }
        public ICommand MoveSelectedStageVerticalCommand { get; private set; }
        public ICommand StopOptimizeTriggerDelayCommand { get; private set; }
        #endregion

        #region IOffsetCalibrationCalculatorInputs
        /// <summary>
        /// These act on the offset positions stored for the current wavelength, so the wavelength
        /// in effect when the command runs decides which entry changes.
        /// </summary>
        public ICommand SetOffsetPositionsFromCurrentPositionCommand { get; private set; }
        public ICommand ClearOffsetPositionForCurrentWavelengthCommand { get; private set; }
        public ICommand MarkCurrentPositionAsDefaultCommand { get; private set; }

        #endregion

        #region IStabilizerInputs
        public ICommand SwitchSelectedStageCommand { get; private set; }

        #endregion
    }
}
