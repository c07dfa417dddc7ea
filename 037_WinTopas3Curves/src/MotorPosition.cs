/*
 * One motor's position curve within an interaction: points mapping output wavelength to motor
 * position, an offset that is added on request, and a conflict option. MotorPositionsSolver uses
 * that option to decide whether the value adds to, or replaces, positions from lower-indexed
 * devices. Parse and Save handle a MotorPosition element with PositionConflict, Offset and Points
 * children.
 */
using System.Xml;

namespace WinTopas3Curves
{
	public class MotorPosition
	{
		#region Properties

		public int MotorIndex { get; private set; }

		public Point[] Points { get; private set; }

		public PositionConflictOption ConflictOption { get; set; }

		public double Offset { get; set; }

		#endregion

		#region Constructors

		public MotorPosition(int motorIndex)
		{
			MotorIndex = motorIndex;
			// These defaults, replace on conflict and no offset, stay in effect when the XML omits
			// the matching children.
			ConflictOption = PositionConflictOption.None;
			Offset = 0;
		}

		#endregion

		#region Interface

		public void SetPoints(Point[] points, bool isSorted)
		{
			// Sorts the caller's array in place by Output, as CalculateValue requires.
			if (!isSorted)
				SortingHelpers.QuickSort(points);

			Points = points;
		}

		public double CalculateValue(double outputWavelength, bool addOffset)
		{
			// Outside the points' Output span the curve gives 0, so with addOffset the result is
			// just Offset.
			return addOffset ? Point.CalculateValue(outputWavelength, Points) + Offset : Point.CalculateValue(outputWavelength, Points);
		}
		#endregion

		#region Serialization

		public static MotorPosition Parse(XmlReader reader)
		{
			MotorPosition newMotorPosition = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "MotorPosition") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "MotorPosition")
			{
				newMotorPosition = new MotorPosition(int.Parse(reader.GetAttribute("MotorIndex")));

				ReadMotorPositionElement(newMotorPosition, reader);
			}

			return newMotorPosition;
		}

		#endregion

		#region Internal Parsers

		private static void ReadMotorPositionElement(MotorPosition motorPosition, XmlReader reader)
		{
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "PositionConflict")
				{
					// Any attribute value other than the exact string "True" leaves ConflictOption
					// at None.
					if (reader.GetAttribute("Additive") == "True")
						motorPosition.ConflictOption = PositionConflictOption.Additive;
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Offset")
				{
					// A missing Value attribute parses as 0 through StringToFloat.
					motorPosition.Offset = ParserHelpers.StringToFloat(reader.GetAttribute("Value"));
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Points")
				{
					Point[] readPoints = Point.ParseCollection(reader);

					motorPosition.SetPoints(readPoints, true);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "MotorPosition")
					break;
			}
			while (reader.Read());
		}

		#endregion

		#region Write

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("MotorPosition");
			writer.WriteAttributeString("MotorIndex", MotorIndex.ToString());

			writer.WriteStartElement("PositionConflict");
			// Writes "True" or "False", matching the exact comparison the reader makes.
			writer.WriteAttributeString("Additive", ConflictOption == PositionConflictOption.Additive ? "True" : "False");
			writer.WriteEndElement();

			writer.WriteStartElement("Offset");
			writer.WriteAttributeString("Value", ParserHelpers.FloatToString(Offset));
			writer.WriteEndElement();

			// points
			writer.WriteStartElement("Points");

			foreach (Point point in Points)
				point.Save(writer);

			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		#endregion
	}
}
