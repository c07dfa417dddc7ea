using System;
using System.Threading;
using System.Windows.Input;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Positioning.Helpers;
using QuadrantsBeamPositioning.Positioning.Models;
using QuadrantsBeamPositioning.Positioning.ViewModels;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.ViewportManagers;
using SyviMex;
using Utils;

namespace QuadrantsBeamPositioning.Positioning;

public partial class BeamController : IDisposable
{
    #region fields

    /// <summary>
    /// Starts unset behind null!, so it must be assigned before the shutter state is read.
    /// </summary>
    private Func<bool> GetIsShutterOpen { get; set; } = null!;

    #endregion
}

public partial class BeamController
{
    #region properties

        /// <summary>
        /// A Mutex must be released on the thread that acquired it, and it holds an OS handle, so
        /// it belongs in Dispose.
        /// </summary>
        private Mutex DataLogMutex { get; } = new();

        private IBeamPositionerInjection Injected { get; } = null!;

        private object LogLock { get; } = null!;

    #endregion
}

public partial class BeamController
{
    #region properties

        /// <summary>
        /// Beam X and Y both move, so points arrive in no X order; FIFO keeps only the newest 100
        /// points for the parametric trace.
        /// </summary>
        public XyDataSeries<double, double> ParametricBeamPositionSeries { get; } = new()
        {
            AcceptsUnsortedData = true,
            FifoCapacity = 100,
        };

        public BeamPosition LastPosition { get; private set; } = null!;

        public IViewportManager CurrentViewPortManager { get; } = null!;

        public BeamSettings Settings { get; set; } = null!;

        private IViewportManager SymmetricalViewPortManager { get; } = new SymmetricDefaultViewportManager();

        public BeamPosition? LastPositionSwapInvariant { get; private set; }

        private SylosLogHandler DataLogger { get; } = null!;

        private UpdateStateHelper SylosLogLooper { get; } = new();

        public string CalibrationErrorMessage { get; private set; } = null!;

        private BeamPosition? LastPositionRaw { get; set; }

        public SafetyChecker? SafetyChecker { get; } = null;

        private readonly UpdateStateHelper? positionStateHelper;

        private SingleAxisPositioner? primaryAxisPositioner;

        private BeamSettings settings = null!;

        private readonly IBeamPositionProvider positionProvider = null!;

        private SingleAxisPositioner? secondaryAxisPositioner;

        /// <summary>
        /// MinValue makes the first elapsed-time comparison always large, so the first check is
        /// never skipped.
        /// </summary>
        private DateTime lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// MaxValue marks not yet started; time elapsed since it comes out negative.
        /// </summary>
        private DateTime startTime = DateTime.MaxValue;

        private bool isRunning = false;

        private DateTime lastUpdateTime = DateTime.MinValue;

        private readonly ICommand? pendingCommand;

        #endregion
}
