/*
 * A sample on a curve: an output wavelength, a value, and the function that shapes the span ending
 * at this point. CalculateValue finds the points on either side of a wavelength in an array sorted
 * by Output. It then uses the next point's Function to choose step, linear, Lagrange or polynomial
 * evaluation. Parse, ParseCollection and Save map points to Point elements; Polynomial
 * coefficients travel in lettered attributes a, b, c and so on. CompareTo orders points by Output
 * for SortingHelpers.
 */
using System;
using System.Collections;
using System.Xml;

namespace WinTopas3Curves
{
	public class Point : IComparable
	{
		public double Output;
		public double Value;
		/// <summary>
		/// Set true only when the XML supplied a Value attribute; Save writes Value either way.
		/// </summary>
		public bool FixedValue;

		public PointFunction Function;
		public object[] FunctionArgs;

		public Point()
		{
		}

		public Point(double output, double value, PointFunction function, object[] functionArgs = null)
		{
			Output = output;
			Value = value;
			Function = function;
			FunctionArgs = functionArgs;
		}

		public int CompareTo(object obj)
		{
			// compare prioritizing Output precision

			if (Math.Abs(((Point) obj).Output - Output) < 0.0001)
				return 0;

			return ((Point) obj).Output < Output ? 1 : -1;
		}

		#region CalculateValue

		public static double CalculateValue(double outputWaveLength, Point[] points)
		{
			// Needs points sorted ascending; no points, or a wavelength outside the first-to-last
			// Output span, gives 0.
			if (points == null || points.Length == 0 || outputWaveLength < points[0].Output || outputWaveLength > points[points.Length-1].Output)
				return 0;

			// dividing the points array into two sub-arrays, the ones before the desired outputWaveLength, and the ones after

			// find the sub array size

			int beforeEndIndex = 0;

			// Example: Outputs 400, 500, 600 and x = 550. Steps i = 0 and 1 set beforeEndIndex to
			// 0 and then 1, and i = 2 breaks, giving before = {400, 500} and after = {600}.
			for (int i = 0; i < points.Length; i++)
			{
				// if we match exactly one point, return it
				if (Math.Abs(points[i].Output - outputWaveLength) < 0.00001)
					return points[i].Value;

				// An exact match returns early and x is at most the last Output, so this break
				// always leaves at least one point after and one before.
				if (points[i].Output >= outputWaveLength)
					break;

				beforeEndIndex = i;
			}

			Point[] pointsBefore = new Point[beforeEndIndex + 1];
			Point[] pointsAfter = new Point[points.Length - pointsBefore.Length];

			Array.Copy(points, 0, pointsBefore, 0, pointsBefore.Length);
			Array.Copy(points, pointsBefore.Length, pointsAfter, 0, pointsAfter.Length);

			double retValue = -1;

			// The first point after x governs the span, so each point's Function describes how to
			// get from its predecessor to it.
			switch (pointsAfter[0].Function)
			{
				case PointFunction.None:
					// None holds the previous point's value as a step.
					retValue = pointsBefore[pointsBefore.Length - 1].Value;
					break;
				case PointFunction.Linear:
					retValue = Linear(outputWaveLength, pointsBefore, pointsAfter);
					break;
				case PointFunction.Lagrange:
					retValue = Lagrange(outputWaveLength, pointsBefore, pointsAfter);
					break;
				case PointFunction.Polynomial:
					retValue = Polynomial(outputWaveLength, pointsAfter[0].FunctionArgs);
					break;
			}

			return retValue;
		}

		public static double Linear(double x, Point[] pointsBefore, Point[] pointsAfter) {
			// need to know coordinate right before
			double xi = pointsBefore[pointsBefore.Length - 1].Output;
			double yi = pointsBefore[pointsBefore.Length - 1].Value;

			// need to know next coordinate
			double xf = pointsAfter[0].Output;
			double yf = pointsAfter[0].Value;

			// with the coordinates, solve the y

			return yi + (x - xi) * (yf - yi) / (xf - xi);
		}

		public static double Lagrange(double x, Point[] pointsBefore, Point[] pointsAfter)
		{
			// list all points that calculate lagrange, stop when the points don't. I must have at least the previous point

			LagrangeInterpolate interp = new LagrangeInterpolate();

			// Walks backwards adding points while they are Lagrange; the point just before x is
			// always added, even when it is not Lagrange.
			for (int i = pointsBefore.Length - 1; i >= 0; i--)
			{
				interp.Add(pointsBefore[i].Output, pointsBefore[i].Value);

				if (pointsBefore[i].Function != PointFunction.Lagrange)
					break;
			}

			// Forward points are added only while they are Lagrange; the first point of any other
			// kind ends the run.
			for (int i = 0; i < pointsAfter.Length; i++)
			{
				if (!(pointsAfter[i].Function == PointFunction.Lagrange)) 
					break;

				interp.Add(pointsAfter[i].Output, pointsAfter[i].Value);
			}

			return interp.InterpolateX(x);
		}

		/// <summary>
		/// Horner evaluation with the highest-degree coefficient first: a, b, c give a·x² + b·x +
		/// c. Example: 2, 3, 1 at x = 2 gives (2·2 + 3)·2 + 1 = 15.
		/// </summary>
		public static double Polynomial(double x, object[] args) {
			if (args == null || args.Length == 0)
				return 0;

			double temp = (double)args[0] * x;

			for (int i = 1; i < args.Length - 1; i++)
			{
				temp = (temp + (double)args[i]) * x;
			}

			return temp + (double)args[args.Length - 1];
		}

		#endregion

		#region Serialization

		public static Point Parse(XmlReader reader)
		{
			Point newPoint = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "Point") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "Point")
			{
				newPoint = new Point();

				// A missing Output attribute parses as 0.
				newPoint.Output = ParserHelpers.StringToFloat(reader.GetAttribute("Output"));

				var valueText = reader.GetAttribute("Value");

				if (valueText == null)
				{
					newPoint.FixedValue = false;
				}
				else
				{
					newPoint.FixedValue = true;
					newPoint.Value = ParserHelpers.StringToFloat(valueText);
				}

				PointFunction newPointFunction = PointFunction.None;

				// A missing or unknown Function leaves None; only Polynomial reads extra
				// coefficients.
				switch (reader.GetAttribute("Function"))
				{
					case "Linear":
						newPointFunction = PointFunction.Linear;
						break;
					case "Lagrange":
						newPointFunction = PointFunction.Lagrange;
						break;
					case "Polynomial":
						newPointFunction = PointFunction.Polynomial;
						newPoint.FunctionArgs = ReadPolynomialArgs(reader);
						break;
				}

				newPoint.Function = newPointFunction;
			}

			return newPoint;
		}

		/// <summary>
		/// Sorts by default, which is why callers pass isSorted as true to the setters.
		/// </summary>
		public static Point[] ParseCollection(XmlReader reader, bool sortResult = true)
		{
			Point[] readPoints = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "Points") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "Points")
			{
				readPoints = ReadPointsElement(reader);
			}

			// SORT Points before adding.
			if (sortResult && readPoints != null)
				SortingHelpers.QuickSort(readPoints);

			return readPoints;
		}

		#endregion

		#region Internal Parsers

		/// <summary>
		/// Entered on the Points tag; collects each Point child until the Points end tag.
		/// </summary>
		private static Point[] ReadPointsElement(XmlReader reader)
		{
			ArrayList pointsArray = new ArrayList();

			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "Point")
				{
					Point newPoint = Parse(reader);

					pointsArray.Add(newPoint);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Points")
				{
					break;
				}

			} while (reader.Read());

			return pointsArray.ToArray(typeof (Point)) as Point[];
		}

		private static object[] ReadPolynomialArgs(XmlReader reader)
		{
			ArrayList args = new ArrayList();

			// Reads attributes a, b, c and so on in order and stops at the first missing letter,
			// so a gap drops every later coefficient.
			for (char c = 'a'; c <= 'z'; c++)
			{
				string argValue = reader.GetAttribute(c.ToString());

				if (argValue == null)
					break;

				args.Add(ParserHelpers.StringToFloat(argValue));
			}

			return args.ToArray();
		}

		#endregion

		#region Serialization

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("Point");
			writer.WriteAttributeString("Output", ParserHelpers.FloatToString(Output));

			writer.WriteAttributeString("Value", ParserHelpers.FloatToString(Value));
			
			writer.WriteAttributeString("Function", Function.ToString());

			// extra args
			if (FunctionArgs != null)
			{
				char c = 'a';

				foreach (object arg in FunctionArgs)
				{
					// Letters match what ReadPolynomialArgs expects; doubles are formatted
					// invariantly so they parse back.
					writer.WriteAttributeString(c.ToString(), arg is double ? ParserHelpers.FloatToString((double)arg) : arg.ToString());
					c++;
				}
			}

			writer.WriteEndElement();
		}

		#endregion
	}
}
