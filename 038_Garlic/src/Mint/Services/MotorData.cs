/*
 * Holds one motor's whole state as a single data contract. It covers identity, positions in steps,
 * units and super units, limit switches, motion settings, unit conversion, named positions and
 * forbidden ranges. Positions and sizes are ints in steps, and values related to units are
 * doubles.
 */
using Mint.Abstractions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The full state of one motor. Property names equal the motor client's, because importing a
    /// motor copies them onto the client by name.
    /// </summary>
    [DataContract]
    public class MotorData
    {
        [DataMember]
        public int Index { get; set; }

        /// <summary>
        /// The empty strings, Factor 1 and the new collections apply only to objects built in code.
        /// WCF's data contract serializers skip initializers, so a member absent from a message
        /// leaves null or zero.
        /// </summary>
        [DataMember]
        public string Title { get; set; } = "";

        [DataMember]
        public string LongTitle { get; set; } = "";

        [DataMember]
        public int RequiredAccessLevel { get; set; }

        [DataMember]
        public int TargetPosition { get; set; }

        /// <summary>
        /// By the motors service's formula units = steps / factor + affix, step 2000 with Factor
        /// 100 and Affix 5 is 25 units.
        /// </summary>
        [DataMember]
        public double TargetPositionInUnits { get; set; }

        [DataMember]
        public double TargetPositionInSuperUnits { get; set; }

        [DataMember]
        public int ActualPosition { get; set; }

        [DataMember]
        public double ActualPositionInUnits { get; set; }

        [DataMember]
        public bool IsLeftSwitchPressed { get; set; }

        [DataMember]
        public bool IsRightSwitchPressed { get; set; }

        [DataMember]
        public bool IgnoreLeftSwitch { get; set; }

        [DataMember]
        public bool IgnoreRightSwitch { get; set; }

        [DataMember]
        public bool IsHoming { get; set; }

        [DataMember]
        public bool IsFrozen { get; set; }

        [DataMember]
        public int Acceleration { get; set; }

        [DataMember]
        public int Current { get; set; }

        [DataMember]
        public int MaximalVelocity { get; set; }

        [DataMember]
        public int MinimalVelocity { get; set; }

        [DataMember]
        public int MaximalPosition { get; set; }

        [DataMember]
        public int StepDivision { get; set; }

        [DataMember]
        public bool ReverseDirection { get; set; }

        [DataMember]
        public int ZeroOffset { get; set; }

        [DataMember]
        public string UnitName { get; set; } = "";

        [DataMember]
        public double Affix { get; set; }

        /// <summary>
        /// Defaults to 1 so that, until it is set, units equal steps plus Affix.
        /// </summary>
        [DataMember]
        public double Factor { get; set; } = 1;

        [DataMember]
        public int BacklashCompensationSize { get; set; }

        [DataMember]
        public bool UseTwoSidedBacklashCompensation { get; set; }

        [DataMember]
        public bool ResetMotorOnLaunch { get; set; }

        [DataMember]
        public double ForbiddenRangesGeneratorMargin { get; set; }

        [DataMember]
        public MotorSuperUnits SuperUnitsCalculator { get; set; } = new MotorSuperUnits();

        [DataMember]
        public List<NamedMotorPosition> NamedPositions { get; set; } = new List<NamedMotorPosition>();

        [DataMember]
        public List<ForbiddenMotorPositionRange> ForbiddenRanges { get; set; } = new List<ForbiddenMotorPositionRange>();
    }
}
