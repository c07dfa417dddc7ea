/*
 * Builds one MotorHomingTest per motor index that the motors service reports, keeps every tester's
 * total iteration count equal to CommonIterationCount, and runs a timer-driven shutter toggle
 * test. Testers are rebuilt when motors are added to the motors view model collection or when the
 * services provider reports a connection. On disconnect, all tests stop and the shutter test is
 * switched off. The shutter test uses a System.Threading.Timer that is disposed and recreated
 * whenever the on/off flag or the period changes, and each tick flips the shutter until an
 * iteration limit is reached.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using MoreLinq;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    [NotifyPropertyChanged(InheritedOnly = true)]
    [XamlCommandAspectProviderIgnore]
    public class TestingWorkbenchViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Stays null until the shutter test is first switched on, and TurnShutterTestOnOff
        /// replaces it on each run.
        /// </summary>
        private Timer ShutterTestTimer;
        private ServicesProvider Services { get; }
        private IAllMotorsViewModel AllMotorsViewModel { get; }

        public System.Collections.ObjectModel.ObservableCollection<MotorHomingTest> MotorTests { get; private set; } = new System.Collections.ObjectModel.ObservableCollection<MotorHomingTest>();

        int _CommonIterationCount = 100;
        public int CommonIterationCount
        {
            get => _CommonIterationCount;
            set
            {
                if (_CommonIterationCount == value)
                {
                    return;
                }

                _CommonIterationCount = value;

                // Pushes the new count to existing testers; testers created later receive it
                // through the same call at the end of CreateTesters.
                SetIterationCountForTesters();
            }

        }

        bool _IsShutterTestOn = false;
        public bool IsShutterTestOn
        {
            get => _IsShutterTestOn;
            set
            {
                if (_IsShutterTestOn == value)
                {
                    return;
                }

                _IsShutterTestOn = value;
                OnPropertyChanged();

                // Turning the test on restarts the timer and resets ShutterIterations; turning it
                // off only disposes the running timer.
                TurnShutterTestOnOff();
            }
        }

        int _ShutterPeriodInMs = 300;

        public int ShutterPeriodInMs
        {
            get => _ShutterPeriodInMs;
            set
            {
                if (ShutterPeriodInMs == value)
                {
                    return;
                }

                // Out-of-range values are silently ignored: setting 5 or 200000 keeps the previous
                // period.
                if (value < 10 || value > 100_000)
                {
                    return;
                }

                _ShutterPeriodInMs = value;

                // If the test is running, this restarts the timer with the new period, which also
                // resets ShutterIterations to 0.
                TurnShutterTestOnOff();
            }
        }

        int _StopShutterAfterNIterations = 5000;
        public int StopShutterAfterNIterations
        {
            get => _StopShutterAfterNIterations;
            set
            {
                if (_StopShutterAfterNIterations == value)
                {
                    return;
                }

                // The timer callback reads this on every tick, so a new limit applies from the
                // next tick without a restart.
                _StopShutterAfterNIterations = value;
            }
        }

        int _ShutterIterations = 0;
        public int ShutterIterations
        {
            get => _ShutterIterations;
            // Only TurnShutterTestOnOff and the timer callback change this value.
            private set
            {
                if (_ShutterIterations == value)
                {
                    return;
                }

                _ShutterIterations = value;
                OnPropertyChanged();
            }
        }

        public TestingWorkbenchViewModel(
            ServicesProvider servicesProvider,
            IAllMotorsViewModel allMotorsViewModel)
        {
            Services = servicesProvider;
            AllMotorsViewModel = allMotorsViewModel;

            // Both subscriptions are removed again in Dispose.
            AllMotorsViewModel.Motors.CollectionChanged += Motors_CollectionChanged;
            Services.PropertyChanged += Services_PropertyChanged;
            PostSharpCommandBinder.BindCommands(this);
        }

        private void Motors_CollectionChanged(
            object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions trigger a rebuild; removals and resets leave the current testers in
            // place.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                CreateTesters();
            }
        }

        private void Services_PropertyChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ServicesProvider.IsConnected))
            {
                if (Services.IsConnected)
                {
                    CreateTesters();
                }
                else
                {
                    MotorTests.ForEach(x => x.StopTest());
                    IsShutterTestOn = false;
                }
            }
        }

        /// <summary>
        /// If the service's motor count differs from the view model's, it returns and leaves the
        /// current testers untouched. For example, 3 reported against 2 held changes nothing until
        /// the next Add. If the query throws, the exception is logged and idx stays empty, so the
        /// old testers are stopped and cleared and none are created.
        /// </summary>
        private void CreateTesters()
        {
            System.Collections.Generic.List<int> idx = new System.Collections.Generic.List<int>();

            try
            {
                idx = Services.MotorsService.GetAllProperties().Motors.Select(x => x.Index).ToList();

                if (idx.Count != AllMotorsViewModel.Motors.Count)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
            }

            MotorTests.ForEach(x => x.StopTest());
            MotorTests.Clear();

            foreach (int item in idx)
            {
                // Each tester gets the view model motor with the same index, or null if no motor
                // has that index.
                this.MotorTests.Add(new MotorHomingTest(
                this.Services
                , item
                , Services.SerialNumber
                , Services.DeviceModel
                , AllMotorsViewModel.Motors.FirstOrDefault(d => d.Motor.Index == item)));
            }

            // Applies CommonIterationCount to the newly created testers.
            SetIterationCountForTesters();
            OnPropertyChanged(nameof(MotorTests));
        }

        private void InvertShutter()
        {
            try
            {
                // The shutter state is read and then written back inverted; any exception is
                // swallowed so the timer keeps ticking.
                bool isOpen = Services.ShutterInterlockService.GetIsShutterOpen();
                Services.ShutterInterlockService.SetOpenCloseShutter(!isOpen);
            }
            catch (Exception)
            {
            }
        }

        private void TurnShutterTestOnOff()
        {
            // Disposing first means that only the newly created timer, if any, stays scheduled.
            ShutterTestTimer?.Dispose();

            if (IsShutterTestOn)
            {
                ShutterIterations = 0;
                // A due time of 0 fires the first callback at once, then every ShutterPeriodInMs
                // on a thread-pool thread.
                ShutterTestTimer = new Timer(
                ShutterTimerCallback
                , null
                , 0
                , ShutterPeriodInMs);
            }
        }

        private void ShutterTimerCallback(
            object? state)
        {
            // Covers a tick already queued when the test was switched off.
            if (!IsShutterTestOn)
            {
                return;
            }

            // With a limit of 5000, ticks 1 to 5000 each invert the shutter. On tick 5001 the
            // count equals the limit, so the test switches itself off, and that disposes the timer
            // from inside its own callback.
            if (ShutterIterations >= StopShutterAfterNIterations)
            {
                IsShutterTestOn = false;
                return;
            }

            ShutterIterations++;

            InvertShutter();
        }

        private void SetIterationCountForTesters()
        {
            MotorTests.ForEach(x => x.TestTotalIterations = CommonIterationCount);
        }

        [PostSharpCommand]
        public ICommand RestartServerApplicationCommand { get; private set; }

        public void RestartServerApplication()
        {
            Services.GeneralInformationService.RestartApplication();
        }

        [PostSharpCommand]
        public ICommand StartAllMotorsHomingTestCommand { get; private set; }

        public void StartAllMotorsHomingTest()
        {
            MotorTests.ForEach(x => x.StartTest());
        }

        [PostSharpCommand]
        public ICommand StopAllMotorsHomingTestCommand { get; private set; }

        public void StopAllMotorsHomingTest()
        {
            MotorTests.ForEach(x => x.StopTest());
        }

        [PostSharpCommand]
        public ICommand ClearAllMotorsHomingResultsCommand { get; private set; }

        public void ClearAllMotorsHomingResults()
        {
            MotorTests.ForEach(x => x.ClearResults());
        }


        /// <summary>
        /// INotifyPropertyChanged implementaiton
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));


        /// <summary>
        /// Adds the device serial number under "SN" and the device model under "Model" to each
        /// telemetry event passed in.
        /// </summary>
        [ModifyTelemetry]
        private void ModifyTelemetryData(EventTelemetry data)
        {
            data.Properties.Add("SN", this.Services.SerialNumber);
            data.Properties.Add("Model", this.Services?.DeviceModel);
        }


        #region IDisposable Support

        [XamlCommandAspectProviderIgnore]
        public void Dispose() => Dispose(disposing: true);

        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing. With disposing false, it skips
        /// the unhooking, test stopping and timer disposal but still sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    AllMotorsViewModel.Motors.CollectionChanged -= Motors_CollectionChanged;
                    Services.PropertyChanged -= Services_PropertyChanged;

                    MotorTests?.ForEach(x => x.StopTest());
                    ShutterTestTimer?.Dispose();
                }

                disposedValue = true;
            }
        }

        private bool disposedValue = false; // To detect redundant calls

        #endregion IDisposable Support
    }
}
