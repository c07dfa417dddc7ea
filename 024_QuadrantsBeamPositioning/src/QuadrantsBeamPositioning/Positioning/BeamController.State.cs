/*
 * Holds the state of BeamController, spread over partial declarations: a shutter-state delegate,
 * injected dependencies, a lock for logging, a chart series of recent beam positions, viewport
 * managers, settings, the latest positions, a calibration error message and two timestamps.
 */
using System;
using BeamPositioning.Models;
using QuadrantsBeamPositioning.Positioning.Models;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.ViewportManagers;
using Utils;

namespace QuadrantsBeamPositioning.Positioning;

public partial class BeamController : IDisposable
{
    #region fields

    /// <summary>
    /// Starts as null!, so it must be assigned before it is invoked.
    /// </summary>
    private Func<bool> GetIsShutterOpen { get; set; } = null!;

    #endregion
}

public partial class BeamController
{
    #region properties

        private IBeamPositionerInjection Injected { get; } = null!;

        /// <summary>
        /// Guards the log handler, which the logging timer writes to and Dispose closes.
        /// </summary>
        private object LogLock { get; } = new();

    #endregion
}

public partial class BeamController
{
    #region properties

        /// <summary>
        /// Unsorted data is accepted because the points form an x/y path, not a time series;
        /// FifoCapacity keeps only the newest 100 points and drops older ones as new ones arrive.
        /// </summary>
        public XyDataSeries<double, double> ParametricBeamPositionSeries { get; } = new()
        {
            AcceptsUnsortedData = true,
            FifoCapacity = 100,
        };

        public BeamPosition LastPosition { get; private set; } = null!;

        public IViewportManager CurrentViewPortManager { get; } = null!;

        public BeamSettings Settings { get; set; } = new();

        private IViewportManager SymmetricalViewPortManager { get; } = new SymmetricDefaultViewportManager();

        public BeamPosition? LastPositionSwapInvariant { get; private set; }

        public string CalibrationErrorMessage { get; private set; } = "";

        private BeamPosition? LastPositionRaw { get; set; }

        private readonly UpdateStateHelper? positionStateHelper;

        private readonly IBeamPositionProvider positionProvider = null!;

        /// <summary>
        /// MinValue is earlier than any real timestamp.
        /// </summary>
        private DateTime lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// MaxValue is later than any real timestamp until it is set.
        /// </summary>
        private DateTime startTime = DateTime.MaxValue;

    #endregion
}
