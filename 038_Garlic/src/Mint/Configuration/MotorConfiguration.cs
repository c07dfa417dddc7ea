/*
 * Holds one motor's stored settings: identity, board wiring, motion limits, unit conversion,
 * backlash, named positions and forbidden ranges. Every scalar property stores through SetField,
 * which assigns the field and raises PropertyChanged only on a real change. The KnownType
 * attributes let a derived motor class be read back through a member typed as MotorConfiguration.
 * GetRepresentationalState turns the stored settings into a MotorData for clients, with its own
 * super-units calculator and cloned lists, so the client copy shares no mutable objects with the
 * configuration.
 */
using Mint.Abstractions;
using Mint.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Configuration
{
    /// <summary>
    /// One motor as stored in the hardware configuration. Hardware types with board registers of
    /// their own have a derived class; every other type uses this one.
    /// </summary>
    [DataContract]
    [KnownType(typeof(EthV0MotorConfiguration))]
    [KnownType(typeof(PiezoMotorConfiguration))]
    public class MotorConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// Only None exists, and that is the value a new field holds.
        /// </summary>
        public enum CustomHomingLogicEnum
        {
            None
        }

        /// <summary>
        /// MotorConfigurationChecker reports two motors with the same Index as a fault.
        /// </summary>
        private int index;
        private string title = "";
        private string longTitle = "";
        private MotorsHardwareType hardwareType;
        private int motorBoardIndex;
        private int sectionIndex;
        /// <summary>
        /// An Eth_V0 motor left at None is reported by the checker as not connected.
        /// </summary>
        private MotorBoardSocket socket = MotorBoardSocket.None;
        private int acceleration;
        private int maximalVelocity;
        private int minimalVelocity;
        private int current;
        private double currentDecreaseFactor;
        private int stepDivision;
        private int maximalPosition;
        private bool reverseDirection;
        private int zeroOffset;
        private double affix;
        /// <summary>
        /// Starts at 1 rather than 0, because the unit conversion divides by Factor, and the
        /// checker rejects 0.
        /// </summary>
        private double factor = 1;
        private string unitName = "";
        private int backlashCompensationSize;
        private bool useTwoSidedBacklashCompensation;
        private CustomHomingLogicEnum customHomingLogic;
        private int requiredAccessLevel;
        private bool resetMotorOnLaunch;
        private double forbiddenRangesGeneratorMargin;
        private bool ignoreLeftSwitch;
        private bool ignoreRightSwitch;

        [DataMember]
        public int Index { get => index; set => SetField(ref index, value); }

        [DataMember]
        public string Title { get => title; set => SetField(ref title, value); }

        [DataMember]
        public string LongTitle { get => longTitle; set => SetField(ref longTitle, value); }

        [DataMember]
        public MotorsHardwareType HardwareType { get => hardwareType; set => SetField(ref hardwareType, value); }

        [DataMember]
        public int MotorBoardIndex { get => motorBoardIndex; set => SetField(ref motorBoardIndex, value); }

        [DataMember]
        public int SectionIndex { get => sectionIndex; set => SetField(ref sectionIndex, value); }

        [DataMember]
        public MotorBoardSocket Socket { get => socket; set => SetField(ref socket, value); }

        [DataMember]
        public int Acceleration { get => acceleration; set => SetField(ref acceleration, value); }

        [DataMember]
        public int MaximalVelocity { get => maximalVelocity; set => SetField(ref maximalVelocity, value); }

        [DataMember]
        public int MinimalVelocity { get => minimalVelocity; set => SetField(ref minimalVelocity, value); }

        [DataMember]
        public int Current { get => current; set => SetField(ref current, value); }

        [DataMember]
        public double CurrentDecreaseFactor { get => currentDecreaseFactor; set => SetField(ref currentDecreaseFactor, value); }

        [DataMember]
        public int StepDivision { get => stepDivision; set => SetField(ref stepDivision, value); }

        [DataMember]
        public int MaximalPosition { get => maximalPosition; set => SetField(ref maximalPosition, value); }

        [DataMember]
        public bool ReverseDirection { get => reverseDirection; set => SetField(ref reverseDirection, value); }

        [DataMember]
        public int ZeroOffset { get => zeroOffset; set => SetField(ref zeroOffset, value); }

        /// <summary>
        /// units = steps / Factor + Affix
        /// </summary>
        [DataMember]
        public double Affix { get => affix; set => SetField(ref affix, value); }

        /// <summary>
        /// Worked example of the conversion above: 1000 steps with Factor 200 and Affix 5 give 1000
        /// / 200 + 5 = 10 units.
        /// </summary>
        [DataMember]
        public double Factor { get => factor; set => SetField(ref factor, value); }

        [DataMember]
        public string UnitName { get => unitName; set => SetField(ref unitName, value); }

        [DataMember]
        public int BacklashCompensationSize { get => backlashCompensationSize; set => SetField(ref backlashCompensationSize, value); }

        [DataMember]
        public bool UseTwoSidedBacklashCompensation { get => useTwoSidedBacklashCompensation; set => SetField(ref useTwoSidedBacklashCompensation, value); }

        [DataMember]
        public CustomHomingLogicEnum CustomHomingLogic { get => customHomingLogic; set => SetField(ref customHomingLogic, value); }

        [DataMember]
        public int RequiredAccessLevel { get => requiredAccessLevel; set => SetField(ref requiredAccessLevel, value); }

        [DataMember]
        public bool ResetMotorOnLaunch { get => resetMotorOnLaunch; set => SetField(ref resetMotorOnLaunch, value); }

        [DataMember]
        public double ForbiddenRangesGeneratorMargin { get => forbiddenRangesGeneratorMargin; set => SetField(ref forbiddenRangesGeneratorMargin, value); }

        [DataMember]
        public bool IgnoreLeftSwitch { get => ignoreLeftSwitch; set => SetField(ref ignoreLeftSwitch, value); }

        [DataMember]
        public bool IgnoreRightSwitch { get => ignoreRightSwitch; set => SetField(ref ignoreRightSwitch, value); }

        /// <summary>
        /// This and the two lists below are plain auto-properties, so replacing them, or adding to
        /// a list, raises no PropertyChanged.
        /// </summary>
        [DataMember]
        public MotorSuperUnits SuperUnitsCalculator { get; set; } = new MotorSuperUnits();

        [DataMember]
        public List<NamedMotorPosition> NamedPositions { get; set; } = new List<NamedMotorPosition>();

        [DataMember]
        public List<ForbiddenMotorPositionRange> ForbiddenRanges { get; set; } = new List<ForbiddenMotorPositionRange>();

        /// <summary>
        /// The motor as a client sees it right after start: the configured values, with the
        /// positions at zero.
        /// </summary>
        public MotorData GetRepresentationalState()
        {
            // A new MotorSuperUnits takes the parameters of the stored calculator, so the
            // MotorData never holds the configuration's own calculator object.
            var superUnits = new MotorSuperUnits();
            superUnits.TransferParameters(SuperUnitsCalculator);
            // Both positions are set to Affix, because step 0 converts to 0 / Factor + Affix =
            // Affix. Named positions and forbidden ranges are cloned item by item, so edits to the
            // returned lists don't reach the configuration.
            return new MotorData
            {
                Index = Index,
                Title = Title,
                LongTitle = LongTitle,
                RequiredAccessLevel = RequiredAccessLevel,
                IgnoreLeftSwitch = IgnoreLeftSwitch,
                IgnoreRightSwitch = IgnoreRightSwitch,
                Acceleration = Acceleration,
                Current = Current,
                MaximalVelocity = MaximalVelocity,
                MinimalVelocity = MinimalVelocity,
                MaximalPosition = MaximalPosition,
                StepDivision = StepDivision,
                ReverseDirection = ReverseDirection,
                ZeroOffset = ZeroOffset,
                UnitName = UnitName,
                Affix = Affix,
                Factor = Factor,
                BacklashCompensationSize = BacklashCompensationSize,
                UseTwoSidedBacklashCompensation = UseTwoSidedBacklashCompensation,
                ResetMotorOnLaunch = ResetMotorOnLaunch,
                ForbiddenRangesGeneratorMargin = ForbiddenRangesGeneratorMargin,
                TargetPositionInUnits = Affix,
                ActualPositionInUnits = Affix,
                TargetPositionInSuperUnits = superUnits.CalculatePositionInSuperUnits(Affix),
                SuperUnitsCalculator = superUnits,
                NamedPositions = NamedPositions.Select(d => d.DeepClone()).ToList(),
                ForbiddenRanges = ForbiddenRanges.Select(d => d.DeepCloneUsingJsonSerialization()).ToList()
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// EqualityComparer&lt;T&gt;.Default uses the type's own Equals. Setting a property to the
        /// value it already has therefore raises nothing; for doubles, this holds even for NaN.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            // The field is written before the event is raised, so handlers that read the property
            // see the new value.
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
