/*
 * Tests MotorClient against a RecordingMotorsService that logs every setter call as text and
 * throws on reads, so the tests see exactly what the client sends for motor 3. Conversions, limits
 * and moves are checked in steps, units and super units. The tests also cover IsMoving and
 * DoubleRange.SubstractMultipleRanges. xUnit builds a new instance for every test, so each starts
 * with a fresh client whose log holds the setup calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mint;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.Services;
using Xunit;

public class MotorUnitsTests
{
    class RecordingMotorsService : IMotorsService
    {
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// The invariant culture keeps 5.5 written as "5.5" whatever the machine's locale.
        /// </summary>
        static string V(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads throw, so any test whose client asks the service for data fails at once.
        /// </summary>
        public MotorsData GetAllProperties() => throw new NotSupportedException();
        public string GetMotorTitle(int index) => throw new NotSupportedException();
        public bool GetMotorIsMoving(int index) => throw new NotSupportedException();
        public bool GetMotorIsHoming(int index) => throw new NotSupportedException();
        public int GetMotorMaximalPosition(int index) => throw new NotSupportedException();
        public MotorHomingProcedureResult GetMotorLastHomingResult(int index) => throw new NotSupportedException();
        public void SetTargetPosition(int index, int position) => Calls.Add($"TargetPosition {index} {V(position)}");
        public void SetTargetPositionRelative(int index, int difference) => Calls.Add($"TargetPositionRelative {index} {V(difference)}");
        public void SetTargetPositionInUnits(int index, double position) => Calls.Add($"TargetPositionInUnits {index} {V(position)}");
        public void SetTargetPositionInSuperUnits(int index, double position) => Calls.Add($"TargetPositionInSuperUnits {index} {V(position)}");
        public void SetMotorIsFrozen(int index, bool isFrozen) => Calls.Add($"IsFrozen {index} {V(isFrozen)}");
        public void SetMotorTitle(int index, string title) => Calls.Add($"Title {index} {V(title)}");
        public void SetMotorLongTitle(int index, string longTitle) => Calls.Add($"LongTitle {index} {V(longTitle)}");
        public void SetMotorRequiredAccessLevel(int index, int accessLevel) => Calls.Add($"RequiredAccessLevel {index} {V(accessLevel)}");
        public void SetMotorResetUponLaunch(int index, bool reset) => Calls.Add($"ResetUponLaunch {index} {V(reset)}");
        public void SetForbiddenRangesGeneratorMargin(int index, double margin) => Calls.Add($"ForbiddenRangesGeneratorMargin {index} {V(margin)}");
        public void SetMotorZeroOffset(int index, int zeroOffset) => Calls.Add($"ZeroOffset {index} {V(zeroOffset)}");
        public void SetMotorMaximalPosition(int index, int maximalPosition) => Calls.Add($"MaximalPosition {index} {V(maximalPosition)}");
        public void SetMotorUnitName(int index, string unitName) => Calls.Add($"UnitName {index} {V(unitName)}");
        public void SetMotorBacklashCompensationSize(int index, int size) => Calls.Add($"BacklashCompensationSize {index} {V(size)}");
        public void SetMotorUseTwoSidedBacklashCompensation(int index, bool useTwoSided) => Calls.Add($"UseTwoSidedBacklashCompensation {index} {V(useTwoSided)}");
        public void SetMotorAffix(int index, double affix) => Calls.Add($"Affix {index} {V(affix)}");
        public void SetMotorFactor(int index, double factor) => Calls.Add($"Factor {index} {V(factor)}");
        public void SetMotorMinimalVelocity(int index, int velocity) => Calls.Add($"MinimalVelocity {index} {V(velocity)}");
        public void SetMotorMaximalVelocity(int index, int velocity) => Calls.Add($"MaximalVelocity {index} {V(velocity)}");
        public void SetMotorAcceleration(int index, int acceleration) => Calls.Add($"Acceleration {index} {V(acceleration)}");
        public void SetMotorCurrent(int index, int current) => Calls.Add($"Current {index} {V(current)}");
        public void SetMotorReverseDirection(int index, bool reverse) => Calls.Add($"ReverseDirection {index} {V(reverse)}");
        /// <summary>
        /// Only the expression and the counts are logged, not the full objects.
        /// </summary>
        public void SetMotorSuperUnitsParameters(int index, MotorSuperUnits parameters) => Calls.Add($"SuperUnitsParameters {index} {parameters.Expression}");
        public void OverwriteNamedMotorPositions(int index, NamedMotorPositionData positions) => Calls.Add($"NamedPositions {index} {positions.Count}");
        public void OverwriteForbiddenMotorPositionRanges(int index, ForbiddenMotorPositionRangeData ranges) => Calls.Add($"ForbiddenRanges {index} {ranges.Count}");
        public void StartMotorHoming(int index) => Calls.Add($"StartMotorHoming {index}");
        public void StopMotorHoming(int index) => Calls.Add($"StopMotorHoming {index}");
        public void StopMotor(int index) => Calls.Add($"StopMotor {index}");
    }

    readonly RecordingMotorsService service = new RecordingMotorsService();
    readonly MotorClient motor;

    /// <summary>
    /// Motor 3: 0..10000 steps, units = steps / 100 + 2 (2..102), super units = units² on 0..1000.
    /// </summary>
    public MotorUnitsTests()
    {
        motor = new MotorClient(3, service, () => "SN-1", () => "Test model");
        motor.MaximalPosition = 10000;
        motor.Factor = 100;
        motor.Affix = 2;
        motor.SuperUnitsCalculator.Expression = "x^2";
        motor.SuperUnitsCalculator.ValidUnitsRange.From = 0;
        motor.SuperUnitsCalculator.ValidUnitsRange.To = 1000;
        // The property setters above send their values too, so after this call the log holds four
        // calls, as the first test checks.
        motor.SendSuperUnitsCalculatorParametersToServer();
    }

    [Fact]
    public void MotorClient_ConvertsStepsUnitsAndSuperUnitsBothWaysAndMovesInSuperUnits()
    {
        Assert.Equal(new[] { "MaximalPosition 3 10000", "Factor 3 100", "Affix 3 2", "SuperUnitsParameters 3 x^2" }, service.Calls);
        service.Calls.Clear();

        // 500 steps / 100 + 2 = 7 units, and 7 units map back to 500 steps; 7² = 49 super units,
        // and 49 maps back to 7.
        Assert.Equal(7, motor.ConvertStepsToUnits(500));
        Assert.Equal(500, motor.ConvertUnitsToSteps(7));
        Assert.Equal(49, motor.ConvertUnitsToSuperUnits(7), 9);
        Assert.Equal(7, motor.ConvertSuperUnitsToUnits(49), 9);

        // A move in super units is sent as super units, yet the local target becomes 500 steps.
        motor.TargetPositionInSuperUnits = 49;

        Assert.Equal(new[] { "TargetPositionInSuperUnits 3 49" }, service.Calls);
        Assert.Equal(500, motor.TargetPosition);
        Assert.Equal(7, motor.TargetPositionInUnits, 9);
    }

    [Fact]
    public void ConversionsOutsideTheRanges_GiveNaN_UncheckedOnesStillCalculate()
    {
        // Steps outside 0..10000 give NaN.
        Assert.True(double.IsNaN(motor.ConvertStepsToUnits(-1)));
        Assert.True(double.IsNaN(motor.ConvertStepsToUnits(10001)));
        // 102.01 units would be 10001 steps, out of range; 102.004 units is 10000.4 steps and
        // comes out as 10000.
        Assert.True(double.IsNaN(motor.ConvertUnitsToSteps(102.01)));
        Assert.Equal(10000, motor.ConvertUnitsToSteps(102.004));
        // Without the range check, the same formula gives 102.01 units for 10001 steps and -200
        // steps for 0 units.
        Assert.Equal(102.01, motor.ConvertStepsToUnitsNoRangeCheck(10001), 9);
        Assert.Equal(-200, motor.ConvertUnitsToStepsNoRangeCheck(0), 9);
        // 1 unit lies inside the super units range 0..1000 but below the motor's 2-unit minimum,
        // so the result is NaN.
        Assert.True(double.IsNaN(motor.ConvertUnitsToSuperUnits(1)));

        // Narrowing the super units range to 0..50 makes 60 units, and 3000 super units (about
        // 54.8 units), give NaN; the motor's own range in units stays 2..102.
        motor.SuperUnitsCalculator.ValidUnitsRange.To = 50;

        Assert.True(double.IsNaN(motor.ConvertUnitsToSuperUnits(60)));
        Assert.True(double.IsNaN(motor.ConvertSuperUnitsToUnits(3000)));
        Assert.Equal(new[] { 2.0, 102.0 }, new[] { motor.MinimalPositionInUnits, motor.MaximalPositionInUnits });
    }

    [Fact]
    public void MovesOutsideTheRange_ThrowAndSendNothing()
    {
        service.Calls.Clear();

        // Each kind of move is refused before sending: 10001 steps, 1.5 units (below 2), -1 super
        // units (no square gives it), and a relative move from 0 to -1.
        Assert.Throws<ArgumentOutOfRangeException>(() => motor.TargetPosition = 10001);
        Assert.Throws<ArgumentOutOfRangeException>(() => motor.TargetPositionInUnits = 1.5);
        Assert.Throws<ArgumentOutOfRangeException>(() => motor.TargetPositionInSuperUnits = -1);
        Assert.Throws<ArgumentOutOfRangeException>(() => motor.TargetPositionByRelative -= 1);

        Assert.Empty(service.Calls);
        Assert.Equal(0, motor.TargetPosition);
    }

    [Fact]
    public void Moves_SendTheirValueForTheMotorIndex_RelativeOneOnlyTheDifference()
    {
        motor.NamedPositions.Add(new NamedMotorPosition { Name = "Out", ShortName = "OUT", Position = 800 });
        service.Calls.Clear();

        motor.TargetPosition = 100;
        // The relative move sends only the difference, 25, though the target becomes 125.
        motor.TargetPositionByRelative += 25;
        motor.TargetPositionInUnits = 5.5;
        // Choosing a named position sends its position in steps, 800, which is 10 units and 100
        // super units.
        motor.TargetNamedPosition = motor.NamedPositions[0];
        motor.StartHoming();
        motor.StopHoming();
        motor.StopMoving();

        Assert.Equal(new[] { "TargetPosition 3 100", "TargetPositionRelative 3 25", "TargetPositionInUnits 3 5.5", "TargetPosition 3 800", "StartMotorHoming 3", "StopMotorHoming 3", "StopMotor 3" }, service.Calls);
        Assert.Equal(800, motor.TargetPosition);
        Assert.Equal(10, motor.TargetPositionInUnits);
        Assert.Equal(100, motor.TargetPositionInSuperUnits, 9);
        Assert.Same(motor.NamedPositions[0], motor.TargetNamedPosition);
    }

    [Fact]
    public void SuperUnitsToUnits_GivesTheLowestOfSeveralSolutions()
    {
        // (x-52)² = 100 has the roots 42 and 62, both inside 2..102, and the lowest is returned;
        // limited to 50..102, only 62 remains.
        motor.SuperUnitsCalculator.Expression = "(x-52)^2";

        Assert.Equal(42, motor.ConvertSuperUnitsToUnits(100), 9);
        Assert.Equal(62, motor.SuperUnitsCalculator.CalculatePositionInUnits(100, new DoubleRange(50, 102)), 9);
    }

    [Fact]
    public void InvalidSuperUnitsExpression_GivesNaNAndParserReportsTheError()
    {
        var parser = new MxParserSuperUnitsParser();

        // An empty string means the expression is valid; CalculateValue then uses the last
        // expression checked, x*3, so 2 gives 6.
        Assert.NotEqual("", parser.CreateReturnError("x^"));
        Assert.Equal("", parser.CreateReturnError("x*3"));
        Assert.Equal(6, parser.CalculateValue(2));

        // An invalid expression gives NaN in both directions instead of throwing.
        motor.SuperUnitsCalculator.Expression = "x^";

        Assert.True(double.IsNaN(motor.ConvertUnitsToSuperUnits(7)));
        Assert.True(double.IsNaN(motor.ConvertSuperUnitsToUnits(49)));
    }

    [Theory]
    [InlineData(500, 500, false, false, false)]
    [InlineData(400, 500, false, false, true)]
    [InlineData(600, 500, true, false, false)]
    [InlineData(400, 500, true, false, true)]
    [InlineData(500, 500, false, true, true)]
    public void IsMoving_FollowsTargetHomingAndTheBlockingSwitch(int actual, int target, bool leftSwitchPressed, bool homing, bool moving)
    {
        motor.UpdateFromRepresentationalState(new MotorDataThatChangesOften { Index = 3, ActualPosition = actual, TargetPosition = target, IsLeftSwitchPressed = leftSwitchPressed, IsHoming = homing });

        Assert.Equal(moving, motor.IsMoving);
        Assert.True(motor.IsAvailable);
    }

    [Fact]
    public void SubstractMultipleRanges_CutsTheAllowedSpansOutOfTheValidRange()
    {
        var everything = new DoubleRange(-1e100, 1e100);

        // The overlapping cuts 7..8 and 7.5..9 together remove 7..9; the empty range and the
        // reversed range (3, 2) remove nothing.
        var left = everything.SubstractMultipleRanges(new[] { new DoubleRange(4.9, 5.1), new DoubleRange(7, 8), new DoubleRange(7.5, 9), DoubleRange.EmptyRange, new DoubleRange(3, 2) });

        Assert.Equal(new[] { (-1e100, 4.9), (5.1, 7.0), (9.0, 1e100) }, left.Select(d => (d.From, d.To)));
    }

    [Fact]
    public void SubstractMultipleRanges_EdgeCuts()
    {
        var range = new DoubleRange(0, 10);

        // A cut covering everything leaves nothing, and one outside the range changes nothing. A
        // cut over the left edge trims to 3..10, and a zero-width cut at 5 splits the range into
        // two spans that touch. An empty range gives no spans.
        Assert.Empty(range.SubstractMultipleRanges(new[] { new DoubleRange(-1, 11) }));
        Assert.Equal(new[] { (0.0, 10.0) }, range.SubstractMultipleRanges(new[] { new DoubleRange(11, 12) }).Select(d => (d.From, d.To)));
        Assert.Equal(new[] { (3.0, 10.0) }, range.SubstractMultipleRanges(new[] { new DoubleRange(-5, 3) }).Select(d => (d.From, d.To)));
        Assert.Equal(new[] { (0.0, 5.0), (5.0, 10.0) }, range.SubstractMultipleRanges(new[] { new DoubleRange(5, 5) }).Select(d => (d.From, d.To)));
        Assert.Empty(DoubleRange.EmptyRange.SubstractMultipleRanges(new DoubleRange[0]));
    }
}
