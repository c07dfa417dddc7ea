/*
 * Extends SwitchableLogAxis with a second, right-aligned Y axis that exists in both linear and
 * logarithmic form, with only one visible at a time. InitializeAxes first creates the base axes,
 * then creates and styles the Y2 pair and gives every Y axis an Id. It also gathers all four Y
 * axes into YAxes. IsY2Log then decides which Y2 axis is shown and exposed as Y2Axis.
 */
using System.ComponentModel;
using System.Windows;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;

namespace ScichartV6Helpers
{
    public class SwitchableMultiLogAxis : SwitchableLogAxis, INotifyPropertyChanged
    {
        private bool _isY2Log; 
        /// <summary>
        /// Only the logarithmic Y2 axis uses this provider, so its ticks share the clamped floor
        /// from CustomLogYTickProvider.
        /// </summary>
        private CustomLogYTickProvider Y2LogTickProvider = new CustomLogYTickProvider();
        private string _y2AxisTitle = string.Empty;

        public SwitchableMultiLogAxis(TickProvider<double> xAxisTickProvider, string xAxisTitle,
            string yAxisTitle, string y2AxisTitle) : base(xAxisTickProvider, xAxisTitle, yAxisTitle)
        {
            Y2AxisTitle = y2AxisTitle;
            IsY2Log = false;
        }

        public LogarithmicNumericAxis Y2AxisLog { get; private set; }
        public NumericAxis Y2AxisNum { get; private set; }
        public IAxis Y2Axis { get; protected set; }

        public string Y2AxisTitle
        {
            get { return _y2AxisTitle; }
            set
            {
                _y2AxisTitle = value;
                // The title is also kept in the field because InitializeAxes copies it onto the
                // axes it creates.
                if (Y2AxisLog != null) Y2AxisLog.AxisTitle = value;
                if (Y2AxisNum != null) Y2AxisNum.AxisTitle = value;
            }
        }


        public bool IsY2Log
        {
            get { return _isY2Log; }
            set
            {
                // The setter dereferences both Y2 axes, so they must already exist. The hidden
                // axis is collapsed rather than removed, so it stays in YAxes.
                _isY2Log = value;
                Y2Axis = value ? Y2AxisLog : (IAxis)Y2AxisNum;

                Y2Axis.Visibility = Visibility.Visible;
                (!value ? Y2AxisLog : (UIElement)Y2AxisNum).Visibility =
                    Visibility.Collapsed;
            }
        }



        protected override void InitializeAxes()
        {
            base.InitializeAxes();

            // Y2 Axes
            Y2AxisLog = new LogarithmicNumericAxis();
            StyleAxis(Y2AxisLog);

            Y2AxisNum = new NumericAxis();
            StyleAxis(Y2AxisNum);

            Y2AxisLog.AxisAlignment = AxisAlignment.Right;
            Y2AxisNum.AxisAlignment = AxisAlignment.Right;

            Y2AxisLog.AutoRange = AutoRange.Always;
            Y2AxisNum.AutoRange = AutoRange.Always;

            Y2AxisLog.AxisTitle = Y2AxisTitle;
            Y2AxisNum.AxisTitle = Y2AxisTitle;
            Y2AxisLog.TickProvider = Y2LogTickProvider;

            // Series bind to Y axes by these Id strings, so changing one requires the matching
            // series' YAxisId to change too.
            YAxisNum.Id = "DefaultAxisId";

            YAxisLog.Id = "Y1Log";
            Y2AxisLog.Id = "Y2Num";
            Y2AxisNum.Id = "Y2Log";

            IsY2Log = false;


            // Hidden axes are included, so switching scale only toggles visibility.
            YAxes = new AxisCollection(new System.Collections.Generic.List<IAxis>()
            {
                YAxisNum,
                YAxisLog,
                Y2AxisNum,
                Y2AxisLog
            });
        }

        public AxisCollection YAxes { get; set; }
    }
}
