/*
 * Holds one serializable, bindable range of motor positions, bounded by From and To and switched
 * by an enable flag. It answers whether a position lies inside the range and whether a move would
 * reach or pass one of its bounds. IsEnabled, From and To are the data-contract members, while
 * IsSelected is transient UI state. ToString and FromTabulatedString form a tab-separated text
 * round trip of From, To and IsEnabled. Transfer copies those three values through the setters, so
 * bound views are notified.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Abstractions
{
    [DataContract]
    public class ForbiddenMotorPositionRange : INotifyPropertyChanged
    {
        bool isEnabled = true;

        #region Serialized Properties
        [DataMember]
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                OnPropertyChanged();
            }
        }

        double from = new double();
        [DataMember]
        public double From
        {
            get { return from; }
            set
            {
                if (from == value) return;
                from = value;
                // IsValid is computed from From, so its listeners are notified before the From
                // change itself.
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged();
            }
        }

        double to = new double();
        [DataMember]
        public double To
        {
            get { return to; }
            set
            {
                if (to == value) return;
                to = value;
                // The same IsValid notification is needed here because IsValid also reads To.
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Both bounds are inclusive: with From 10 and To 20, positions 10 and 20 both count as in
        /// range, and if From exceeds To then no position does.
        /// </summary>
        public bool IsPositionInRange(double position)
        {
            return position >= From && position <= To;
        }
        /// <summary>
        /// True when a move reaches or passes From going upward, or reaches or passes To going
        /// downward. With From 10 and To 20, a move from 5 to 12 is true, from 25 to 18 is true,
        /// and from 12 to 15, which stays inside, is false.
        /// </summary>
        public bool WillCrossThisRange(double currentPosition, double targetPosition)
        {
            if (currentPosition <= From && targetPosition >= From)
                return true;
            if (currentPosition >= To && targetPosition <= To)
                return true;
            return false;
        }

        public override string ToString()
        {
            return From.ToString() + "\t" + To.ToString() + "\t" + IsEnabled.ToString();
        }

        public bool IsValid => !double.IsNaN(From) && !double.IsNaN(To);

        public ForbiddenMotorPositionRange()
        {
        }

        public void Transfer(ForbiddenMotorPositionRange source)
        {
            IsEnabled = source.IsEnabled;
            From = source.From;
            To = source.To;
        }

        /// <summary>
        /// just used for a selection indicator at the GUI, it's not saved
        /// </summary>
        bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set { if (isSelected == value) return; isSelected = value; OnPropertyChanged(); }
        }

        public static ForbiddenMotorPositionRange FromTabulatedString(string text)
        {
            var delimiter = '\t';
            // The expected field count comes from the ToString of a default instance, which yields
            // three fields, so the parser's count check follows that output format.
            int numVariables = new ForbiddenMotorPositionRange().ToString().Split(delimiter).Count();

            var splittedLine = text.Split(delimiter).ToList();
            if (splittedLine.Count != numVariables)
                return null;
            try
            {
                return new ForbiddenMotorPositionRange()
                {
                    From = Double.Parse(splittedLine[0]),
                    To = Double.Parse(splittedLine[1]),
                    IsEnabled = Boolean.Parse(splittedLine[2]),
                };
            }
            catch (Exception e)
            {
                // Any parse failure is logged and reported as null, the same result the caller
                // gets for a wrong field count.
                exceptionLogger.logException(e);
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
