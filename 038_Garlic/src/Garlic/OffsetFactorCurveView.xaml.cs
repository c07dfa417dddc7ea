/*
 * Hosts a calibration-curve editor that shows a PowerMeterCalibrationCurve, taken from
 * DataContext, in a data grid and a chart. A PositionCurveViewModel does the work, and the
 * handlers here only forward user actions to it. A chart drag, a chart modification, a finished
 * grid cell edit and the control's Loaded event all call
 * VM.CommitPositionPointsToHistoryAndRecalculateInfo. Telemetry events get the device serial
 * number and model from EditorViewModel.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Mint.Sensing;
using Utils;

namespace Garlic
{
	public partial class OffsetFactorCurveView : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public OffsetFactorCurveView()
		{
			InitializeComponent();
			// The lambda reads EditorViewModel each time it is called, so VM sees the dependency
			// property's current value and not the one at construction. The curve passed here is
			// whatever DataContext holds during construction.
			VM = new PositionCurveViewModel(ActualDataContext, () => EditorViewModel);
			// Context menus sit outside the control's visual tree, so they share this control's
			// name scope to let names inside them resolve against its named elements.
			NameScope.SetNameScope(DataGridContextMenu, NameScope.GetNameScope(this));
			NameScope.SetNameScope(SciChartContextMenu, NameScope.GetNameScope(this));
			PostSharpCommandBinder.BindCommands(this);
		}

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		
		#region tracking properties
		
		[ApplicationInsightsWeaver.ModifyTelemetry]
		void ModifyTelemetryData(Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
		{
			// Both values are null when no EditorViewModel has been set.
			data.Properties.Add("SN", EditorViewModel?.SerialNumber);
			data.Properties.Add("Model", EditorViewModel?.DeviceModel);
		}

		#endregion

		#region Command handling

		public PositionCurveViewModel VM { get; }

		[Utils.PostSharpCommand]
		public ICommand UnSelectAllPositionPointsCommand { get; private set; }

        public void UnSelectAllPositionPoints()
        {
	        ActualDataContext.Points.UnSelectAll();
        }

        /// <summary>
        /// A DataContext of another type makes this cast throw InvalidCastException; a null
        /// DataContext yields null.
        /// </summary>
        public PowerMeterCalibrationCurve ActualDataContext =>
            (PowerMeterCalibrationCurve) DataContext;
        
        public IEditorViewModel EditorViewModel
        {
	        get => (IEditorViewModel) GetValue(EditorViewModelProperty);
	        set => SetValue(EditorViewModelProperty, value);
        }

		/// <summary>
		/// The name must stay EditorViewModel plus "Property".
		/// </summary>
		public static DependencyProperty EditorViewModelProperty { get; private set; } =
			DependencyProperty.Register(nameof(EditorViewModel), typeof(IEditorViewModel), typeof(OffsetFactorCurveView));
		
		public void PointsDragged()
		{
		}

		void OnPointsDragged(object sender, EventArgs e)
		{
			// Every path that changes points reaches this same commit, so history and derived info
			// stay in step with the points.
			VM.CommitPositionPointsToHistoryAndRecalculateInfo();
			PointsDragged();
		}

		void OnModificationsMade(object sender, EventArgs e)
		{
			VM.CommitPositionPointsToHistoryAndRecalculateInfo();
		}

		private void DataGridOnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			VM.CommitPositionPointsToHistoryAndRecalculateInfo();
		}

		[Utils.PostSharpCommand]
		public ICommand ShowHelpCommand { get; private set; }

		public void ShowHelp()
		{
			SciChartContextMenu.IsOpen = true;
		}

		#endregion

		#region eventhandling

		void HandleUserControlLoadedEvent(object sender, RoutedEventArgs e)
		{
			// Fits the chart axes to the loaded points before the initial state is committed.
			graph0.ZoomExtents();
			VM.CommitPositionPointsToHistoryAndRecalculateInfo();
		}

		private void HandleIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Acts only when the control becomes hidden, not when it becomes visible.
			if ((bool) e.NewValue ==false)
			{
				AddCurvePointsModifier?.StopInsertingPoint();
			}
		}

		#endregion

		private void graph0_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			//make focus
			graph0.Focus();
			FocusManager.SetFocusedElement(this, graph0);
			e.Handled = false; //pass it on, if not, its possible that the user cannot add points by clikcing outside of the control. But noted it might be possible that there are unexplained side effects when tought events are not handled in the modifier.
			
		}

		private void ThisUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// VM was built with the curve present at construction, so each new DataContext must be
			// handed to it here.
			VM.ActualDataContext = ActualDataContext;
			System.Threading.Tasks.Task.Factory.StartNew(async () =>
			{
			});
		}
	}
}
