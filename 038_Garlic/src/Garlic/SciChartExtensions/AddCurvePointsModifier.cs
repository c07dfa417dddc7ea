/*
 * Lets the user add points to the chart's first renderable series, which must be a
 * CurvePointsSeries, through a keyboard-driven insert mode. With no modifier keys held, F2, F3 or
 * F4 enter insert mode for CurveFunction None, Linear or Spline; a translucent marker then follows
 * the mouse, and Escape leaves the mode. Each left click while inserting converts the mouse
 * position to data values and appends a CurvePoint with the chosen function. With Ctrl held, the
 * same keys instead change the function of every selected point. ModificationsMade is raised after
 * each addition or function change, and _isInsertingPoint plus _insertingCurveFunction decide
 * which marker is on the surface.
 */
using Mint.OpticalSystem;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Garlic.SciChartExtensions
{
	public class AddCurvePointsModifier : ChartModifierBase
	{
		/// <summary>
		/// The markers are 20-pixel circles at 0.4 opacity: red for Linear, green for Spline, and
		/// blue for None or any other function.
		/// </summary>
		private readonly Ellipse _insertMarkerRed;

		private readonly Ellipse _insertMarkerGreen;

		private readonly Ellipse _insertMarkerYellow;

		private readonly Ellipse _insertMarkerBlue;

		/// <summary>
		/// Start does nothing while this is true, so only one marker is ever added at a time.
		/// </summary>
		private bool _isInsertingPoint;

		/// <summary>
		/// Holds the function given to new points and also picks which marker to move or remove.
		/// </summary>
		private CurveFunction _insertingCurveFunction;

		/// <summary>
		/// The empty delegate means the event never starts out null.
		/// </summary>
		public event EventHandler ModificationsMade = delegate
		{
		};

		public AddCurvePointsModifier()
		{
			_insertMarkerRed = new System.Windows.Shapes.Ellipse
			{
				Width = 20.0,
				Height = 20.0,
				Fill = new SolidColorBrush(Colors.Red),
				Opacity = 0.4
			};
			_insertMarkerGreen = new System.Windows.Shapes.Ellipse
			{
				Width = 20.0,
				Height = 20.0,
				Fill = new SolidColorBrush(Colors.LawnGreen),
				Opacity = 0.4
			};
			_insertMarkerYellow = new System.Windows.Shapes.Ellipse
			{
				Width = 20.0,
				Height = 20.0,
				Fill = new SolidColorBrush(Colors.Gold),
				Opacity = 0.4
			};
			_insertMarkerBlue = new System.Windows.Shapes.Ellipse
			{
				Width = 20.0,
				Height = 20.0,
				Fill = new SolidColorBrush(Colors.Blue),
				Opacity = 0.4
			};
			// A Z-index of 9999 draws the markers above the other children of the modifier
			// surface.
			System.Windows.Controls.Panel.SetZIndex(_insertMarkerRed, 9999);
			System.Windows.Controls.Panel.SetZIndex(_insertMarkerGreen, 9999);
			System.Windows.Controls.Panel.SetZIndex(_insertMarkerYellow, 9999);
			System.Windows.Controls.Panel.SetZIndex(_insertMarkerBlue, 9999);
		}

		public override void OnAttached()
		{
			base.OnAttached();
			System.Windows.UIElement uIElement = (System.Windows.UIElement)(object)ParentSurface;
			// Removing the handler before adding it keeps a repeated attach from subscribing it
			// twice.
			uIElement.PreviewKeyDown -= new System.Windows.Input.KeyEventHandler(HandleSciChartPreviewKeyDownEvent);
			uIElement.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(HandleSciChartPreviewKeyDownEvent);
		}

		private void HandleSciChartPreviewKeyDownEvent(object sender, KeyEventArgs e)
		{
			// This needs exactly no modifiers, while the Ctrl branch below tests the flag bitwise,
			// so Ctrl+Shift+F3 still changes the selected points' function.
			if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
			{
				if (e.Key == Key.F2)
				{
					// Stop must run first because Start ignores calls while already inserting; for
					// example, F4 during Linear insert removes the red marker and adds the green
					// one.
					StopInsertingPoint();
					StartInsertingPoint(CurveFunction.None);
				}
				if (e.Key == Key.F3)
				{
					StopInsertingPoint();
					StartInsertingPoint(CurveFunction.Linear);
				}
				if (e.Key == Key.F4)
				{
					StopInsertingPoint();
					StartInsertingPoint(CurveFunction.Spline);
				}
				if (e.Key == Key.Escape)
				{
					StopInsertingPoint();
				}
			}
			if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
			{
				if (e.Key == Key.F2)
				{
					ChangeSelectedPointsFunction(CurveFunction.None);
				}
				if (e.Key == Key.F3)
				{
					ChangeSelectedPointsFunction(CurveFunction.Linear);
				}
				if (e.Key == Key.F4)
				{
					ChangeSelectedPointsFunction(CurveFunction.Spline);
				}
			}
		}

		public void StopInsertingPoint()
		{
			if (_isInsertingPoint)
			{
				// This uses the same mapping as StartInsertingPoint, so it removes the marker that
				// was added.
				System.Windows.Shapes.Ellipse element = _insertingCurveFunction switch
				{
					CurveFunction.Linear => _insertMarkerRed,
					CurveFunction.Spline => _insertMarkerGreen,
					_ => _insertMarkerBlue,
				};
				base.ModifierSurface.Children.Remove(element);
				_isInsertingPoint = false;
			}
		}

		private void StartInsertingPoint(CurveFunction function)
		{
			if (!_isInsertingPoint)
			{
				// The marker is placed at the current mouse position at once rather than on the
				// next mouse move.
				System.Windows.Point position = System.Windows.Input.Mouse.GetPosition(this);
				System.Windows.Point pointRelativeTo = GetPointRelativeTo(position, base.ModifierSurface);
				System.Windows.Shapes.Ellipse ellipse = function switch
				{
					CurveFunction.Linear => _insertMarkerRed,
					CurveFunction.Spline => _insertMarkerGreen,
					_ => _insertMarkerBlue,
				};
				// Subtracting half the size centres the circle on the pointer; a mouse at (100,
				// 50) gives Left 90 and Top 40.
				System.Windows.Controls.Canvas.SetLeft(ellipse, pointRelativeTo.X - ellipse.Width * 0.5);
				System.Windows.Controls.Canvas.SetTop(ellipse, pointRelativeTo.Y - ellipse.Height * 0.5);
				base.ModifierSurface.Children.Add(ellipse);
				_insertingCurveFunction = function;
				_isInsertingPoint = true;
			}
		}

		public override void OnModifierMouseMove(ModifierMouseArgs e)
		{
			base.OnModifierMouseMove(e);
			if (!_isInsertingPoint)
			{
				return;
			}
			System.Windows.Point pointRelativeTo = GetPointRelativeTo(e.MousePoint, base.ModifierSurface);
			System.Windows.Shapes.Ellipse element = _insertingCurveFunction switch
			{
				CurveFunction.Linear => _insertMarkerRed,
				CurveFunction.Spline => _insertMarkerGreen,
				CurveFunction.None => _insertMarkerBlue,
				_ => _insertMarkerBlue,
			};
			System.Windows.Controls.Canvas.SetLeft(element, pointRelativeTo.X - element.Width * 0.5);
			System.Windows.Controls.Canvas.SetTop(element, pointRelativeTo.Y - element.Height * 0.5);
		}

		public override void OnModifierMouseDown(ModifierMouseArgs e)
		{
			((UIElement)this).Focus();
			if (!_isInsertingPoint || e.MouseButtons != MouseButtons.Left)
			{
				return;
			}
			// The first renderable series is assumed to be a CurvePointsSeries; any other type
			// makes the cast throw.
			CurvePointsSeries curvePointsSeries = (CurvePointsSeries)ParentSurface.RenderableSeries[0];
			ICoordinateCalculator<double> currentCoordinateCalculator = curvePointsSeries.XAxis.GetCurrentCoordinateCalculator();
			ICoordinateCalculator<double> currentCoordinateCalculator2 = curvePointsSeries.YAxis.GetCurrentCoordinateCalculator();
			System.Windows.Point pointRelativeTo = GetPointRelativeTo(e.MousePoint, base.ModifierSurface);
			// Pixel X maps through the X axis to Input and pixel Y through the Y axis to Output.
			// Insert mode stays on after a click, so each further click adds another point.
			double dataValue = currentCoordinateCalculator.GetDataValue(pointRelativeTo.X);
			double dataValue2 = currentCoordinateCalculator2.GetDataValue(pointRelativeTo.Y);
			curvePointsSeries.PointsSource.Add(new CurvePoint
			{
				Function = _insertingCurveFunction,
				Output = dataValue2,
				Input = dataValue
			});
			this.ModificationsMade?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// When no point is selected, nothing changes and no event is raised.
		/// </summary>
		private void ChangeSelectedPointsFunction(CurveFunction newFunction)
		{
			CurvePointsSeries curvePointsSeries = (CurvePointsSeries)ParentSurface.RenderableSeries[0];
			if (curvePointsSeries.PointsSource.Any((CurvePoint p) => p.IsSelected))
			{
				// Only properties of the points change, so the collection being enumerated is not
				// altered.
				foreach (CurvePoint item in from p in curvePointsSeries.PointsSource
											where p.IsSelected
											select p)
				{
					item.Function = newFunction;
					item.IsSelected = false;
				}
				this.ModificationsMade?.Invoke(this, new EventArgs());
			}
		}
	}
}
