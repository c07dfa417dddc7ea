/*
 * Lets the user select and drag points of the chart's first renderable series, which is cast to
 * CurvePointsSeries. A press of PointSelectionButton first hit-tests; a hit starts a drag of all
 * selected points, and a miss starts a rubber-band rectangle drawn on the modifier surface. Mouse
 * moves then shift the selected points by the change in data values, or resize the rectangle.
 * Release ends the drag, raising PointsDragged only if something actually moved, and selects the
 * points that lie strictly inside the rectangle. LockX and LockY zero the offset along their axis,
 * and holding left Ctrl keeps the existing selection when clicking.
 */
using Mint.OpticalSystem;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Garlic.SciChartExtensions
{
	internal class EditCurvePointsModifier : ChartModifierBase, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// The constructor sets these defaults: Left for selection, Right for the context menu and
		/// Escape for clearing.
		/// </summary>
		private MouseButtons _pointSelectionButton;

		private MouseButtons _contextMenuButton;

		private Key _clearSelectionKey;

		/// <summary>
		/// True from a press on a point until button release.
		/// </summary>
		private bool _isSelectionDraging;

		/// <summary>
		/// Set only once a move with a non-zero data delta has been applied during the current
		/// drag.
		/// </summary>
		private bool _isSelectionDragged;

		/// <summary>
		/// Each move applies only the change since this point, so the offsets add up step by step
		/// rather than being measured from the press.
		/// </summary>
		private Point _lastMousePoint;

		private bool _isRectangleSelectionStarted;

		/// <summary>
		/// The start and end corners are stored in modifier-surface coordinates.
		/// </summary>
		private Point _rectangleSelectionStartPoint;

		private Point _rectangleSelectionEndPoint;

		private readonly Rectangle _rectangleSelectionBox;

		/// <summary>
		/// Dependency properties with a default of false, so the locks can be bound.
		/// </summary>
		public static readonly DependencyProperty LockXProperty = DependencyProperty.Register("LockXProperty", typeof(bool), typeof(EditCurvePointsModifier), new PropertyMetadata(false));

		public static readonly DependencyProperty LockYProperty = DependencyProperty.Register("LockYProperty", typeof(bool), typeof(EditCurvePointsModifier), new PropertyMetadata(false));
		/// <summary>
		/// Like the other setters, this raises PropertyChanged only when the value really changes.
		/// </summary>
		public MouseButtons PointSelectionButton
		{
			get
			{
				return _pointSelectionButton;
			}
			set
			{
				if (_pointSelectionButton == value)
				{
					return;
				}
				_pointSelectionButton = value;
				OnPropertyChanged("PointSelectionButton");
			}
		}

		public MouseButtons ContextMenuButton
		{
			get
			{
				return _contextMenuButton;
			}
			set
			{
				if (_contextMenuButton == value)
				{
					return;
				}
				_contextMenuButton = value;
				OnPropertyChanged("ContextMenuButton");
			}
		}

		public Key ClearSelectionKey
		{
			get
			{
				return _clearSelectionKey;
			}
			set
			{
				if (_clearSelectionKey == value)
				{
					return;
				}
				_clearSelectionKey = value;
				OnPropertyChanged("ClearSelectionKey");
			}
		}

		public bool LockX
		{
			get
			{
				return (bool)GetValue(LockXProperty);
			}
			set
			{
				// The current value is compared before SetValue, so setting the same value sends
				// no notification.
				if (LockX == value)
				{
					return;
				}
				SetValue(LockXProperty, value);
				OnPropertyChanged("LockX");
			}
		}

		public bool LockY
		{
			get
			{
				return (bool)GetValue(LockYProperty);
			}
			set
			{
				if (LockY == value)
				{
					return;
				}
				SetValue(LockYProperty, value);
				OnPropertyChanged("LockY");
			}
		}

		public event EventHandler PointsDragged;

		public EditCurvePointsModifier()
		{
			PointSelectionButton = MouseButtons.Left;
			ContextMenuButton = MouseButtons.Right;
			ClearSelectionKey = Key.Escape;
			_rectangleSelectionBox = new System.Windows.Shapes.Rectangle
			{
				Fill = new SolidColorBrush(Colors.Gray),
				Opacity = 0.5
			};
			System.Windows.Controls.Panel.SetZIndex(_rectangleSelectionBox, 9999);
		}

		public override void OnAttached()
		{
			base.OnAttached();
		}

		public override void OnModifierMouseDown(ModifierMouseArgs e)
		{
			((System.Windows.UIElement)this).Focus();
			base.OnModifierMouseDown(e);
			// The two checks are independent, so if both buttons are set to the same value, both
			// branches run.
			if (e.MouseButtons == PointSelectionButton)
			{
				// A hit returns true whether the point was already selected or has just been
				// selected, so clicking a selected point drags the whole selection.
				if (TrySelectPoint(e.MousePoint))
				{
					StartSelectionDraging(e.MousePoint);
				}
				else
				{
					StartRectangleSelection(e.MousePoint);
				}
			}
			if (e.MouseButtons == ContextMenuButton)
			{
				// The context-menu button only updates the selection; it starts neither a drag nor
				// a rectangle.
				TrySelectPoint(e.MousePoint);
			}
		}

		public override void OnModifierMouseMove(ModifierMouseArgs e)
		{
			base.OnModifierMouseMove(e);
			if (_isSelectionDraging)
			{
				DragSelection(e.MousePoint);
			}
			if (_isRectangleSelectionStarted)
			{
				DragRectangleSelection(e.MousePoint);
			}
		}

		public override void OnModifierMouseUp(ModifierMouseArgs e)
		{
			base.OnModifierMouseUp(e);
			if (e.MouseButtons == PointSelectionButton)
			{
				StopSelectionDraging();
				// Both are called, and each is guarded by its own flag, so only the action that
				// was started does any work.
				StopRectangleSelection(e.MousePoint);
			}
		}

		private void StartSelectionDraging(System.Windows.Point currentMousePoint)
		{
			if (!_isSelectionDraging)
			{
				_lastMousePoint = currentMousePoint;
				_isSelectionDraging = true;
				_isSelectionDragged = false;
			}
		}

		private void DragSelection(System.Windows.Point currentMousePoint)
		{
			if (_isSelectionDraging)
			{
				SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries renderableSeries = ParentSurface.RenderableSeries[0];
				// Both the current and the last positions are converted with the current axis
				// calculators, and the difference is the data-space step; moving from X data 2.0
				// to 2.5 adds 0.5 to each selected Input.
				double dataValue = renderableSeries.YAxis.GetCurrentCoordinateCalculator().GetDataValue(currentMousePoint.Y);
				double dataValue2 = renderableSeries.YAxis.GetCurrentCoordinateCalculator().GetDataValue(_lastMousePoint.Y);
				double dataValue3 = renderableSeries.XAxis.GetCurrentCoordinateCalculator().GetDataValue(currentMousePoint.X);
				double dataValue4 = renderableSeries.XAxis.GetCurrentCoordinateCalculator().GetDataValue(_lastMousePoint.X);
				double num = dataValue - dataValue2;
				double num2 = dataValue3 - dataValue4;
				// Zero steps are skipped, so a click without movement leaves _isSelectionDragged
				// false and raises no PointsDragged.
				if (Math.Abs(num2) > 0.0 || Math.Abs(num) > 0.0)
				{
					// A locked axis gets a zero offset, but the drag still counts as moved when
					// only that axis changed.
					MoveSelectedPoints(LockX ? 0.0 : num2, LockY ? 0.0 : num);
					_isSelectionDragged = true;
				}
				_lastMousePoint = currentMousePoint;
			}
		}

		private void StopSelectionDraging()
		{
			if (_isSelectionDraging)
			{
				_isSelectionDraging = false;
				if (_isSelectionDragged)
				{
					OnPointsDragged();
				}
			}
		}

		private void MoveSelectedPoints(double xOffset, double yOffset)
		{
			// This mutates Input and Output of the selected items in PointsSource itself.
			foreach (CurvePoint item in from pointDataModel in ((CurvePointsSeries)ParentSurface.RenderableSeries[0]).PointsSource
										where pointDataModel.IsSelected
										select pointDataModel)
			{
				item.Input += xOffset;
				item.Output += yOffset;
			}
		}

		private bool TrySelectPoint(System.Windows.Point screenPoint)
		{
			CurvePointsSeries curvePointsSeries = (CurvePointsSeries)ParentSurface.RenderableSeries[0];
			// The hit test runs in modifier-surface coordinates, and its DataSeriesIndex is used
			// as an index into SortedPoints.
			SciChart.Charting.Visuals.RenderableSeries.HitTestInfo hitTestInfo = ((SciChart.Charting.Visuals.RenderableSeries.BaseRenderableSeries)curvePointsSeries).HitTestProvider.HitTest(GetPointRelativeTo(screenPoint, ModifierSurface), false);
			// Clicking an already selected point keeps the current selection untouched, regardless
			// of Ctrl.
			if (hitTestInfo.IsHit && curvePointsSeries.SortedPoints[hitTestInfo.DataSeriesIndex].IsSelected)
			{
				return true;
			}
			if (curvePointsSeries.PointsSource == null)
			{
				return false;
			}
			// Only the left Ctrl key is tested; without it, every existing selection is cleared
			// first.
			if (!System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl))
			{
				foreach (CurvePoint item in from pointDataModel in curvePointsSeries.PointsSource
											where pointDataModel.IsSelected
											select pointDataModel)
				{
					item.IsSelected = false;
				}
			}
			// A miss returns false after any clearing, and the caller then starts a rectangle
			// selection.
			if (hitTestInfo.IsHit)
			{
				curvePointsSeries.SortedPoints[hitTestInfo.DataSeriesIndex].IsSelected = true;
				return true;
			}
			return false;
		}

		private void StartRectangleSelection(Point mousePoint)
		{
			if (!_isRectangleSelectionStarted)
			{
				// The box starts with zero size at the press position.
				_rectangleSelectionStartPoint = GetPointRelativeTo(mousePoint, ModifierSurface);
				_rectangleSelectionBox.Width = 0.0;
				_rectangleSelectionBox.Height = 0.0;
				System.Windows.Controls.Canvas.SetLeft(_rectangleSelectionBox, _rectangleSelectionStartPoint.X);
				System.Windows.Controls.Canvas.SetTop(_rectangleSelectionBox, _rectangleSelectionStartPoint.Y);
				ModifierSurface.Children.Add(_rectangleSelectionBox);
				_isRectangleSelectionStarted = true;
			}
		}

		private void DragRectangleSelection(Point mousePoint)
		{
			if (_isRectangleSelectionStarted)
			{
				_rectangleSelectionEndPoint = GetPointRelativeTo(mousePoint, ModifierSurface);
				// A negative extent moves the box's left or top edge; for example, start (100,
				// 100) and end (60, 130) give width 40 at Left 60 and height 30 at Top 100.
				double num = _rectangleSelectionEndPoint.X - _rectangleSelectionStartPoint.X;
				double num2 = _rectangleSelectionEndPoint.Y - _rectangleSelectionStartPoint.Y;
				_rectangleSelectionBox.Width = Math.Abs(num);
				_rectangleSelectionBox.Height = Math.Abs(num2);
				if (num < 0.0)
				{
					System.Windows.Controls.Canvas.SetLeft(_rectangleSelectionBox, _rectangleSelectionStartPoint.X - _rectangleSelectionBox.Width);
				}
				if (num2 < 0.0)
				{
					System.Windows.Controls.Canvas.SetTop(_rectangleSelectionBox, _rectangleSelectionStartPoint.Y - _rectangleSelectionBox.Height);
				}
			}
		}

		private void StopRectangleSelection(Point mousePoint)
		{
			if (_isRectangleSelectionStarted)
			{
				_rectangleSelectionEndPoint = GetPointRelativeTo(mousePoint, ModifierSurface);
				ModifierSurface.Children.Remove(_rectangleSelectionBox);
				CurvePointsSeries curvePointsSeries = (CurvePointsSeries)ParentSurface.RenderableSeries[0];
				// Both corners are converted to data values and then ordered with min and max, so
				// the direction of the drag does not matter.
				double dataValue = curvePointsSeries.XAxis.GetCurrentCoordinateCalculator().GetDataValue(_rectangleSelectionStartPoint.X);
				double dataValue2 = curvePointsSeries.YAxis.GetCurrentCoordinateCalculator().GetDataValue(_rectangleSelectionStartPoint.Y);
				double dataValue3 = curvePointsSeries.XAxis.GetCurrentCoordinateCalculator().GetDataValue(_rectangleSelectionEndPoint.X);
				double dataValue4 = curvePointsSeries.YAxis.GetCurrentCoordinateCalculator().GetDataValue(_rectangleSelectionEndPoint.Y);
				double xMax = Math.Max(dataValue, dataValue3);
				double xMin = Math.Min(dataValue, dataValue3);
				double yMax = Math.Max(dataValue2, dataValue4);
				double yMin = Math.Min(dataValue2, dataValue4);
				// The bounds are strict, so points exactly on an edge stay unselected. Points are
				// added to the current selection, which the mouse-down hit test has already
				// cleared unless Ctrl was held.
				foreach (CurvePoint item in from pointDataModel in curvePointsSeries.SortedPoints
											where pointDataModel.Input > xMin && pointDataModel.Input < xMax && pointDataModel.Output > yMin && pointDataModel.Output < yMax
											select pointDataModel)
				{
					item.IsSelected = true;
				}
				_isRectangleSelectionStarted = false;
			}
		}

		/// <summary>
		/// A virtual hook, so subclasses can change how PointsDragged is raised; the null check
		/// covers the case where no handler is attached.
		/// </summary>
		protected virtual void OnPointsDragged()
		{
			this.PointsDragged?.Invoke(this, EventArgs.Empty);
		}
	}
}
