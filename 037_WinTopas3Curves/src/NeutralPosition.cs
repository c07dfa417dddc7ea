/*
 * A motor's position for a device when no interaction drives it, stored in one NeutralPosition
 * element with MotorIndex and Position attributes. OpticalSystem passes these values to the solver
 * ahead of interaction positions.
 */
using System.Xml;

namespace WinTopas3Curves
{
	public class NeutralPosition
	{
		#region Properties

		public int MotorIndex { get; private set; }
		public double PositionIfUnused { get; set; }

		#endregion

		#region Constructors

		public NeutralPosition(int motorIndex)
		{
			MotorIndex = motorIndex;
		}

		#endregion

		#region Serialization

		public static NeutralPosition Parse(XmlReader reader)
		{
			NeutralPosition newNeutralPosition = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "NeutralPosition") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "NeutralPosition")
			{
				// MotorIndex is required, because int.Parse throws when it is missing or not an
				// integer; a missing Position becomes 0 instead.
				newNeutralPosition = new NeutralPosition(int.Parse(reader.GetAttribute("MotorIndex")));

				string positionStr = reader.GetAttribute("Position");

				newNeutralPosition.PositionIfUnused = ParserHelpers.StringToFloat(positionStr);
			}

			return newNeutralPosition;
		}

		#endregion

		#region Write

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("NeutralPosition");
			writer.WriteAttributeString("MotorIndex", MotorIndex.ToString());
			writer.WriteAttributeString("Position", ParserHelpers.FloatToString(PositionIfUnused));
			writer.WriteEndElement();
		}

		#endregion
	}
}
