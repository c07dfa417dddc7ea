/*
 * Builds a list of wavelength points from a start to an end wavelength at a fixed step. It then
 * drives the output controller through those points on a background task: at each point it sets
 * the wavelength, opens the shutter and waits the dwell time, for a set number of passes or
 * without end. PerformScanWithCurrentParameters rebuilds the points and calls StartScan, which
 * resets the counters and launches the pass loop. The stop methods either set a flag that the loop
 * reads between passes or cancel the shared token source to abort mid-point. The IsActive flag on
 * each point is the loop's only cursor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ApplicationInsightsWeaver;
using Mint;
using Mint.Services;
using Microsoft.ApplicationInsights.DataContracts;
using PropertyChanged;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic {
    [DependencyObjectAspect]
    public class StepWavelengthScannerViewModel : INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// Adds the serial number and device model from Services to each event passed in.
        /// </summary>
        [ModifyTelemetry]
        void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", Services.SerialNumber);
            data.Properties.Add("Model", Services?.DeviceModel);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>A list of all the points the scanner should go through.</summary>
        public FullyObservableCollection<StepScanPoint> ScanPoints { get; } = new FullyObservableCollection<StepScanPoint>();

        public ServicesProvider Services { get; }

        public IOutputControlViewModel OutputControlViewModel { get; }

        private BasicInteractionWithPriority _SelectedInteraction { get; set; }

        /// <summary>
        /// Snaps the bounds to whole wavelengths inside the selected range, rounding the start up
        /// and the end down. For example, a range of 1139.4 to 1620.7 gives 1140 and 1620. It
        /// writes the backing fields directly, and a null selection leaves the previous bounds in
        /// place.
        /// </summary>
        private void RefreshFromToFields() {
            if(SelectedInteraction == null)
                return;

            _MakeScanFromWavelength = Math.Ceiling(SelectedInteraction.OutputRange.From);
            _MakeScanToWavelength = Math.Floor(SelectedInteraction.OutputRange.To);
        }

        [DM]
        public BasicInteractionWithPriority SelectedInteraction {
            get => _SelectedInteraction;
            // Only a real change of interaction resets the bounds, so setting the same interaction
            // again keeps bounds the user has edited.
            set {
                if (Equals(SelectedInteraction, value))
                    return;

                _SelectedInteraction = value;
                RefreshFromToFields();
            }
        }

        [DM]
        public bool RepeatInfiniteNumberOfTimes { get; set; } = false;

        private double _MakeScanFromWavelength { get; set; } = 1140.0;
        [DM]
        public double MakeScanFromWavelength {
            get => _MakeScanFromWavelength;
            set {
                if (MakeScanFromWavelength == value)
                    return;
                _MakeScanFromWavelength = value;
            }
        }

        private double _MakeScanToWavelength { get; set; } = 1620.0;
        [DM]
        public double MakeScanToWavelength {
            get => _MakeScanToWavelength;
            set {
                if (MakeScanToWavelength == value)
                    return;
                _MakeScanToWavelength = value;
            }
        }

        [DM]
        public double ScanStepSize { get; set; } = 10.0;

        [DM]
        public double ScanDwellTime { get; set; } = 5.0;

        [DM]
        public int AToBMovementsRepeatCount { get; set; } = 2;

        [DM]
        public bool CloseShutterBeforeChangingWavelength { get; set; } = false;

        public bool IsDebug { get; }

        private bool _IsScanRunning = false;

        public bool IsScanRunning { get => _IsScanRunning; private set => _IsScanRunning = value; }

        /// <summary>
        /// In infinite mode this counts down from int.MaxValue. With a count of 2 and 1 pass done,
        /// it gives 1.
        /// </summary>
        public int RepeatsLeft { get => (RepeatInfiniteNumberOfTimes ? int.MaxValue : AToBMovementsRepeatCount) - RepeatsDone; }

        private int _RepeatsDone = 0;
        [AlsoNotifyFor(nameof(RepeatsLeft))]
        public int RepeatsDone { get => _RepeatsDone; private set => _RepeatsDone = value; }

        private bool _IsStopScheduledForRangeEnd = false;
        [AlsoNotifyFor(nameof(IsStopScheduled))]
        public bool IsStopScheduledForRangeEnd { get => _IsStopScheduledForRangeEnd; private set => _IsStopScheduledForRangeEnd = value; }

        private bool _IsImmediateStopScheduled = false;
        [AlsoNotifyFor(nameof(IsStopScheduled))]
        public bool IsImmediateStopScheduled { get => _IsImmediateStopScheduled; private set => _IsImmediateStopScheduled = value; }

        public bool IsStopScheduled { get => IsImmediateStopScheduled || IsStopScheduledForRangeEnd; }

        /// <summary>
        /// Replaced on every StartScan; the initial instance lets StopScanImmediately cancel even
        /// before any scan has run.
        /// </summary>
        private CancellationTokenSource _ScanCancelToken = new CancellationTokenSource();
        private CancellationTokenSource ScanCancelToken { get => _ScanCancelToken; set => _ScanCancelToken = value; }

        /// <summary>
        /// The step takes its sign from the scan direction, and positions are computed as start
        /// plus step times index rather than by adding the step repeatedly. From 1140 to 1160 with
        /// step 10 this gives 1140, 1150 and then the end point 1160. If start equals end, or the
        /// step is 0, only the end point is added.
        /// </summary>
        private void AddPointsFromCurrentSelection() {
            double stepSize = Math.Abs(ScanStepSize) * Math.Sign(MakeScanToWavelength - MakeScanFromWavelength);
            int i = 0;
            double pos = MakeScanFromWavelength;
            // For a descending scan, such as 1160 to 1140, the step is -10 and the loop runs while
            // the position is above the end.
            while(stepSize > 0 ? pos < MakeScanToWavelength : stepSize < 0 && pos > MakeScanToWavelength) {
                var point = new StepScanPoint(SelectedInteraction.Type, pos, ScanDwellTime);
                ScanPoints.Add(point);
                i++;
                pos = MakeScanFromWavelength + stepSize * i;
            }
            ScanPoints.Add(new StepScanPoint(SelectedInteraction.Type, MakeScanToWavelength, ScanDwellTime));
        }

        /// <summary>
        /// Does nothing when there are no points. The started task is not kept, so the finally
        /// block is what clears the flags and point markers however the scan ends: by completion,
        /// cancellation or exception.
        /// </summary>
        private void StartScan() {
            if(!ScanPoints.Any())
                return;

            ScanCancelToken = new CancellationTokenSource();
            RepeatsDone = 0;
            IsScanRunning = true;
            Task.Factory.StartNew(async () => {
                try {
                    await PerformScanAllMovementsAsync(ScanCancelToken.Token);
                } finally {
                    foreach(var point in ScanPoints)
                        point.IsActive = false;
                    IsScanRunning = false;
                    IsImmediateStopScheduled = false;
                    IsStopScheduledForRangeEnd = false;
                }
            });
        }

        /// <summary>
        /// The range-end stop is checked only before each pass, so the pass in progress always
        /// reaches its last point. An immediate stop is seen after the pass returns on
        /// cancellation. RepeatsDone is set to the pass index before each pass runs.
        /// </summary>
        private async Task PerformScanAllMovementsAsync(CancellationToken cancel) {
            for(int ii = 0; ii < (RepeatInfiniteNumberOfTimes ? int.MaxValue : AToBMovementsRepeatCount); ii++) {
                RepeatsDone = ii;

                if(IsStopScheduledForRangeEnd)
                    break;

                await PerformSingleScanMovementAsync(cancel);

                if(cancel.IsCancellationRequested)
                    break;
            }
        }

        /// <summary>
        /// Marks the first point active, then visits points in list order until the last one is
        /// done. If setting a wavelength fails, it returns with that point still marked active;
        /// StartScan's cleanup clears the marker.
        /// </summary>
        private async Task PerformSingleScanMovementAsync(CancellationToken cancel) {
            ScanPoints.First().IsActive = true;

            while(true) {
                var point = ScanPoints.FirstOrDefault(x => x.IsActive);

                // When enabled, the shutter stays closed while the wavelength moves and reopens
                // only after the move succeeds.
                if(CloseShutterBeforeChangingWavelength)
                    OutputControlViewModel.IsShutterOpen = false;

                try {
                    if(!(await OutputControlViewModel.SetWavelengthAndWaitTillCompletionAsync(new WavelengthDataSingleInteraction(point.Wavelength, point.Interaction), cancel, 0).ConfigureAwait(false)).IsSuccess)
                        return;

                    OutputControlViewModel.IsShutterOpen = true;
                    // Dwell time is in seconds, so 5.0 becomes a 5000 ms delay. Cancelling the
                    // token ends the delay, or the wavelength wait, with TaskCanceledException,
                    // which ends the pass.
                    await Task.Delay((int)(point.DwellTime * 1000), cancel);
                } catch(TaskCanceledException) {
                    break;
                }

                // IndexOf finds the active point itself, since points do not override equality. A
                // result of -1 gives a next index of 0, which also stops the pass.
                int pointIndex = ScanPoints.IndexOf(point);
                int nextIndex = pointIndex + 1;
                if(nextIndex <= 0 || nextIndex >= ScanPoints.Count)
                    break;

                point.IsActive = false;
                ScanPoints[nextIndex].IsActive = true;
            }
        }

        [PostSharpCommand]
        public ICommand PerformScanWithCurrentParametersCommand { get; private set; }

        [DM]
        public void PerformScanWithCurrentParameters() {
            ScanPoints.Clear();
            AddPointsFromCurrentSelection();
            StartScan();
        }

        [PostSharpCommand]
        public ICommand StopScanOnEndPointCommand { get; private set; }

        [DM]
        public void StopScanOnEndPoint() {
            IsStopScheduledForRangeEnd = true;
        }

        [PostSharpCommand]
        public ICommand StopScanImmediatelyCommand { get; private set; }

        [DM]
        public void StopScanImmediately() {
            IsImmediateStopScheduled = true;
            ScanCancelToken?.Cancel();
        }

        /// <summary>
        /// Starts with the first possible interaction, or null if there is none. In that case the
        /// default bounds of 1140 and 1620 are kept; otherwise they are replaced by the range of
        /// that interaction. Commands are bound last, after the state is set up.
        /// </summary>
        public StepWavelengthScannerViewModel(ServicesProvider servicesProvider, IOutputControlViewModel outputControlViewModel) {
            Services = servicesProvider;
            OutputControlViewModel = outputControlViewModel;
            _SelectedInteraction = OutputControlViewModel.PossibleInteractions.FirstOrDefault();
            RefreshFromToFields();
            PostSharpCommandBinder.BindCommands(this);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Disposing stops any running scan immediately; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(!disposedValue) {
                if(disposing) {
                    StopScanImmediately();
                }

                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// One scan target with its wavelength, interaction and dwell time. The scanner sets
        /// IsActive on exactly the point it is visiting.
        /// </summary>
        public class StepScanPoint : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            public string Interaction { get; }

            private double _Wavelength;
            public double Wavelength { get => _Wavelength; set => _Wavelength = value; }

            private double _DwellTime;
            public double DwellTime { get => _DwellTime; set => _DwellTime = value; }

            private bool _IsActive = false;
            public bool IsActive { get => _IsActive; set => _IsActive = value; }

            public StepScanPoint(string interaction, double wavelength, double dwellTime) {
                Interaction = interaction;
                Wavelength = wavelength;
                DwellTime = dwellTime;
            }
        }
    }

}
