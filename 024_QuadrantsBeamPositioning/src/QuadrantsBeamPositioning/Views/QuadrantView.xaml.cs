/*
 * Controls the zoom of a beam-position chart. Every zoom request ends in ZoomInTo, which animates
 * two X and two Y axes around the latest beam offset read from the data context. The first axis
 * pair shows the wide view, and the second pair shows a window one tenth as wide. The full-range
 * view is restored on construction, on a data-context change, on UpdateSize, on double-click and
 * through ZoomOut. The two zoom-ins size their window from the outer or inner error limit in the
 * data context's Settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BeamPositioning.Models;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using Utils;

namespace QuadrantsBeamPositioning.Views
{
    [NotifyPropertyChanged]
    public partial class QuadrantView : UserControl
    {
        public QuadrantView()
        {
            InitializeComponent();
            // These elements get the view's name scope so that ElementName bindings inside them
            // can find names registered in this control.
            NameScope.SetNameScope(SciChartContextMenu, NameScope.GetNameScope(this));
            NameScope.SetNameScope(SciChartToolTip, NameScope.GetNameScope(this));
            NameScope.SetNameScope(HistoryTraceSeries, NameScope.GetNameScope(this));
            NameScope.SetNameScope(Ann1, NameScope.GetNameScope(this));
            NameScope.SetNameScope(Ann2, NameScope.GetNameScope(this));
            DataContextChanged += QuadrantView_DataContextChanged;
            // Fills the [PostSharpCommand] properties before the chart is first zoomed.
            PostSharpCommandBinder.BindCommands(this);
            ZoomOutToFullRange();
        }

        private void QuadrantView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ZoomOutToFullRange();
        }

        public void UpdateSize()
        {
            ZoomOutToFullRange();
        }

        /// <summary>
        /// With dynamic, Settings and LastPositionSwapInvariant are looked up at run time, so any
        /// data-context type exposing them works.
        /// </summary>
        private dynamic ActualDataContext => DataContext;

        [PostSharpCommand]
        public ICommand ZoomInCommand { get; private set; }

        [PostSharpCommand]
        public ICommand UltraZoomInCommand { get; private set; }

        [PostSharpCommand]
        public ICommand ZoomOutCommand { get; private set; }

        public static readonly DependencyProperty ShowAsSimpleProperty =
            DependencyProperty.Register(nameof(ShowAsSimple), typeof(bool), typeof(QuadrantView), new PropertyMetadata(true));

        public bool ShowAsSimple
        {
            get { return (bool)GetValue(ShowAsSimpleProperty); }
            set { SetValue(ShowAsSimpleProperty, value); }
        }

        public void ZoomIn()
        {
            // The factors cancel the 0.01 * 1.1 in ZoomInTo, so the half range is 15 times the
            // limit: a limit of 0.01 gives percentWidth ≈ 13.64 and a half range of 0.15.
            ZoomInTo(ActualDataContext.Settings.OuterMaxOkError * 100 * 10 * 1.5 / 1.1, false);
        }

        public void UltraZoomIn()
        {
            ZoomInTo(ActualDataContext.Settings.InnerMaxOkError * 100 * 10 * 1.5 / 1.1, false);
        }

        public void ZoomOut()
        {
            ZoomOutToFullRange();
        }

        private void PositionSurface_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ZoomOutToFullRange();
        }

        private void ZoomOutToFullRange()
        {
            ZoomInTo(100, true);
        }

        private void ZoomInTo(double percentWidth, bool fullView)
        {
            var surface = PositionSurface;
            // At 100 percent this gives a half range of 1.1, so the full view spans -1.1 to 1.1.
            var halfRange = 0.01 * percentWidth * 1.1;
            // A new BeamPosition is used when the data context is null or holds no BeamPosition.
            var position = ActualDataContext?.LastPositionSwapInvariant as BeamPosition ?? new BeamPosition();
            var duration = TimeSpan.FromMilliseconds(100);

            if (fullView)
            {
                surface.XAxes[0].AnimateVisibleRangeTo(new DoubleRange(-halfRange, halfRange), duration);
                surface.YAxes[0].AnimateVisibleRangeTo(new DoubleRange(-halfRange, halfRange), duration);
                // In the full view the fine axes sit at 0.9 times the offset and span a tenth of
                // the main range, which stays centred on zero.
                surface.XAxes[1].AnimateVisibleRangeTo(new DoubleRange(-halfRange / 10 + position.OffsetX * 0.9, halfRange / 10 + position.OffsetX * 0.9), duration);
                surface.YAxes[1].AnimateVisibleRangeTo(new DoubleRange(-halfRange / 10 + position.OffsetY * 0.9, halfRange / 10 + position.OffsetY * 0.9), duration);
                return;
            }

            // When zoomed in, both axis pairs are centred exactly on the offset.
            surface.XAxes[0].AnimateVisibleRangeTo(new DoubleRange(-halfRange + position.OffsetX, halfRange + position.OffsetX), duration);
            surface.YAxes[0].AnimateVisibleRangeTo(new DoubleRange(-halfRange + position.OffsetY, halfRange + position.OffsetY), duration);
            surface.XAxes[1].AnimateVisibleRangeTo(new DoubleRange(-halfRange / 10 + position.OffsetX, halfRange / 10 + position.OffsetX), duration);
            surface.YAxes[1].AnimateVisibleRangeTo(new DoubleRange(-halfRange / 10 + position.OffsetY, halfRange / 10 + position.OffsetY), duration);
        }
    }
}
