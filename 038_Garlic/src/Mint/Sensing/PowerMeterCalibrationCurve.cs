/*
 * Calibration curve of CurvePoint positions that records a target interaction and derives a
 * display label, using "For all interactions" when the target is blank or
 * InteractionSH.IsInteractionStar accepts it.
 */
using System;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
	[DataContract]
	public class PowerMeterCalibrationCurve : CalibrationPositionCurveBase<CurvePoint>
	{
		private string _targetInteraction = "";
		[DataMember]
		public string TargetInteraction
		{
			get => _targetInteraction;
			set
			{
				// Ordinal match skips the assignment and both change notifications.
				if (string.Equals(_targetInteraction, value, StringComparison.Ordinal))
					return;
				_targetInteraction = value;
				// The derived label reads TargetInteraction, so it must be refreshed too.
				OnPropertyChanged(nameof(TargetInteractionOfDefault));
				OnPropertyChanged(nameof(TargetInteraction));
			}
		}

		[JsonIgnore]
		public string TargetInteractionOfDefault
		{
			get
			{
				return !string.IsNullOrWhiteSpace(TargetInteraction) && !(InteractionSH.IsInteractionStar(TargetInteraction)) ? TargetInteraction : "For all interactions";
			}
		}
		
	}
}
