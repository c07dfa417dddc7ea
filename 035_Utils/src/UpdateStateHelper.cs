using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// This is  EXPERIMENTAL
    /// 
    /// This is a utility to allow you to perform some state update of some object
    /// at a particular intervals.... For instance if you have an IBN that is changing
    /// state quickly throughout the day, and you don't want to receive every update,
    /// you can use something like this to  periodically read state from the IBN or some object
    /// to update your UI istead...
    /// 
    /// some IBN libraries tend to use sockets calls if you miss a callback then you
    /// will not receive any more updates of callbacks on the same IBN...  These libraries
    /// also sometimes propagate the exceptions from your callback methods in case the exception
    /// triggers some disconnect behavior between libraryorclient and libraryorserver.
    /// 
    /// 
    /// To avoid this problem this utility will capture all exceptions that happen during your callback
    /// function...   You can stop those exceptions from being thrown with  IgnoreExceptions 
    /// </summary>
    public class UpdateStateHelper : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {

        /// <summary>
        /// This is an approximation of whether the callback function is currently being called.  It is
        /// updated immediately before and after the callback function is called from within a
        /// threadpool threads
        /// </summary>
        public bool IsInCallback
        {
            get => isInCallback;
            private set
            {
                if (this.isInCallback == value)
                    return;
                this.isInCallback = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsInCallback)));
            }
        }
        bool isInCallback = false;

        /// <summary>
        /// This is your callback function which will be  called within a threadpool thread
        /// every  period  milliseconds, after the initial delay.
        /// </summary>
        public Action CallbackAction
        {
            get => callbackAction;
            set
            {
                if (object.Equals(this.callbackAction, value))
                    return;
                this.callbackAction = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(CallbackAction)));
            }
        }
        Action callbackAction;

        public Func<Task> CallbackActionAsync
        {
            get => callbackActionAsync;
            set
            {
                if (object.Equals(this.CallbackActionAsync, value))
                    return;
                this.callbackActionAsync = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(CallbackActionAsync)));
            }
        }
        Func<Task> callbackActionAsync;

        /// <summary>
        /// Optional action for when the callback function throws an exception.  Usefull to changes so other things
        /// can happen as well... like exting the application or something... Use with Ignore exceptions...
        /// </summary>
        public Action OnCallbackFailedAction
        {
            get => onCallbackFailedAction;
            set
            {
                if (object.Equals(this.onCallbackFailedAction, value))
                    return;
                this.onCallbackFailedAction = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(OnCallbackFailedAction)));
            }
        }
        private Action onCallbackFailedAction;



        /// <summary>
        /// This can be used to ignore callbacks, so they do nothing...  If you are using this in
        /// situation where getting the current status is ineffecient or expensive, use this to stop the
        /// callback function from trying to get some status from you..
        /// </summary>
        public bool IgnoreCallback
        {
            get => ignoreCallback;
            set
            {
                if (this.ignoreCallback == value)
                    return;
                this.ignoreCallback = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IgnoreCallback)));
            }
        }
        bool ignoreCallback;

        /// <summary>
        /// When this is true, exceptions thrown in the CallbackAction are logged,
        /// up to ExceptionLogCountLimit of them...
        /// </summary>
        public bool LogExceptions
        {
            get => logExceptions;
            set
            {
                if (this.logExceptions == value)
                    return;
                this.logExceptions = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(LogExceptions)));
            }
        }
        bool logExceptions;

        /// <summary>
        /// This controls how many exceptions are logged...  If callback runs at 100ms...  many
        /// exceptions are likely to get thrown and especially if it is a deterministic error...   
        /// By capping this at some reasonable amount, you may avoid using up all the disk space with
        /// logs...  The logging implementation may provide some shortcirting/throttling instead.. 
        /// This feature is mainly intended for when there is no logging subsystem...
        /// 
        /// By default the limit is   10
        /// </summary>
        public ulong ExceptionLogCountLimit
        {
            get => exceptionLogCountLimit;
            set
            {
                if (this.exceptionLogCountLimit == value)
                    return;
                this.exceptionLogCountLimit = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(ExceptionLogCountLimit)));
            }
        }
        ulong exceptionLogCountLimit = 10;

        /// <summary>
        /// This is count of all the exceptions thrown in the CallbackAction funciton
        /// since this object was created...
        /// </summary>
        public ulong ExceptionCount
        {
            get => exceptionCount;
            private set
            {
                if (this.exceptionCount == value)
                    return;
                this.exceptionCount = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(ExceptionCount)));
            }
        }
        ulong exceptionCount = 0;

        /// <summary>
        /// When this is true, the code with look to ignore exceptions that happen in the CallbackAction...
        /// Which means not rethrowing them...
        /// </summary>
        public bool IgnoreExceptions
        {
            get => ignoreExceptions;
            set
            {
                if (this.ignoreExceptions == value)
                    return;
                this.ignoreExceptions = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IgnoreExceptions)));
            }
        }
        bool ignoreExceptions;



        /// <summary>
        /// Returns whether the last call to the CallbackAction succeeded...   
        /// </summary>
        public bool IsLastCallbackSuccessFull
        {
            get => isLastCallbackSuccessFull;
            private set
            {
                if (this.isLastCallbackSuccessFull == value)
                    return;
                this.isLastCallbackSuccessFull = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsLastCallbackSuccessFull)));
            }
        }
        bool isLastCallbackSuccessFull;


        /// <summary>
        /// Returns the local time when the last Callback to CallbackAction was successfull...
        /// </summary>
        public DateTime LastSuccessCallbackOn
        {
            get => lastSuccessCallbackOn;
            private set
            {
                if (DateTime.Equals(this.lastSuccessCallbackOn, value))
                    return;
                this.lastSuccessCallbackOn = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(LastSuccessCallbackOn)));
            }
        }
        DateTime lastSuccessCallbackOn;


        /// <summary>
        /// Returns the local time when the last Callback to CallbackAction was not successfull...
        /// </summary>
        public DateTime LastFailedCallbackOn
        {
            get => lastFailedCallbackOn;
            private set
            {
                if (DateTime.Equals(this.lastFailedCallbackOn, value))
                    return;
                this.lastFailedCallbackOn = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(LastFailedCallbackOn)));
            }
        }
        /// <summary>
        /// Both timestamps read DateTime.MinValue, and IsLastCallbackSuccessFull reads false, until
        /// the first call finishes.
        /// </summary>
        DateTime lastFailedCallbackOn = DateTime.MinValue;


        private Timer UpdateStateTimer { get; }
        private bool disposedValue = false;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Creates a timer and sets the period...
        /// 
        /// Callback function is called from within a threadpool thread..  Like any IBN you should
        /// watch out for threading issues
        /// </summary>
        /// <param name="period">period between updates</param>
        public UpdateStateHelper(TimeSpan period, Action callBack )
        {
            // Set before the timer is created, because a due time of 0 lets the first tick run
            // before the constructor returns.
            this.CallbackAction = callBack;
            // Fractions of a millisecond are dropped, so a period under 1 ms becomes 0.
            // System.Threading.Timer treats 0 as a single call with no repeats.
            this.UpdateStateTimer = new Timer(this.Callback, null, 0, (int)period.TotalMilliseconds);
        }


        /// <summary>
        /// Creates a timer and sets the period and an initial delay
        /// </summary>
        /// <param name="period">period between updates</param>
        /// <param name="delayStartFor">delay between before the first call to the callback...</param>
        public UpdateStateHelper(TimeSpan period, Action callBack, TimeSpan delayStartFor )
        {
            this.CallbackAction = callBack;
            // The delay is truncated the same way. A negative value other than -1 makes the Timer
            // constructor throw.
            this.UpdateStateTimer = new Timer(this.Callback, null, (int)delayStartFor.TotalMilliseconds, (int)period.TotalMilliseconds);
        }



        /// <summary>
        /// Creates a timer and sets the period...
        /// 
        /// Callback function is called from within a threadpool thread..  Like any IBN you should
        /// watch out for threading issues
        /// </summary>
        /// <param name="period">period between updates</param>
        public UpdateStateHelper(TimeSpan period, Func<Task> callBack)
        {
            this.CallbackActionAsync = callBack;
            this.UpdateStateTimer = new Timer(this.CallbackAsync, null, 0, (int)period.TotalMilliseconds);
        }


        /// <summary>
        /// Creates a timer and sets the period and an initial delay
        /// </summary>
        /// <param name="period">period between updates</param>
        /// <param name="delayStartFor">delay between before the first call to the callback...</param>
        public UpdateStateHelper(TimeSpan period, Func<Task> callBack, TimeSpan delayStartFor)
        {
            this.CallbackActionAsync = callBack;
            this.UpdateStateTimer = new Timer(this.CallbackAsync, null, (int)delayStartFor.TotalMilliseconds, (int)period.TotalMilliseconds);
        }


        async void CallbackAsync(object dummy)
        {
            // The timer keeps firing on pool threads while a call is running. Those ticks return
            // here instead of running alongside it.
            if (this.IsInCallback)
                return;

            // Ticks already queued when Dispose ran still arrive and return here.
            if (this.disposedValue)
                return;

            // Skipped ticks leave the success flag, the timestamps and ExceptionCount untouched.
            if (this.IgnoreCallback)
                return;

            // The flag stays set across the await, so ticks that arrive before the returned task
            // completes are dropped, not queued.
            this.IsInCallback = true;
            try
            {
                // A null CallbackActionAsync, or a null returned task, throws here and is counted
                // as a failure.
                await this.CallbackActionAsync();
                // Local time, set only after the call returns without throwing.
                this.LastSuccessCallbackOn = DateTime.Now;
                this.IsLastCallbackSuccessFull = true;
            }
            catch (Exception e)
            {
                // Counted before the limit test, so with the default limit of 10 only failures 1
                // to 9 are logged. The count is never reset.
                this.ExceptionCount++;
                this.LastFailedCallbackOn = DateTime.Now;
                this.IsLastCallbackSuccessFull = false;
                // Runs before logging and rethrow. If it throws, its exception propagates instead,
                // and the original is neither logged nor rethrown.
                this.OnCallbackFailedAction?.Invoke();
                if (this.LogExceptions && this.ExceptionCount < this.exceptionLogCountLimit)
                    exceptionLogger.logException(e);
                // The rethrown exception leaves an async void method, so no caller can observe it.
                // It surfaces on the pool thread.
                if (!this.IgnoreExceptions)
                    throw;
            }
            finally
            {
                // Cleared even when the exception is rethrown, so later ticks run again.
                this.IsInCallback = false;
            }
        }

        /// <summary>
        /// TimerCallback function for CallbackAction
        /// </summary>
        /// <param name="dummy">this param is not used... it is only needed for the
        ///                     signature of the timer callback...</param>
        private void Callback(object dummy)
        {
            if (this.IsInCallback)
                return;

            if (this.disposedValue)
                return;

            if (this.IgnoreCallback)
                return;

            this.IsInCallback = true;
            try
            {
                this.CallbackAction();
                this.LastSuccessCallbackOn = DateTime.Now;
                this.IsLastCallbackSuccessFull = true;
            }
            catch (Exception e)
            {
                this.ExceptionCount++;
                this.LastFailedCallbackOn = DateTime.Now;
                this.IsLastCallbackSuccessFull = false;
                this.OnCallbackFailedAction?.Invoke();
                if (this.LogExceptions && this.ExceptionCount < this.exceptionLogCountLimit)
                    exceptionLogger.logException(e);
                // Rethrown on the timer's pool thread, where there is no caller to catch it.
                if (!this.IgnoreExceptions)
                    throw;
            }
            finally
            {
                this.IsInCallback = false;
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // Disposing the timer does not stop a call already running. The flag below turns
                // later ticks into no-ops.
                this.UpdateStateTimer?.Dispose();
                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Changes made by the callbacks are raised on a pool thread, so UI bindings receive
            // them off the UI thread.
            this.PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
