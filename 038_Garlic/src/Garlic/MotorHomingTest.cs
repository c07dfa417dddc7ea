/*
 * Runs a repeated homing test on one motor through the motors service and exposes running
 * statistics for data binding. StartTest launches a background task that stops any homing in
 * progress, then loops: home the motor, poll until homing ends, read the last homing result,
 * record it, and drive the motor to its maximum position. The results list is shared between that
 * task and the property getters, so every access goes through one lock, and each change raises
 * PropertyChanged for the figures derived from it. StopTest cancels the token, waits briefly for
 * the task and then stops the motor.
 */
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Accord.Statistics;
using ApplicationInsightsWeaver;
using Mint.Services;
namespace Garlic
{
    [DependencyObjectInstanceAspect]
    public class MotorHomingTest : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [ModifyTelemetry]
        private void ModifyTelemetryData(Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
        {
            data.Properties.Add("SN", SerialNumber);
            data.Properties.Add("Model", DeviceModel);
            data.Properties.Add("MotorIndex", MotorIndex.ToString());
            data.Properties.Add("MotorTitle", MotorTitle);
        }

        #region Private properties
        #endregion


        #region Public properties

        /// <summary>
        /// Holds every recorded homing result for this motor across runs. It is emptied only by
        /// ClearResults, so the counts below include results from earlier runs.
        /// </summary>
        private List<Mint.Services.MotorHomingProcedureResult> _Results = new List<MotorHomingProcedureResult>();
        private List<Mint.Services.MotorHomingProcedureResult> Results
        {
            get { return _Results; }
            set
            {
                // Replacing the list raises change notices for every figure computed from it,
                // because none of them has its own backing field.
                if (Equals(Results, value))
                {
                    return;
                }

                _Results = value;

                OnPropertyChanged(nameof(LatchedPositionDiffAverage));
                OnPropertyChanged(nameof(LatchedPositionDiffStd));
                OnPropertyChanged(nameof(TestsCompletedOk));
                OnPropertyChanged(nameof(CurrentTestCompletionPercent));
                OnPropertyChanged(nameof(TestsFailed));
                OnPropertyChanged(nameof(FailedToReset));
                OnPropertyChanged(nameof(Results));
            }
        }

        /// <summary>
        /// Guards Results, which is written by the background test task and read by the getters,
        /// possibly from the UI thread.
        /// </summary>
        private readonly object _ResultsLock = new object();
        public double LatchedPositionDiffAverage
        {
            get
            {
                lock (_ResultsLock)
                {
                    // Returns NaN when there is no successful result, because Average over an
                    // empty sequence would throw InvalidOperationException.
                    if (!Results.Any(x => x.IsSuccessful))
                    {
                        return double.NaN;
                    }

                    return Results
                        .Where(x => x.IsSuccessful)
                        .Average(x => x.LatchedPositionDifference);

                }
            }
        }
        public double LatchedPositionDiffStd
        {
            get
            {
                lock (_ResultsLock)
                {
                    if (!Results.Any(x => x.IsSuccessful))
                    {
                        return double.NaN;
                    }

                    // Only successful results are used, and each latched position difference is
                    // converted to double so the array can be passed to the Accord
                    // StandardDeviation extension.
                    return Results
                        .Where(x => x.IsSuccessful)
                        .Select(x => (double)x.LatchedPositionDifference)
                        .ToArray()
                        .StandardDeviation();
                }
            }
        }

        public double TestsCompletedOk
        {
            get
            {
                lock (_ResultsLock)
                {
                    return Results.Count(x => x.IsSuccessful);
                }
            }
        }
        public double TestsFailed
        {
            get
            {
                lock (_ResultsLock)
                {
                    return Results.Count(x => !x.IsSuccessful);
                }
            }
        }
        /// <summary>
        /// Becomes true as soon as a single failed result is recorded.
        /// </summary>
        public bool FailedToReset => TestsFailed > 0;

        /// <summary>
        /// Only successes count toward progress. For example, 3 successes out of 10 iterations
        /// gives 3 / 10 * 100 = 30. With 0 iterations the double division gives NaN when there are
        /// no successes and infinity otherwise.
        /// </summary>
        public double CurrentTestCompletionPercent => ((double)TestsCompletedOk) / TestTotalIterations * 100;


        private int _TestTotalIterations = 10;
        public int TestTotalIterations
        {
            get { return _TestTotalIterations; }
            set
            {
                if (_TestTotalIterations == value)
                {
                    return;
                }

                _TestTotalIterations = value;
                OnPropertyChanged(nameof(CurrentTestCompletionPercent));
                OnPropertyChanged(nameof(TestTotalIterations));
            }
        }


        private bool _IsRunning = false;
        public bool IsRunning
        {
            get { return _IsRunning; }
            private set
            {
                if (_IsRunning == value)
                {
                    return;
                }

                _IsRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }



        private int _MotorIndex;
        public int MotorIndex
        {
            get { return _MotorIndex; }
            private set
            {
                if (_MotorIndex == value)
                {
                    return;
                }

                _MotorIndex = value;
                OnPropertyChanged(nameof(MotorIndex));
            }
        }

        private string _MotorTitle;
        public string MotorTitle
        {
            get { return _MotorTitle; }
            private set
            {
                if (string.Equals(_MotorTitle, value))
                {
                    return;
                }

                _MotorTitle = value;
                OnPropertyChanged(nameof(MotorTitle));
            }
        }


        private ServicesProvider ServicesProvider { get; }

        private IMotorsService Service => this.ServicesProvider.MotorsService;

        private IMotorClientViewModel _MotorClientViewModel;

        public IMotorClientViewModel MotorClientViewModel
        {
            get { return _MotorClientViewModel; }
            set
            {
                if (Equals(MotorClientViewModel, value))
                {
                    return;
                }

                _MotorClientViewModel = value;
                OnPropertyChanged(nameof(MotorClientViewModel));
            }
        }

        private string SerialNumber { get; }

        private string DeviceModel { get; }
        #endregion


        /// <summary>
        /// The field order matters here: GetMotorName needs both ServicesProvider and MotorIndex to
        /// be set already. Command binding comes last, once all the state is in place.
        /// </summary>
        public MotorHomingTest(ServicesProvider servicesProvider, int motorIndex, string serialNumber, string deviceMode, IMotorClientViewModel motorViewModel)
        {
            SerialNumber = serialNumber;
            DeviceModel = deviceMode;
            this.ServicesProvider = servicesProvider;
            MotorIndex = motorIndex;
            this.MotorClientViewModel = motorViewModel;
            GetMotorName();
            Utils.PostSharpCommandBinder.BindCommands(this);
        }


        private void GetMotorName()
        {
            try
            {
                // If the lookup throws, the exception is discarded and MotorTitle stays null.
                this.MotorTitle = Service.GetMotorTitle(this.MotorIndex);
            }
            catch (Exception ex)
            {
                ;
            }
        }

        [Utils.PostSharpCommand(ExecuteMethod = nameof(ClearResults))]
        public ICommand ClearMotorHomingResultsCommand { get; private set; }
        public void ClearResults()
        {
            lock (_ResultsLock)
            {
                // The list is cleared in place rather than replaced, so the Results setter does
                // not run; the notices below stand in for the ones it would have raised.
                this.Results.Clear();
            }

            OnPropertyChanged(nameof(LatchedPositionDiffAverage));
            OnPropertyChanged(nameof(LatchedPositionDiffStd));
            OnPropertyChanged(nameof(TestsCompletedOk));
            OnPropertyChanged(nameof(CurrentTestCompletionPercent));
            OnPropertyChanged(nameof(TestsFailed));
            OnPropertyChanged(nameof(FailedToReset));
        }



        private Task _CurrentTestTask = null;
        private Task CurrentTestTask
        {
            get { return _CurrentTestTask; }
            set
            {
                if (Equals(CurrentTestTask, value))
                {
                    return;
                }

                _CurrentTestTask = value;
                OnPropertyChanged(nameof(CurrentTestTask));
            }
        }

        private CancellationTokenSource CancelTest;



        private async Task RunSingleTestIteration(CancellationToken cancel, int maxPosition, bool saveResult)
        {
            // A cancellation request is checked before homing starts, so a cancelled run does not
            // send another homing command.
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            // Send motor home.
            try
            {
                // A failed start is ignored. The polling below then sees the motor as not homing
                // and moves on to read the last result.
                this.Service.StartMotorHoming(MotorIndex);
            }
            catch {; }

            // Wait until homing state becomes false.
            await ContinueWhileTrueAsync(cancel, () => this.Service.GetMotorIsHoming(this.MotorIndex));

            // The result comes from the service's most recent homing, so it depends on the poll
            // above having waited for that homing to finish.
            MotorHomingProcedureResult lastResult = null;

            try
            {
                lastResult = this.Service.GetMotorLastHomingResult(this.MotorIndex);
            }
            catch { ;}

            // When no result can be read, the iteration returns without recording anything and
            // without moving the motor. The caller's loop then simply tries again.
            if(lastResult== null)
            {
                return;
            }

            // The caller passes false for the first iteration of a run, so that first homing's
            // result is discarded and does not affect any count.
            if (saveResult)
            {
                lock (_ResultsLock)
                {
                    Results.Add(lastResult);
                }
            }


            if(!lastResult.IsSuccessful)
            {
                OnPropertyChanged(nameof(TestsFailed));
                OnPropertyChanged(nameof(FailedToReset));
            }
            else
            {
                OnPropertyChanged(nameof(LatchedPositionDiffStd));
                OnPropertyChanged(nameof(LatchedPositionDiffAverage));
                OnPropertyChanged(nameof(TestsCompletedOk));
                OnPropertyChanged(nameof(CurrentTestCompletionPercent));
            }


            // Move to x position.
            if (TestsFailed<=MaxTestsFailed)
            {
                // Move motor till max position
                try
                {
                    this.Service.SetTargetPosition(MotorIndex, maxPosition);
                }
                catch (Exception ex)
                {
                    ;
                }
                // Waits until the move ends, so the next homing starts from the maximum position.
                await ContinueWhileTrueAsync(cancel, () => this.Service.GetMotorIsMoving(this.MotorIndex));
            }

        }

        private int MaxTestsFailed => 2;


        private Task RunTestAsync(CancellationToken cancel)
        {
            // This call runs on the caller's thread and outside the task's try block, so its
            // exceptions reach StartTest's caller, and IsRunning is not yet set when it throws.
            var maxPosition = Service.GetMotorMaximalPosition(MotorIndex);
            // IsRunning is set synchronously, before the task starts, so a second StartTest call
            // made right away returns at its guard.
            IsRunning = true;

            return Task.Run(async () =>
            {
                try
                {
                    // Stop Motor Homing.
                    this.Service.StopMotorHoming(MotorIndex);


                    // Wait until homing stops.
                    await this.ContinueWhileTrueAsync(cancel,
                        () => this.Service.GetMotorIsHoming(this.MotorIndex));


                    // Marks the warm-up homing, whose result is not saved.
                    bool isFirstTest = true;

                    // Repeat test.

                    while (TestsCompletedOk < this.TestTotalIterations)
                    {
                        await RunSingleTestIteration(cancel, maxPosition, !isFirstTest );

                        isFirstTest = false;

                        // With MaxTestsFailed at 2, the run ends after the third recorded failure.
                        if (TestsFailed > MaxTestsFailed)
                        {
                            break;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation from StopTest or the polling helper ends the run without
                    // logging.
                    this.IsRunning = false;
                }
                catch (Exception ex)
                {
                    this.IsRunning = false;

                    Utils.exceptionLogger.logException(ex);
                    Logger.TrackException(new Microsoft.ApplicationInsights.DataContracts.ExceptionTelemetry(ex)
                    {
                        SeverityLevel = Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Error
                    });
                }


                // Runs after both catch blocks as well as on normal completion, so IsRunning
                // always ends false when the task exits.
                this.IsRunning = false;
            });
        }


        [Utils.PostSharpCommand(ExecuteMethod = nameof(StartTest))]
        public ICommand StartMotorHomingTestCommand { get; private set; }
        public void StartTest()
        {
            // Ignored while a run is active, so only one test task and token source exist at a
            // time.
            if (IsRunning)
            {
                return;
            }

            // A fresh token source for each run, because a cancelled source cannot be reset.
            this.CancelTest = new CancellationTokenSource();
            CurrentTestTask = RunTestAsync(CancelTest.Token);
        }


        #region Home Motor Once
        [Utils.PostSharpCommand]
        public ICommand HomeMotorOnceCommand { get; private set; }
        /// <summary>
        /// A single manual homing with no result recording; it is refused while a test runs so it
        /// cannot interfere with the loop's homing and moves.
        /// </summary>
        public void HomeMotorOnce()
        {
            if (IsRunning)
            {
                return;
            }

            try
            {
                this.Service.StartMotorHoming(MotorIndex);
            }
            catch {; }

        }
        #endregion



        [Utils.PostSharpCommand(ExecuteMethod = nameof(StopTestOnUserRequest))]
        public ICommand StopMotorHomingTestCommand { get; private set; }

        public void StopTestOnUserRequest()
        {
            StopTest();
        }
        [IgnoreTelemetry]
        public void StopTest()
        {
            // Nothing to stop if no test was started. CurrentTestTask is reset to null below, so a
            // second call also returns here.
            if (CurrentTestTask == null)
            {
                return;
            }

            try
            {

                // Request cancel.
                CancelTest?.Cancel();

                // Waits at most one second. If the task has not finished by then, execution
                // continues anyway: the task reference is dropped and the motor is stopped while
                // the task may still be exiting.
                CurrentTestTask.Wait(TimeSpan.FromMilliseconds(1000));
                CurrentTestTask = null;
                IsRunning = false;

                // Halts any move or homing the test left in progress, whether or not the task
                // finished within the wait.
                this.Service.StopMotor(MotorIndex);

            }
            catch (TaskCanceledException)
            {
                ;
            }
            catch(Exception ex)
            {
                Utils.exceptionLogger.logException(ex);
            }

        }

        /// <summary>
        /// Method will asynchronously wait for result of the passed [function] to be equal false. 
        /// Between the calls the cancel argument will be checked to cancel the waiting operation.
        /// </summary>
        private async Task ContinueWhileTrueAsync(CancellationToken cancel, Func<bool> function, int periodInMilliseconds=200)
        {
            while(true)
            {
                if (cancel.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                try
                {
                    // An exception from the polled function counts as still true, so polling
                    // continues instead of ending early.
                    if (!function())
                    {
                        break;
                    }

                }
                catch(Exception ex)
                {
                    ;
                }

                // Polls every 200 ms by default. Delay takes the token, so a cancellation during
                // the wait throws TaskCanceledException right away instead of waiting out the
                // period.
                await Task.Delay(periodInMilliseconds, cancel);
            }
        }
    }
}
