/*
 * Stores a rectangular region as start and end coordinates on X and Y. The setters reject negative
 * values and any value that would bring start and end closer together than MinGap. A rejected
 * assignment keeps the old value and raises no event. All coordinates start at 0, so the ends must
 * be raised before the starts can move.
 */
namespace EvmeVia.Cameras
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public class RoiSettings : INotifyPropertyChanged
    {
        private double _startX;
        private double _endX;
        private double _startY;
        private double _endY;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _minGap = 2;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Changing the gap does not recheck the stored coordinates, so existing start and end
        /// values may end up closer than the new gap.
        /// </summary>
        public double MinGap
        {
            get => _minGap;
            set
            {
                if (_minGap != value)
                {
                    _minGap = value;
                    OnPropertyChanged();
                }
            }
        }

        public double StartX
        {
            get { return _startX; }
            set
            {
                // On a new object, setting StartX to 10 is rejected, since 10 <= 0 - 2 is false.
                // After EndX has been set to 100, the same assignment passes, since 10 <= 98.
                if (value != _startX && value <= _endX - MinGap && value >= 0)
                {
                    _startX = value;
                    OnPropertyChanged();
                }
            }
        }

        public double EndX
        {
            get { return _endX; }
            set
            {
                // With StartX 10 and a gap of 2, setting EndX to 11 is rejected and setting it to
                // 12 is accepted.
                if (value != _endX && value >= _startX + MinGap && value >= 0)
                {
                    _endX = value;
                    OnPropertyChanged();
                }
            }
        }

        public double StartY
        {
            get { return _startY; }
            set
            {
                // Follows the same rule as StartX, checked against EndY.
                if (value != _startY && value <= _endY - MinGap && value >= 0)
                {
                    _startY = value;
                    OnPropertyChanged();
                }
            }
        }

        public double EndY
        {
            get { return _endY; }
            set
            {
                // Follows the same rule as EndX, checked against StartY.
                if (value != _endY && value >= _startY + MinGap && value >= 0)
                {
                    _endY = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
