/*
 * Holds the settings for one beam stabilization system, each property carrying a Description text
 * for its user. By default it is a quadrants setup on board 3, with empty sensor serials and a
 * motor index of -1.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BeamPositioning.Models {
	public class BeamInitConfiguration {
		[Description("For cameras: enter camera S/N. Otherwise - empty")]
		public string Sensor1 { get; set; } = "";

		[Description("For cameras: enter camera S/N. Otherwise - empty")]
		public string Sensor2 { get; set; } = "";

		[Description("First motor index of the positioning motor. Other motors should have consecutive indexes")]
		public int FirstMotorIndex { get; set; } = -1;

		[Description("Title that will be displayed for this stabilization system")]
		public string Title { get; set; } = "";

		[Description("Use Camera or Quadrants")]
		[JsonConverter(typeof(StringEnumConverter))]
		public PositionProvider Type { get; set; } = PositionProvider.Quadrants;

		[Description("Board index in Topas4 configuration to which quadrants are connected")]
		public int QuadrantsBoardIndex { get; set; } = 3;
	}
}
