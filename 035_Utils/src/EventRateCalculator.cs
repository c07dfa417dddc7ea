using System;
using System.ComponentModel;

namespace Utils
{
    /// <summary>
    /// Simple utility for calculating the frequency of some event within a given time 
    /// frame.  
    /// </summary>
    public class EventRateCalculator : System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Event Rate (per second)
        /// </summary>
        public double Rate
        {
            get => rate;
            private set
            {
                // Unchanged values raise no PropertyChanged.
                if (this.rate == value)
                    return;
                this.rate = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(Rate)));
            }
        }
        private double rate;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Call this function every time the event is captured
        /// </summary>
        public void EventHappened()
        {
            // Rate changes only here, so it keeps its last value for as long as no events arrive.
            this.Counter++;

            // Until Reset is first called the period start is DateTime.MinValue, so the first
            // event closes a period at once with a rate near zero.
            if ((DateTime.UtcNow - this.LastPeriodStartUTC) > CalculationRange)
            {
                // The event that closes the period is counted in it. For example, 9 earlier events
                // plus this one over 2.5 seconds give a Rate of 4.
                this.Rate = (double)this.Counter / (DateTime.UtcNow - this.LastPeriodStartUTC).TotalSeconds;
                // Runs before Reset, so a handler still sees the finished period's Counter and
                // LastPeriodStartUTC.
                this.OnNewRate?.Invoke(this.Rate);

                // The next period starts now with a count of zero.
                this.Reset();
            }
        }

        /// <summary>
        /// Optional Action called after each time the rate is calculated
        /// </summary>
        public Action<double> OnNewRate
        {
            get => onNewRate;
            set
            {
                if (object.Equals(this.OnNewRate, value))
                    return;
                this.onNewRate = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(OnNewRate)));
            }
        }
        private Action<double> onNewRate;


        public void Reset()
        {
            this.LastPeriodStartUTC = DateTime.UtcNow;
            this.Counter = 0;
        }

        /// <summary>
        /// This is the current event count for the current period.  Reset after a new
        /// Rate is calculated.  You shouldn't have to deal with this normally if
        /// EventHapppened() is called periodically
        /// </summary>
        public int Counter
        {
            get => counter;
            private set
            {
                if (this.counter == value)
                    return;
                this.counter = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(Counter)));
            }
        }
        private int counter;

        /// <summary>
        /// Start of the current period in utc time.  You shouldn't have to deal with this normally if
        /// EventHapppened() is called periodically
        /// </summary>
        public DateTime LastPeriodStartUTC
        {
            get => lastPeriodStartUTC;
            private set
            {
                if (DateTime.Equals(this.lastPeriodStartUTC, value))
                    return;
                this.lastPeriodStartUTC = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(LastPeriodStartUTC)));
            }
        }
        private DateTime lastPeriodStartUTC;
        
         
        /// <summary>
        ///  When using  EventHapppened() to increment the internal count, 
        ///  this is what determines when the rate will be calculated.
        /// </summary>
        public TimeSpan CalculationRange
        {
            get => this.calculationRange;
            set
            {
                if (TimeSpan.Equals(this.calculationRange, value))
                    return;
                this.calculationRange = value;
                this.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(CalculationRange)));
            }
        }
        private TimeSpan calculationRange = TimeSpan.FromMilliseconds(2000);

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Raised on whichever thread called EventHappened or Reset.
            this.PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
