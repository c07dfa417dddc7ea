/*
 * Holds the state of a beam-position controller split across partial files: a lock, update
 * helpers, user commands, one positioner per axis, cancellation sources and a logger. The
 * connection checker, position averager and beam position provider are built only when first read,
 * not at construction. PostSharp's [NotifyPropertyChanged] raises PropertyChanged for the public
 * properties.
 */
using BeamPositioning.Models;
using PostSharp.Patterns.Model;
using QuadrantsBeamPositioning.Positioning.Helpers;
using Serilog;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Utils;

namespace QuadrantsBeamPositioning.Positioning
{
    [NotifyPropertyChanged]
    public partial class BeamController : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Locks and sync
        object ChangeStateLock { get; } = new();
        UpdateStateHelper connectionStateHelper;
        UpdateStateHelper Looper { get; set; }
        #endregion

        #region Commands
        public ICommand StopCalibrationCommand { get; private set; }
        public ICommand CalibrateCommand { get; private set; }
        public ICommand TestPositioningCommand { get; private set; }
        #endregion

        #region Altering params
        public SingleAxisPositioner XAxisPositioner { get; set; }
        public SingleAxisPositioner YAxisPositioner { get; set; }
        #endregion

        ConnectionChecker connectionMonitor;
        /// <summary>
        /// Built by PrepareConnectionChecker on first read and cached in connectionMonitor for
        /// later reads.
        /// </summary>
        public ConnectionChecker ConnectionChecker => connectionMonitor ??= PrepareConnectionChecker();

        #region Beam position provider
        PositionAverager averager;
        /// <summary>
        /// Same lazy pattern: InitializeAverager runs only while averager is still null.
        /// </summary>
        PositionAverager BeamPositionAverager => averager ??= InitializeAverager();
        CancellationTokenSource StabilizationSystemTestCTS { get; set; }
        /// <summary>
        /// Cancelled when the controller is disposed; the calibration and the positioning test
        /// are linked to it.
        /// </summary>
        CancellationTokenSource cancelSource = new CancellationTokenSource();
        CancellationTokenSource CalibrationCTS { get; set; }
        IBeamPositionProvider _bpp;
        public IBeamPositionProvider BeamPositionProvider
        {
            get
            {
                var ret = _bpp;
                // When no provider is set yet, SetBeamPositionProvider is asked to assign _bpp,
                // and whatever _bpp holds afterwards is returned, so a call that leaves it null
                // yields null.
                if (ret is null)
                {
                    SetBeamPositionProvider();
                    ret = _bpp;
                }
                return ret;
            }
        }
        #endregion

        #region Limits color hints
        public Brush OnTargetBrushColorHint => Convert(LimitColorHintOk);

        /// <summary>
        /// True only when both conditions hold; for example, a beam on target but short of power
        /// gives false, and the brush above follows this value.
        /// </summary>
        public bool LimitColorHintOk => IsBeamOnTarget && HasEnoughPower;
        #endregion

        #region Zero offset
        public ICommand SetCurrentPositionAsZeroCommand { get; private set; }
        public ICommand ClearZeroOffsetCommand { get; private set; }
        #endregion

        #region Logging
        ILogger logger = Serilog.Log.ForContext<BeamController>();
        DateTime lastErrorTime;
        ILogger Logger => logger;
        #endregion
    }
}
