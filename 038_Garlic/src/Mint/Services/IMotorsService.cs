/*
 * Declares the HTTP operations for the motors. GET reads a value or the whole state, PUT changes
 * one setting, and POST starts or stops an action. Every per-motor operation names its motor by
 * index in the query string. Its one other parameter, if any, is the bare request body, since
 * WCF's default bare body style allows only one such parameter. GetAllProperties returns every
 * motor at once as MotorsData, while the other getters each read one value of one motor.
 */
using Mint.Abstractions;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Contract for the device's motors. Each motor is picked by its index in the index query
    /// parameter; the value to set is the request body.
    /// </summary>
    [ServiceContract]
    public interface IMotorsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/AllProperties")]
        [Description("Gets the full state of all motors.")]
        MotorsData GetAllProperties();

        /// <summary>
        /// Title and MaximalPosition each share one path between a GET here and a PUT below, told
        /// apart only by the HTTP method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Title?index={index}")]
        [Description("Gets motor title.")]
        string GetMotorTitle(int index);

        [OperationContract]
        [WebGet(UriTemplate = "/IsMoving?index={index}")]
        [Description("Returns true while motor is moving.")]
        bool GetMotorIsMoving(int index);

        [OperationContract]
        [WebGet(UriTemplate = "/IsHoming?index={index}")]
        [Description("Returns true while motor is homing.")]
        bool GetMotorIsHoming(int index);

        [OperationContract]
        [WebGet(UriTemplate = "/MaximalPosition?index={index}")]
        [Description("Gets maximal motor position in steps.")]
        int GetMotorMaximalPosition(int index);

        /// <summary>
        /// Refers only to a finished procedure, so while GetMotorIsHoming returns true this still
        /// reports the run before.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/LastHomingResult?index={index}")]
        [Description("Gets result of the last finished homing procedure.")]
        MotorHomingProcedureResult GetMotorLastHomingResult(int index);

        /// <summary>
        /// Absolute target in steps, on the same scale as MaximalPosition, ZeroOffset and
        /// BacklashCompensationSize.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPosition?index={index}", Method = "PUT")]
        [Description("Sets motor target position in steps.")]
        void SetTargetPosition(int index, int position);

        /// <summary>
        /// Adds to the current target, not to the actual position: a target of 1000 and a
        /// difference of -250 give 750.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionRelative?index={index}", Method = "PUT")]
        [Description("Moves motor by given number of steps from its current target.")]
        void SetTargetPositionRelative(int index, int difference);

        /// <summary>
        /// By units = steps / factor + affix, 25 units with Factor 100 and Affix 5 correspond to
        /// step (25 - 5) * 100 = 2000.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionInUnits?index={index}", Method = "PUT")]
        [Description("Sets motor target position in units.")]
        void SetTargetPositionInUnits(int index, double position);

        /// <summary>
        /// Super units come from the expression and valid range set with
        /// SetMotorSuperUnitsParameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionInSuperUnits?index={index}", Method = "PUT")]
        [Description("Sets motor target position in super units.")]
        void SetTargetPositionInSuperUnits(int index, double position);

        /// <summary>
        /// The body is true to freeze the motor and false to release it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/IsFrozen?index={index}", Method = "PUT")]
        [Description("Frozen motor won't move.")]
        void SetMotorIsFrozen(int index, bool isFrozen);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Title?index={index}", Method = "PUT")]
        [Description("Sets motor title.")]
        void SetMotorTitle(int index, string title);

        [OperationContract]
        [WebInvoke(UriTemplate = "/LongTitle?index={index}", Method = "PUT")]
        [Description("Sets motor long title.")]
        void SetMotorLongTitle(int index, string longTitle);

        [OperationContract]
        [WebInvoke(UriTemplate = "/RequiredAccessLevel?index={index}", Method = "PUT")]
        [Description("Sets access level required to operate motor.")]
        void SetMotorRequiredAccessLevel(int index, int accessLevel);

        /// <summary>
        /// Takes effect at the next server start, not at once.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ResetUponLaunch?index={index}", Method = "PUT")]
        [Description("Motor will be reset when server starts.")]
        void SetMotorResetUponLaunch(int index, bool reset);

        /// <summary>
        /// This margin is in units, unlike most sizes here, which are in steps.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ForbiddenRangesGeneratorMargin?index={index}", Method = "PUT")]
        [Description("Sets margin in units added around allowed positions when forbidden ranges are generated.")]
        void SetForbiddenRangesGeneratorMargin(int index, double margin);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ZeroOffset?index={index}", Method = "PUT")]
        [Description("Sets motor zero offset in steps.")]
        void SetMotorZeroOffset(int index, int zeroOffset);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MaximalPosition?index={index}", Method = "PUT")]
        [Description("Sets maximal motor position in steps.")]
        void SetMotorMaximalPosition(int index, int maximalPosition);

        [OperationContract]
        [WebInvoke(UriTemplate = "/UnitName?index={index}", Method = "PUT")]
        [Description("Sets name of motor units.")]
        void SetMotorUnitName(int index, string unitName);

        /// <summary>
        /// Size in steps; UseTwoSidedBacklashCompensation decides whether it is applied in one
        /// direction or in both.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/BacklashCompensationSize?index={index}", Method = "PUT")]
        [Description("Sets backlash compensation size in steps.")]
        void SetMotorBacklashCompensationSize(int index, int size);

        [OperationContract]
        [WebInvoke(UriTemplate = "/UseTwoSidedBacklashCompensation?index={index}", Method = "PUT")]
        [Description("Compensate backlash in both directions.")]
        void SetMotorUseTwoSidedBacklashCompensation(int index, bool useTwoSided);

        /// <summary>
        /// Affix and Factor together map steps to units. Factor 1 with Affix 0 makes units equal
        /// steps, and Factor 100 with Affix 5 maps step 2000 to 25.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Affix?index={index}", Method = "PUT")]
        [Description("Sets affix: units = steps / factor + affix.")]
        void SetMotorAffix(int index, double affix);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Factor?index={index}", Method = "PUT")]
        [Description("Sets factor: units = steps / factor + affix.")]
        void SetMotorFactor(int index, double factor);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MinimalVelocity?index={index}", Method = "PUT")]
        [Description("Sets minimal motor velocity.")]
        void SetMotorMinimalVelocity(int index, int velocity);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MaximalVelocity?index={index}", Method = "PUT")]
        [Description("Sets maximal motor velocity.")]
        void SetMotorMaximalVelocity(int index, int velocity);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Acceleration?index={index}", Method = "PUT")]
        [Description("Sets motor acceleration.")]
        void SetMotorAcceleration(int index, int acceleration);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Current?index={index}", Method = "PUT")]
        [Description("Sets motor current.")]
        void SetMotorCurrent(int index, int current);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ReverseDirection?index={index}", Method = "PUT")]
        [Description("Reverses motor direction.")]
        void SetMotorReverseDirection(int index, bool reverse);

        /// <summary>
        /// The body is a whole MotorSuperUnits object, so the expression, valid range and unit name
        /// change together.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SuperUnitsParameters?index={index}", Method = "PUT")]
        [Description("Sets expression, valid range and unit name of super units.")]
        void SetMotorSuperUnitsParameters(int index, MotorSuperUnits parameters);

        /// <summary>
        /// Replaces rather than adds: the body must hold every named position to keep, and an empty
        /// list leaves none.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/NamedPositions?index={index}", Method = "PUT")]
        [Description("Replaces all named positions of motor.")]
        void OverwriteNamedMotorPositions(int index, NamedMotorPositionData positions);

        /// <summary>
        /// Same replace-all rule for forbidden ranges; ForbiddenRangesGeneratorMargin affects only
        /// ranges that are generated.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ForbiddenRanges?index={index}", Method = "PUT")]
        [Description("Replaces all forbidden ranges of motor.")]
        void OverwriteForbiddenMotorPositionRanges(int index, ForbiddenMotorPositionRangeData ranges);

        /// <summary>
        /// Actions use POST with only the query index and no body. StopMotorHoming ends a procedure
        /// started here, and GetMotorLastHomingResult reports it once it has finished.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartHoming?index={index}", Method = "POST")]
        [Description("Starts motor homing procedure.")]
        void StartMotorHoming(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopHoming?index={index}", Method = "POST")]
        [Description("Stops motor homing procedure.")]
        void StopMotorHoming(int index);

        /// <summary>
        /// Stops motion in general, whereas StopMotorHoming stops only the homing procedure.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Stop?index={index}", Method = "POST")]
        [Description("Stops motor.")]
        void StopMotor(int index);
    }
}
