namespace QuadrantsBeamPositioning.Positioning
{
    using System;
    using System.Threading;
    using BeamPositioning.Models;
    using SciChart.Charting.ViewportManagers;
    using Serilog;
    using SyviMex;
    using Utils;
    using QuadrantsBeamPositioning.Positioning.Helpers;
    using QuadrantsBeamPositioning.Positioning.Models;
    using SciChart.Charting.Model.DataSeries;

    public partial class BeamController : IDisposable
    {
        private bool isRunning;
        private DateTime lastUpdateTime;
        private DateTime lastCheckTime;
        private DateTime startTime;
        private IViewportManager viewportManager;
        private XyDataSeries<double, double> beamPlotSeries;
        private BeamPosition currentPosition;
        private BeamPosition previousPosition;
        private BeamPosition averagedPosition;
        private bool isReady;
        private SafetyChecker safetyChecker;
        private bool hasStarted;
        private TimeSpan interval;
        private int retryCount;
        private bool isPaused;
        private bool isStopping;
        private bool isLogging;
        private bool isDisposed;
        private string statusMessage;
        private SylosLogHandler logHandler;
        private UpdateStateHelper positionStateHelper;
        private ILogger logger;
        private DateTime lastErrorTime;
        private PositionAverager averager;
        private ConnectionChecker connectionMonitor;
        private UpdateStateHelper connectionStateHelper;
        /// <summary>
        /// Separate from logCancellation, so cancelling one token source leaves work tied to the
        /// other running.
        /// </summary>
        private CancellationTokenSource cancelSource;
        private CancellationTokenSource logCancellation;
        private IBeamPositionerInjection positionerInjection;
        private object positionLock;
        /// <summary>
        /// A Mutex, unlike the lock objects, is owned by a thread and must be released on the
        /// thread that acquired it.
        /// </summary>
        private Mutex instanceMutex;
        private object feedbackLock;
        private bool isCalibrated;
        private bool isEnabled;

        /// <summary>
        /// Getter-only auto-property, so it can be assigned only in a constructor or initializer.
        /// It has its own backing storage and is a separate member from the safetyChecker field.
        /// </summary>
        public SafetyChecker SafetyChecker { get; }
        /// <summary>
        /// Likewise getter-only, and a separate member from the connectionMonitor field.
        /// </summary>
        public ConnectionChecker ConnectionChecker { get; }
    }
}
