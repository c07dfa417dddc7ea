/*
 * Defines the request and reply types of the REST interface, serialized through DataContract
 * attributes and, for required request members, Newtonsoft.Json attributes as well. Command
 * replies are ActionResult objects, and ThrowWebFaultIfNotOk turns a failed one into an HTTP 400
 * fault. Reply types fix their member order through Order. Request types mark inputs the client
 * must send with both IsRequired and Required.Always, so a missing value is rejected instead of
 * being read as 0 or false.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using Mint.Abstractions;
using Newtonsoft.Json;

/// <summary>
/// Result of a REST command. A failed result carries its reason in Error.
/// </summary>
[DataContract]
[KnownType(typeof(ErrorActionResult))]
public class ActionResult
{
    /// <summary>
    /// Defaults to true, so a plain new ActionResult, which is what OKResult builds, is a success.
    /// </summary>
    [DataMember(Order = 1)]
    public bool IsSuccess { get; set; } = true;

    /// <summary>
    /// Empty rather than null on success, so readers of a successful reply get an empty string.
    /// </summary>
    [DataMember(Order = 2)]
    public string Error { get; set; } = "";

    /// <summary>
    /// OKResult and FailResult build a new object on every read, so changing one returned result
    /// never affects another.
    /// </summary>
    public static ActionResult OKResult => new ActionResult();

    public static ActionResult FailResult => new ActionResult { IsSuccess = false, Error = "Failed" };
}

/// <summary>
/// ActionResult lists this type as a known type, so a DataContract serializer accepts it where an
/// ActionResult is declared; it adds no data members, so it serializes as the same two fields.
/// </summary>
[DataContract]
public class ErrorActionResult : ActionResult
{
    /// <summary>
    /// A null error is stored as null, and ThrowWebFaultIfNotOk then falls back to the text Failed.
    /// </summary>
    public ErrorActionResult(string error)
    {
        IsSuccess = false;
        Error = error;
    }
}

public static class ActionResultExtensions
{
    /// <summary>
    /// A failed result becomes a 400 reply whose body is the failure reason.
    /// </summary>
    public static ActionResult ThrowWebFaultIfNotOk(this ActionResult result)
    {
        // A null result also counts as failure. For example, new ErrorActionResult("busy") throws
        // a 400 fault with body busy, and a null result throws one with body Failed.
        if (result == null || !result.IsSuccess)
        {
            throw new WebFaultException<string>(result?.Error ?? "Failed", HttpStatusCode.BadRequest);
        }

        // A success comes back unchanged, so the call can be returned or chained directly.
        return result;
    }
}

[DataContract]
public class CanSetOutputData
{
    [DataMember]
    public bool CanSet { get; set; }

    /// <summary>
    /// Each access builds a new instance, like the ActionResult factories.
    /// </summary>
    public static CanSetOutputData Can => new CanSetOutputData { CanSet = true };

    public static CanSetOutputData CanNot => new CanSetOutputData { CanSet = false };
}

[DataContract]
public class ForwardedBeamPosition
{
    [DataMember(Order = 1)]
    public double X { get; set; }

    [DataMember(Order = 2)]
    public double Y { get; set; }

    [DataMember(Order = 3)]
    public double Distance { get; set; }

    [DataMember(Order = 4)]
    public double Intensity { get; set; }
}

[DataContract]
public class BeamMirrorPosition
{
    /// <summary>
    /// Index of the mirror stage, 0 for the first one.
    /// </summary>
    [DataMember(Order = 0)]
    public int MirrorId { get; set; }

    /// <summary>
    /// X and Y must be present and non-null in a JSON body, or Json.NET deserialization fails;
    /// MirrorId is not required, so leaving it out gives 0, the first stage.
    /// </summary>
    [DataMember(Order = 1, IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double X { get; set; }

    [DataMember(Order = 2, IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double Y { get; set; }
}

[DataContract]
public class ShutterData
{
    [DataMember(Order = 1)]
    public bool IsShutterOpen { get; set; }

    /// <summary>
    /// Starts as an empty list when the object is built in code, so a new instance can take shutter
    /// states without a null check.
    /// </summary>
    [DataMember(Order = 2)]
    public List<IndexedShutterState> Shutters { get; set; } = new List<IndexedShutterState>();
}

[DataContract]
public class DeviceOutputData
{
    [DataMember(Order = 1)]
    public double Wavelength { get; set; }

    [DataMember(Order = 2)]
    public bool IsWavelengthSet { get; set; }

    [DataMember(Order = 3)]
    public bool IsPumpLaserReady { get; set; }

    /// <summary>
    /// Order values need not be consecutive; members are written in ascending Order, so the number
    /// chosen for a new member decides where it appears.
    /// </summary>
    [DataMember(Order = 5)]
    public double GDD { get; set; }

    /// <summary>
    /// The name of the setter's WavelengthSettingState.
    /// </summary>
    [DataMember(Order = 10)]
    public string WavelengthSettingState { get; set; }

    [DataMember(Order = 11)]
    public int PulsePickerDivider { get; set; }

    [DataMember(Order = 15)]
    public ShutterData Shutters { get; set; }

    [DataMember(Order = 20)]
    public bool IsBeamSteeringActive { get; set; }

    /// <summary>
    /// The three position lists start empty, so a reply built without beam data carries empty lists
    /// rather than null.
    /// </summary>
    [DataMember(Order = 25)]
    public List<ForwardedBeamPosition> BeamPositions { get; set; } = new List<ForwardedBeamPosition>();

    [DataMember(Order = 26)]
    public List<BeamMirrorPosition> BeamMirrorTargetPositions { get; set; } = new List<BeamMirrorPosition>();

    [DataMember(Order = 27)]
    public List<BeamMirrorPosition> BeamMirrorActualPositions { get; set; } = new List<BeamMirrorPosition>();

    [DataMember(Order = 100)]
    public double MeasuredWavelength { get; set; }

    [DataMember(Order = 105)]
    public double PulseDuration { get; set; }

    [DataMember(Order = 110)]
    public double Power { get; set; }
}

[DataContract]
public class DeviceGeneralInfo
{
    [DataMember(Order = 1)]
    public string SN { get; set; }

    [DataMember(Order = 2)]
    public string ApplicationVersion { get; set; }

    [DataMember(Order = 3)]
    public bool HasOutputBeamStabilization { get; set; }
}

[DataContract]
public class WavelengthData
{
    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double Wavelength { get; set; }

    /// <summary>
    /// Optional; empty lets the device choose the interaction.
    /// </summary>
    [DataMember(IsRequired = false)]
    public string Interaction { get; set; } = "";
}

[DataContract]
public class DispersionData
{
    /// <summary>
    /// GDD in fs².
    /// </summary>
    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double GDD { get; set; }
}

[DataContract]
public class WavelengthAndDispersionData
{
    /// <summary>
    /// Wavelength and GDD must both be sent; Interaction and SpecificGDDOffset may be left out and
    /// then stay empty.
    /// </summary>
    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double Wavelength { get; set; }

    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double GDD { get; set; }

    [DataMember(IsRequired = false)]
    public string Interaction { get; set; } = "";

    /// <summary>
    /// Optional name of the compressor offset to use; empty allows any.
    /// </summary>
    [DataMember(IsRequired = false)]
    public string SpecificGDDOffset { get; set; } = "";
}

[DataContract]
public class DispersionPresetSelectionData
{
    /// <summary>
    /// Required.Always rejects both a missing curve name and an explicit JSON null.
    /// </summary>
    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public string GDDPresetCurve { get; set; }
}

[DataContract]
public class RangeData
{
    /// <summary>
    /// All three members must be sent; the type itself places no ordering rule between Min and Max.
    /// </summary>
    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double Min { get; set; }

    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public double Max { get; set; }

    [DataMember(IsRequired = true)]
    [JsonProperty(Required = Required.Always)]
    public bool IsEmpty { get; set; }
}

[DataContract]
public class PumpLaserData
{
    [DataMember(Order = 1)]
    public string State { get; set; }

    [DataMember(Order = 2)]
    public bool IsPumpLaserReady { get; set; }

    [DataMember(Order = 3)]
    public bool IsInTransitionalState { get; set; }

    [DataMember(Order = 4)]
    public int PulsePickerDivider { get; set; }
}
