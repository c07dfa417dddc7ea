/*
 * Builds a bottom numeric X axis and two left-aligned, auto-ranged Y axes, one logarithmic and one
 * linear, all styled alike, and exposes whichever Y axis IsYLog selects as YAxis. The constructor
 * stores the X tick provider and both titles before calling the virtual InitializeAxes, which
 * builds the axes from them and ends on the linear Y axis. Title setters update axes that already
 * exist, and PropertyChanged lets bindings follow the flag and the swapped YAxis.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;

namespace ScichartV6Helpers
{
    /// <summary>
    /// An X axis and a left-hand Y axis that has both a log and a linear variant. Only the variant
    /// chosen by IsYLog is visible, and YAxis names it.
    /// </summary>
    public class SwitchableLogAxis : INotifyPropertyChanged
    {
        private bool _isYLog;
        /// <summary>
        /// The field initializer runs before the constructor body, so this exists when
        /// InitializeAxes gives it to the log axis; the linear axis keeps its default tick
        /// provider.
        /// </summary>
        private CustomLogYTickProvider YLogTickProvider = new CustomLogYTickProvider();
        private string _xAxisTitle;
        private string _yAxisTitle;

        /// <summary>
        /// Builds the axes through InitializeAxes, which derived classes extend.
        /// </summary>
        public SwitchableLogAxis(TickProvider<double> xAxisTickProvider, string xAxisTitle, string yAxisTitle)
        {
            XAxisTickProvider = xAxisTickProvider;
            _xAxisTitle = xAxisTitle;
            _yAxisTitle = yAxisTitle;
            InitializeAxes();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TickProvider<double> XAxisTickProvider { get; }
        public NumericAxis XAxis { get; private set; }
        public LogarithmicNumericAxis YAxisLog { get; private set; }
        public NumericAxis YAxisNum { get; private set; }
        public IAxis YAxis { get; protected set; }

        public string XAxisTitle
        {
            get { return _xAxisTitle; }
            set
            {
                _xAxisTitle = value;
                // The null check lets the title be set before the axis exists; InitializeAxes then
                // copies the stored value in.
                if (XAxis != null) XAxis.AxisTitle = value;
                OnPropertyChanged();
            }
        }

        public string YAxisTitle
        {
            get { return _yAxisTitle; }
            set
            {
                _yAxisTitle = value;
                if (YAxisLog != null) YAxisLog.AxisTitle = value;
                // Both Y axes carry the same title, so switching IsYLog never changes it.
                if (YAxisNum != null) YAxisNum.AxisTitle = value;
                OnPropertyChanged();
            }
        }

        public bool IsYLog
        {
            get { return _isYLog; }
            set
            {
                _isYLog = value;
                // Needs InitializeAxes to have run, since both Y axes are dereferenced; YAxis is
                // reassigned before the notifications so listeners read the new axis.
                YAxis = value ? YAxisLog : (IAxis)YAxisNum;

                // Shows the chosen axis and collapses the other, e.g. true shows the log axis and
                // collapses the linear one.
                YAxis.Visibility = Visibility.Visible;
                (!value ? YAxisLog : (UIElement)YAxisNum).Visibility = Visibility.Collapsed;
                OnPropertyChanged(nameof(YAxis));
                OnPropertyChanged();
            }
        }

        protected virtual void InitializeAxes()
        {
            XAxis = new NumericAxis();
            StyleAxis(XAxis);
            XAxis.AxisAlignment = AxisAlignment.Bottom;
            XAxis.AxisTitle = XAxisTitle;
            XAxis.TickProvider = XAxisTickProvider;

            YAxisLog = new LogarithmicNumericAxis();
            StyleAxis(YAxisLog);

            YAxisNum = new NumericAxis();
            StyleAxis(YAxisNum);

            YAxisLog.AxisAlignment = AxisAlignment.Left;
            YAxisNum.AxisAlignment = AxisAlignment.Left;

            YAxisLog.AutoRange = AutoRange.Always;
            YAxisNum.AutoRange = AutoRange.Always;

            YAxisLog.AxisTitle = YAxisTitle;
            YAxisNum.AxisTitle = YAxisTitle;
            YAxisLog.TickProvider = YLogTickProvider;

            // Goes through the setter so YAxis is assigned and the visibilities are set.
            IsYLog = false;
        }

        /// <summary>
        /// The look all axes share: a small margin around the data, no bands and labels in
        /// three significant digits.
        /// </summary>
        protected void StyleAxis(AxisBase axis)
        {
            axis.GrowBy = new SciChart.Data.Model.DoubleRange(0.05, 0.05);
            axis.DrawMajorBands = false;
            axis.LabelProvider = new DoubleToNiceStringAxisLabelProvider();
        }
    }
}
