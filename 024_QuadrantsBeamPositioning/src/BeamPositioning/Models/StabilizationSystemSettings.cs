using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PostSharp.Patterns.Model;
using System.Collections.Generic;

namespace BeamPositioning.Models
{
    /// <summary>
    /// PostSharp injects the change notification, so any property added here also notifies
    /// listeners without extra code.
    /// </summary>
    [NotifyPropertyChangedAttribute]
    public class StabilizationSystemSettings
    {
        /// <summary>
        /// The enum is serialized by name, so renaming a MultiStepStabilizationStrategy member
        /// breaks settings files that were already saved.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MultiStepStabilizationStrategy MultiStepStrategy { get; set; }

        /// <summary>
        /// switch on iterative additional mirror adjustment
        /// </summary>
        public bool UseIterative { get; set; }

        /// <summary>
        /// if set to false a timer is used that collects the frames
        /// </summary>
        public bool UseInternalTrigger { get; set; } = true;

        public double ExternalTriggerDelayUs { get; set; } = 0.1;


        /// <summary>
        /// Starts empty rather than null, so a file that omits Stages still gives a usable list.
        /// </summary>
        public List<BeamSettings> Stages  { get; set; } = new List<BeamSettings>();

        /// <summary>
        /// how much seconds to wait for the next bunch to arrive before we send an error response
        /// </summary>
        public double MaxSecondsToWaitForSignal { get; set; } = 5;

        /// <summary>
        /// how long might the optimizer run at maximum
        /// </summary>
        public double MaxOptimizitionDuration { get; set; } = 5;

        public double StepOneTimePart { get; set; } = 0.66;

        public bool EnableSecondMirrorOnlyFineAdjustments { get; set; } = false;

        public DoubleXYPositions DefaultPosition { get; set; } = new DoubleXYPositions();        
        /// <summary>
        /// DefaultPosition always holds an object, so this flag tells whether it was actually set.
        /// </summary>
        public bool HasDefaultPosition { get; set; } = false;
    }
}
