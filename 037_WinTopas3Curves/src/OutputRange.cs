/*
 * An inclusive wavelength interval stored in an OutputRange element's From and To attributes.
 * IsInRange decides which interactions can produce a given wavelength.
 */
using System;
using System.Xml;

namespace WinTopas3Curves
{
	public class OutputRange
	{
		#region Properties

		public double From { get; private set; }
		public double To { get; private set; }

		#endregion

		#region Constructors

		public OutputRange(double from, double to)
		{
			// Equal bounds are allowed and describe a single wavelength; reversed bounds throw,
			// including when they come from XML.
			if (from > to)
				throw new ArgumentException("From value can not be bigger than To");

			From = from;
			To = to;
		}

		#endregion

		#region Interface

		public bool IsInRange(double value)
		{
			return (value >= From && value <= To);
		}

		#endregion

		#region Serialization

		public static OutputRange Parse(XmlReader reader)
		{
			OutputRange newOutputRange = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "OutputRange") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "OutputRange")
			{
				// Missing attributes parse as 0, so an element with only To="800" yields the range
				// 0 to 800.
				newOutputRange = new OutputRange(ParserHelpers.StringToFloat(reader.GetAttribute("From")), ParserHelpers.StringToFloat(reader.GetAttribute("To")));
			}

			return newOutputRange;
		}

		#endregion

		#region Write

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("OutputRange");
			writer.WriteAttributeString("From", ParserHelpers.FloatToString(From));
			writer.WriteAttributeString("To", ParserHelpers.FloatToString(To));
			writer.WriteEndElement();
		}

		#endregion
	}
}
