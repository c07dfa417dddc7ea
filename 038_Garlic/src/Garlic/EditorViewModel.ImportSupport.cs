/*
 * Editor actions for optical and separation configurations. The two import entry points share one
 * import routine and differ only in their callback and view. Adding a reference-only power meter
 * and deleting either configuration go through dialogs first. Device loading reads a text file and
 * first tries to read it as a single device through DeviceLotMaker. If that yields null, it falls
 * back to Newtonsoft deserialization of a whole configuration, where DeviceTypesBinder limits
 * which `$type` names may be created.
 */
#nullable enable

namespace Garlic;

using Garlic.Views;
using Mint.OpticalSystem;
using Mint.Sensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Threading.Tasks;

public partial class EditorViewModel
{
  /// <summary>
  /// Being async void, callers cannot await this or observe its exceptions; the optical callback
  /// and view are handed to the shared import routine.
  /// </summary>
  public async void ImportAnythingOptical()
  {
    await ImportAnythingOpticalOrSeparation(HandleOpticalImportCallback, new ImportAnythingOpticalView());
  }

  public async void ImportAnythingSeparation()
  {
    await ImportAnythingOpticalOrSeparation(HandleSeparationImportCallback, new ImportAnythingSeparationView());
  }


  private async Task _ReloadPowerScannerDataAsync()
  {
    await ServicesProvider.HardwareReader.ReloadPowerScannerDataAsync();
  }

  /// <summary>
  ///   Adds reference-only power-meter to existing powermeters.
  ///   Existing one cannot be edited
  ///   If configured by Agent, sets it for Powermeter sensing.
  /// </summary>
  public async void AddReferenceOnlyPowerMeter()
  {
    // Only one reference-only meter may exist: if any is present, the notice is shown without
    // being awaited and nothing is added.
    if (SensingConfiguration.Meters.Any(d => d.IsReferenceOnly))
    {
      _ = ShowDialogProvider.ShowInformationAsync("Reference-only power meter already exists.", "Delete if first if you want to start anew.");
    }
    else
    {
      var referenceOnlyMeter = new PowerMeterConfiguration
      {
        IsReferenceOnly = true,
        HardwareType    = Mint.Sensing.PowerMeterHardwareEnum.Demo,
        SerialNumber    = "CC22",
        Name            = "Expected Output Power",
        Index           = 77
      };
      // The new meter gets exactly one placement before it is added to the configuration.
      referenceOnlyMeter.Placements.Add(new SensorLocation() { When = "*", Measure = "*", CompareWith = "*" });
      SensingConfiguration.Meters.Add(referenceOnlyMeter);
      // The reload runs only after the meter is in SensingConfiguration.Meters, and the restart
      // notice waits for the reload to finish.
      await _ReloadPowerScannerDataAsync();
      await ShowDialogProvider.ShowInformationAsync("Restart Topas4Server for changes to take effect.", "");
    }
  }

  public async void DeleteCurrentOpticalConfiguration()
  {
    // AllInteractions is counted just to word the prompt; deletion by GUID happens only when the
    // user confirms.
    bool confirmed = await ShowDialogProvider.AskForConfirmationAsync("Do you want to delete current optical configuration?", $"This will delete {OpticalConfiguration.AllInteractions.Count()} interactions.");
    if (confirmed)
      ServicesProvider.OpticalConfigurationService.DeleteConfiguration(OpticalConfiguration.GUID);
  }

  public async void DeleteCurrentSeparationConfiguration()
  {
    bool deleteIt = await ShowDialogProvider.AskForConfirmationAsync("Do you want to delete current separation configuration?", "");
    if (deleteIt)
      ServicesProvider.SeparationConfigurationService.DeleteConfiguration(SeparationConfiguration.GUID);
  }

  /// <summary>
  /// Arguments that are not an OpticalDevice, including null, are ignored without any message.
  /// </summary>
  public async void DeleteOpticalDevice(Object? device)
  {
    if (device is OpticalDevice od)
    {
      await OpticalConfManipulator.DeleteOpticalDeviceAsync(od);
    }
  }

  public async void DeleteSeparationDevice(Object device)
  {
    // A null or wrongly typed argument fails this pattern, so nothing is deleted.
    if (device is SeparationDevice sd)
    {
      await SeparationConfManipulator.DeleteSeparationDeviceAsync(sd);
    }
  }

  public async Task<OpticalDevicesConfiguration?> LoadDeviceFromFile()
  {
    // Both the legacy and the current optical device extensions are accepted.
    string?[] exts = [GlobalStuff.LegacyOpticalDeviceConfigurationExtension,
       GlobalStuff.OpticalDeviceConfigurationExtension];

    string? fileText = await GlobalStuff.LoadTextFromFileAsync(
          GlobalStuff.OpticalDevicesConfigurationFilter,
          "N/A",
          exts);
    //If we refuse to loada file
    if (fileText == null)
      return null;

    // A non-null single device is wrapped in a one-device configuration, so callers get the same
    // return type from both paths.
    OpticalDevice? od = ServicesProvider.DeviceLotMaker.LotTheDevice(fileText);

    // When the text is not a single device, the whole text is parsed as a collection. That can
    // return null, and JSON or binder errors propagate to the caller.
    if (od != null)
    {
      OpticalDevicesConfiguration ndc = new()
      {
        Devices = [od]
      };
      return ndc;
    }
    else
    {
      // Try to deserialize that as an entire collection
      return JsonConvert.DeserializeObject<OpticalDevicesConfiguration?>(
              fileText,
              new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new DeviceTypesBinder() });
    }
  }

  public async Task<SeparationDevicesConfiguration?> LoadSeparationDeviceFromFileInAsync()
  { // Using the same text files, handled async way
    // The spread copies the extension collection into a fresh array.
    string?[] exts = [.. GlobalStuff.SeparationDeviceConfigurationExtensions];
    string? fileText = await GlobalStuff.LoadTextFromFileAsync(
      "SeparationDevice|*.separationDevice", "N/A", exts);

    //If we refused to loada file
    if (fileText == null)
      return null;

    // This follows the same order as the optical loader: single device first, then the whole
    // collection.
    SeparationDevice? sd = ServicesProvider.DeviceLotMaker.LotTheSeparationDevice(fileText);
    if (sd != null)
    {
      SeparationDevicesConfiguration ndc = new()
      {
        Devices = [sd]
      };
      return ndc;
    }
    else
    {
      // Try to deserialize that as an entire collection
      //We have the text from a file already
      SeparationDevicesConfiguration? sc = JsonConvert.DeserializeObject<SeparationDevicesConfiguration?>(
        fileText,
        new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new DeviceTypesBinder() }
        );
      return sc;
    }
  }

  /// <summary>
  /// With TypeNameHandling.Auto the file can name concrete types through `$type`, and this binder
  /// decides which of them may be created.
  /// </summary>
  internal sealed class DeviceTypesBinder : ISerializationBinder
  {
    private readonly DefaultSerializationBinder _inner = new();

    public Type BindToType(string? assemblyName, string typeName)
    {
      // Resolution is delegated to Newtonsoft's default binder, and any failure it raises
      // propagates unchanged.
      Type t = _inner.BindToType(assemblyName, typeName);
      // A type is accepted only if it lives in one of the assemblies of these four device or
      // configuration types; a `$type` naming a framework type, for example, throws below.
      if (t.Assembly == typeof(OpticalDevice).Assembly || t.Assembly == typeof(SeparationDevice).Assembly
          || t.Assembly == typeof(OpticalDevicesConfiguration).Assembly || t.Assembly == typeof(SeparationDevicesConfiguration).Assembly)
        return t;
      throw new JsonSerializationException($"Type '{typeName}' is not allowed in device files.");
    }

    /// <summary>
    /// Writing is unrestricted: type names are produced exactly as the default binder would produce
    /// them.
    /// </summary>
    public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
      => _inner.BindToName(serializedType, out assemblyName, out typeName);
  }

}
