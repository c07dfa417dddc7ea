/*
 * Holds one attenuator's JSON settings: Type is read and written by enum name, and both Type and
 * Name must appear when read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LightComposer.Configuration
{
	public class AttenuatorConfiguration
	{
		[JsonConverter(typeof(StringEnumConverter))]
		[JsonRequired]
		public AttenuatorType Type { get; set; }

		public int MotorIndex { get; set; } = -1;

		[JsonRequired]
		public string Name { get; set; } = "";

		public bool IsUserVisible { get; set; } = true;
	}
}
