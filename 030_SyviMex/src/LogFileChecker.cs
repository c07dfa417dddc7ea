/*
 * Watches the tail of per-device daily log files and turns the newest value of each into an ok or
 * not-ok state. A LogFileChecker first reads the last bytes of today's file. After that it hands
 * off to a watcher that returns only newly added rows. Each check then passes the latest value to
 * a predicate, or uses IgnoreLackOfData when data is absent or older than MaxValueAge.
 * LogFileCheckingComponent keeps CheckerParams and Checkers aligned by index. On every IsOk change
 * of a checker it pushes signals into Rx subjects and recomputes HasFailures and HasWarnings.
 */
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace SyviMex
{
    /// <summary>
    /// One periodic check of a single device and data type; settings such as MaxValueAge,
    /// IgnoreLackOfData and the predicate should be set before Start, because the first check runs
    /// immediately.
    /// </summary>
    public class LogFileChecker : INotifyPropertyChanged
    {
        /// <summary>
        /// The default accepts every value, so a checker without an expression reports any fresh
        /// value as ok.
        /// </summary>
        private Func<double, bool> _DecideIfValueIsGood = x => true;
        public Func<double, bool> DecideIfValueIsGood    // returns true if datapoint is good
        {
            get => _DecideIfValueIsGood; set
            {
                // Delegate equality compares target and method, so assigning the same bound method
                // again raises no event.
                if (Equals(_DecideIfValueIsGood, value)) return;
                _DecideIfValueIsGood = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A null or blank expression returns false and leaves the current predicate in place; a
        /// parse error is traced, returns false and also keeps the previous predicate.
        /// </summary>
        public bool TrySetDecideIfValueIsGoodWithMxParserExpression(string expression)   // if valid function was given, return true, otherwise it asserts false
        {

            if (string.IsNullOrWhiteSpace(expression) == false)
            {
                MxParserChecker checker = new MxParserChecker();
                string err = checker.CreateReturnError(expression);
                if (string.IsNullOrWhiteSpace(err) == true)
                {
                    // The delegate is bound to this checker instance, which therefore lives as
                    // long as the predicate is assigned.
                    DecideIfValueIsGood = checker.CalculateValue;
                    return true;
                }
                else
                {
                    Trace.WriteLine("error in mxParser function: " + expression + "       " + err);
                    return false;
                }
            }
            return false;
            
        }
        #region event stuff

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion event stuff

        private bool _IsOkValue = true;
        /// <summary>
        /// Raises change notifications for both IsOk and itself, so a change made through IsOk
        /// reaches listeners twice, once from here and once from the IsOk setter.
        /// </summary>
        private bool _IsOk
        {
            get => _IsOkValue; set
            {
                if (_IsOkValue == value) return;
                _IsOkValue = value;
                OnPropertyChanged(nameof(IsOk));
                OnPropertyChanged(nameof(_IsOk));
            }
        }

        public bool IsOk
        {
            get => _IsOk;
            set
            {
                // The early return means the failure branch runs only on a true-to-false
                // transition, so FailedSince marks the start of the current failure, not the
                // latest failing check.
                if (value == _IsOk) return;
                _IsOk = value;
                if (value == false)
                {
                    HasEverFailed = true;
                    IsAcked = false;    // trigger shows false as well -> you cannot ack something that is ok
                    FailedSince = DateTime.Now;
                }
                OnPropertyChanged(nameof(IsOk));
            }
        }

        private CancellationToken Cancel { get; }

        private double? _LastValue;
        public double? LastValue
        {
            get => _LastValue;
            set
            {
                // No equality check here, so every read notifies listeners even when the value is
                // unchanged.
                _LastValue = value;
                OnPropertyChanged();
            }
        }


        public string Device { get; }
        public bool IsToFailure { get; }    // if true, this is a failure indicator 
        public string DataType { get; }
        public string CheckedPropertyName { get; }
        private DateTime _FailedSince;
        public DateTime FailedSince
        {
            get => _FailedSince; private set
            {
                if (DateTime.Equals(_FailedSince, value)) return;
                _FailedSince = value;
                OnPropertyChanged();
            }
        }
        private double _CheckingPeriodSeconds;
        /// <summary>
        /// Read again at the start of each loop iteration, so a new period takes effect after the
        /// delay already running.
        /// </summary>
        public double CheckingPeriodSeconds
        {
            get => _CheckingPeriodSeconds; set
            {
                if (_CheckingPeriodSeconds == value) return;
                _CheckingPeriodSeconds = value;
                OnPropertyChanged();
            }
        }

        private DalvoliaLogFileWatcher _Watcher;
        public DalvoliaLogFileWatcher Watcher { get => _Watcher; private set { if (Equals(_Watcher, value)) return; _Watcher = value; OnPropertyChanged(); } }

        private bool _IgnoreLackOfData;
        public bool IgnoreLackOfData
        {
            get => _IgnoreLackOfData; set
            {
                if (_IgnoreLackOfData == value) return;
                _IgnoreLackOfData = value;
                OnPropertyChanged();
            }
        }

        private double _MaxValueAge;
        /// <summary>
        /// Age limit in seconds for the newest entry; zero or less switches the age test off, which
        /// changes how polls without new rows are judged in CheckOk.
        /// </summary>
        public double MaxValueAge
        {
            get => _MaxValueAge; set
            {
                if (_MaxValueAge == value) return;
                _MaxValueAge = value;
                OnPropertyChanged();
            }
        }


        private DateTime _LastValueTimeStamp;
        public DateTime LastValueTimeStamp
        {
            get => _LastValueTimeStamp; private set
            {
                if (DateTime.Equals(_LastValueTimeStamp, value)) return;
                _LastValueTimeStamp = value;
                OnPropertyChanged();
            }
        }

        private bool _IsAcked = false;

        public bool IsAcked
        {
            get => _IsAcked; set
            {
                if (_IsAcked == value) return;
                _IsAcked = value;
                OnPropertyChanged();
            }
        }

        public void Ack()
        {
            IsAcked = true;
        }
        private bool _HasEverFailed = false;
        public bool HasEverFailed
        {
            get => _HasEverFailed; private set
            {
                if (_HasEverFailed == value) return;
                _HasEverFailed = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only stores the arguments; nothing is read until Start is called.
        /// </summary>
        public LogFileChecker(string device, string dataType, string checkedPropertyName, double checkingPeriodSeconds, bool isToFailure,
            CancellationToken cancel
            )
        {
            Device = device;
            DataType = dataType;
            CheckedPropertyName = checkedPropertyName;
            CheckingPeriodSeconds = checkingPeriodSeconds;
            IsToFailure = isToFailure;
            Cancel = cancel;
        }

        /// <summary>
        /// The first check runs synchronously on the caller's thread and is not wrapped in a try,
        /// so its exceptions reach the caller; later checks run in the background loop.
        /// </summary>
        public void Start()
        {
            CheckOk();
            CheckInLoop();
        }

        private void CheckOk()  // first time, read from entire log file, afterwards, only read newly added entries
        {
            // While no watcher exists, every poll retries reading the file tail, so a file that
            // appears later in the day is picked up.
            if (Watcher == null)
            {
                var timeStampValueTuple = GetTodaysLastMeasurement();
                if (timeStampValueTuple != null)
                {
                    // The watcher is given the timestamp of the last measurement found, and
                    // becomes the data source for all later polls.
                    Watcher = new DalvoliaLogFileWatcher(Device, DataType, timeStampValueTuple.Item1, 1.0);
                    Trace.WriteLine($@"started new dalvolia log file watcher {Device}\{DataType}");
                    LastValueTimeStamp = timeStampValueTuple.Item1;
                    // Example: MaxValueAge 60 and a last entry 30 s old uses the value; if the
                    // entry is 90 s old, or MaxValueAge is 0, the method falls through without
                    // setting LastValue, and IsOk keeps its previous state until the next poll.
                    if (MaxValueAge > 0)
                    {
                        if ((DateTime.Now - timeStampValueTuple.Item1).TotalSeconds < MaxValueAge)
                        {
                            LastValue = timeStampValueTuple.Item2;
                            SetIsOkWithLastValue();
                            return;
                        }

                    }
                }
                else
                {
                    // No file or no parsed entry: Watcher stays null, so the next poll tries the
                    // initial read again.
                    SetLastValueNull();
                    return;
                }
            }
            else
            {
                var newReads = Watcher.GetNewData();
                if (newReads.Count > 0)
                {
                    // The timestamp is updated before the age test, so even a stale batch moves
                    // LastValueTimeStamp forward.
                    LastValueTimeStamp = newReads.XValues.Last();
                    // Example: MaxValueAge 60 and newest row 75 s old counts as lack of data, even
                    // though a row arrived.
                    if ((DateTime.Now - LastValueTimeStamp).TotalSeconds > MaxValueAge && MaxValueAge > 0)
                    {
                        SetLastValueNull();
                        return;
                    }
                    // Only the latest value of the batch is judged; earlier rows in the same batch
                    // are never tested.
                    LastValue = (double?)newReads.LatestYValue;
                    SetIsOkWithLastValue();
                    return;
                }

                // Without new rows, an age limit keeps the last state until the limit is exceeded;
                // without a limit, every poll that brings no new rows counts as lack of data.
                if (MaxValueAge > 0)
                {
                    if ((DateTime.Now - LastValueTimeStamp).TotalSeconds > MaxValueAge)
                    {
                        SetLastValueNull();
                    }
                }
                else
                {
                    SetLastValueNull();
                }
            }
        }

        /// <summary>
        /// A null predicate counts as always good; LastValue.Value needs LastValue set, which both
        /// callers do just before.
        /// </summary>
        private void SetIsOkWithLastValue()
        {
            if (DecideIfValueIsGood == null)
            {
                IsOk = true;
            }
            else
            {
                IsOk = DecideIfValueIsGood(LastValue.Value);
            }

        }
        /// <summary>
        /// Missing or stale data leaves IsOk true only when IgnoreLackOfData is set.
        /// </summary>
        private void SetLastValueNull()
        {
            LastValue = null;
            IsOk = IgnoreLackOfData;
        }

        /// <summary>
        /// Parses only the final part of today's file and returns its last timestamp and value, or
        /// null when the file is absent or yields no rows.
        /// </summary>
        private Tuple<DateTime, double> GetTodaysLastMeasurement()
        {
            SylosLogFileReader reader = new SylosLogFileReader();
            reader.dontCreateCache = true;
            string path = reader.GetLogFileName(DateTime.Now, Device, DataType);
            if (File.Exists(path) == false)
            {
                return null;
            }

            var readData = new SciChart.Charting.Model.DataSeries.XyDataSeries<DateTime, double>();
            FileInfo fileInfo = new FileInfo(path);
            // The offset is clamped at zero: a 150-byte file is read from offset 0, a 5000-byte
            // file from offset 4800.
            reader.readFile1DWithByteOffset(path, 1.0, ref readData, Math.Max(0, fileInfo.Length - 200), out long _);
            if (readData == null || readData.Count == 0)
            {
                return null;
            }
            return Tuple.Create(readData.XValues.Last(), readData.YValues.Last());
        }

        /// <summary>
        /// Returns immediately; the async lambda runs on the thread pool, and the resulting task is
        /// not kept, so the loop is stopped only through the cancellation token.
        /// </summary>
        private void CheckInLoop()
        {
            Task.Factory.StartNew(async () =>
            {
                while (Cancel.IsCancellationRequested == false)
                {
                    // Seconds are converted to milliseconds and truncated, for example 2.5 s
                    // becomes 2500 and 0.0004 s becomes 0.
                    await PutTaskDelay((int)(CheckingPeriodSeconds * 1000), Cancel);
                    // Cancellation during the delay is swallowed by PutTaskDelay, so this test
                    // ends the loop without one more CheckOk.
                    if (Cancel.IsCancellationRequested == true) return;
                    try
                    {
                        CheckOk();
                    }
                    catch (Exception ex)
                    {
                        // Errors are only traced; the loop goes on and retries on the next period.
                        Trace.WriteLine($@"error while checking {Device}\{DataType}: {ex}");
                    }

                }
            });
        }

        /// <summary>
        /// Turns cancellation of the delay into normal completion, so the caller decides by testing
        /// the token itself.
        /// </summary>
        async static Task PutTaskDelay(int milliseconds
            , CancellationToken cancel
            )
        {
            try
            {
                await Task.Delay(millisecondsDelay: milliseconds, cancellationToken: cancel);
            }
            catch (TaskCanceledException)
            {
                
            }
        }
    }

    /// <summary>
    /// Groups the checkers of one log source; members marked DataMember are serialized through the
    /// data contract.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class LogFileCheckingComponent : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Settings for one checker; entry i belongs to Checkers[i].
        /// </summary>
        public class CheckerParameters
        {
            public CheckerParameters() { }

            public string Filename { get; set; }
            public string Message { get; set; }

            private double _PeriodInSeconds;
            public double PeriodInSeconds
            {
                get => _PeriodInSeconds; set => _PeriodInSeconds = value;
            }

            public bool ToFailure { get; set; }
            /// <summary>
            /// Warnings are on by default, so a new entry signals WarningsChanged unless this is
            /// cleared.
            /// </summary>
            public bool ToWarning { get; set; } = true;
            public bool StopOnFailure { get; set; }
            public bool IgnoreLackOfData { get; set; }
            public double MaxValueAge { get; set; }
            public string Function { get; set; } = "";
        }

        #region event stuff

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion event stuff

        #region properties for form
        private double _MaxValueAge = 0;
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MaxValueAge
        {
            get => _MaxValueAge; set
            {
                if (_MaxValueAge == value) return;
                _MaxValueAge = value;
                OnPropertyChanged();
            }
        }


        private double _PeriodInSeconds = 5;
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double PeriodInSeconds
        {
            get => _PeriodInSeconds; set
            {
                if (_PeriodInSeconds == value) return;
                _PeriodInSeconds = value;
                OnPropertyChanged();
            }
        }

        private string _Name;
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get => _Name;
            set
            {
                // Ordinal comparison avoids events when the same text is assigned again; LogFolder
                // is notified too, because it is derived from Name.
                if (string.Equals(_Name, value, StringComparison.Ordinal)) return;
                _Name = value; OnPropertyChanged(nameof(LogFolder)); OnPropertyChanged();
            }
        }


        private string _LogRoot;
        private string LogRoot { get => _LogRoot; set { if (string.Equals(_LogRoot, value, StringComparison.Ordinal)) return; _LogRoot = value; OnPropertyChanged(nameof(LogFolder)); OnPropertyChanged(); } }

        /// <summary>
        /// Path.Combine throws when LogRoot or Name is null.
        /// </summary>
        private string LogFolder
        {
            get { return Path.Combine(LogRoot, Name); }
        }
        #endregion properties for form

        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<CheckerParameters> CheckerParams { get; } = new List<CheckerParameters>();

        /// <summary>
        /// These subjects only ever carry true and serve as signals; subscribers must re-read
        /// HasFailures, HasWarnings or the checkers for the actual state.
        /// </summary>
        protected readonly System.Reactive.Subjects.Subject<bool> FatalFailureOccuredSub = new System.Reactive.Subjects.Subject<bool>();
        public IObservable<bool> FatalFailureOccured => FatalFailureOccuredSub;

        protected readonly System.Reactive.Subjects.Subject<bool> FailuresChangedSub = new System.Reactive.Subjects.Subject<bool>();
        public IObservable<bool> FailuresChanged => FailuresChangedSub;

        protected readonly System.Reactive.Subjects.Subject<bool> WarnignsChangedSub = new System.Reactive.Subjects.Subject<bool>();
        public IObservable<bool> WarningsChanged => WarnignsChangedSub;

        private bool _HasFailures;
        public bool HasFailures
        {
            get => _HasFailures; private set
            {
                if (_HasFailures == value) return;
                _HasFailures = value;
                OnPropertyChanged();
            }
        }

        private bool _HasWarnings;
        public bool HasWarnings
        {
            get => _HasWarnings; private set
            {
                if (_HasWarnings == value) return;
                _HasWarnings = value;
                OnPropertyChanged();
            }
        }

        public Utils.FullyObservableCollection<LogFileChecker> Checkers { get; } = new Utils.FullyObservableCollection<LogFileChecker>();

        public LogFileCheckingComponent(string logRoot)
        {
            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Reacts only to IsOk changes, and to both directions of a change, so recovery also
        /// signals FailuresChanged and WarningsChanged.
        /// </summary>
        private void SingleChecker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var changedChecker = (LogFileChecker)sender;
            if (e.PropertyName == nameof(LogFileChecker.IsOk))
            {
                var index = Checkers.IndexOf(changedChecker);
                // A sender that is not in Checkers throws here, inside the checker's property
                // setter.
                if (index == -1) throw new ArgumentOutOfRangeException();

                var ch = CheckerParams[index];
                if (ch.ToFailure == true)
                {
                    // A fatal signal is sent only when a failure-type checker turns not ok and
                    // StopOnFailure is set.
                    if (ch.StopOnFailure && changedChecker.IsOk == false)
                    {
                        FatalFailureOccuredSub.OnNext(true);
                    }
                    FailuresChangedSub.OnNext(true);
                }
                if (ch.ToWarning == true)
                {
                    WarnignsChangedSub.OnNext(true);
                }
                // The query is lazy and is enumerated once for each Any call below.
                IEnumerable<LogFileChecker> defectCkeckers = Checkers.Where(x => x.IsOk == false);
                // The totals use each checker's IsToFailure, not ToFailure or ToWarning from
                // CheckerParams. Example: two failing checkers, one with IsToFailure true, give
                // HasFailures true; HasWarnings is true only if the other has IsToFailure false.
                HasFailures = defectCkeckers.Any(x => x.IsToFailure == true);
                HasWarnings = defectCkeckers.Any(x => x.IsToFailure == false);
            }
            else
            {
                return; // in this case OnNotify would be called again --> infinite loop
            }
        }

        public bool IsAvailable => true;

        #region IDisposable Support
        private bool disposedValue = false; // Dient zur Erkennung redundanter Aufrufe.
        private CancellationTokenSource cts;

        /// <summary>
        /// Runs its work once; afterwards, a change of IsOk in a checker no longer reaches this
        /// component, and the component's token source is cancelled.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var checker in Checkers)
                    {
                        checker.PropertyChanged -= SingleChecker_PropertyChanged;
                    }

                    cts?.Cancel();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support

    }
}
