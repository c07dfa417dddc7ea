/*
 * Holds the active optical, separation and sensing configurations for editing, tracks whether each
 * was edited, and changes the pump wavelength of an interaction. Setting a new non-null
 * configuration disposes the subscriptions made for the previous one. It then gives the new one a
 * motor-name lookup and subscribes to its Changed event so any edit raises the matching
 * modification flag; the optical and separation setters also rerun a sanity check. Uploading the
 * separation configuration serializes it to JSON and overwrites the service's active
 * configuration, restoring the flag on failure. The image list is fetched from the separation
 * service and rebuilt on the UI context, after which separation sanity is rechecked against it.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using MoreLinq;
using Newtonsoft.Json;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace Garlic
{
  [DependencyObjectInstanceAspect]
  public partial class EditorViewModel : INotifyable, INotifyPropertyChanged, IEditorViewModel, IDisposable
  {
    private OutputData _OpticalOutput;
    private readonly List<IDisposable> StuffToDispose;
    /// <summary>
    /// Subscriptions made for the current optical configuration; all are disposed and the list
    /// cleared when a different non-null configuration is set.
    /// </summary>
    private readonly List<IDisposable> StuffToDisposePerOpticalConfiguration;
    private OpticalDevicesConfiguration _OpticalDevicesConfiguration;
    /// <summary>
    /// Same role as the optical list, for the separation configuration.
    /// </summary>
    private List<IDisposable> StuffToDisposePerSeparationConfiguration;
    private SeparationDevicesConfiguration _SeparationDevicesConfiguration;
    private bool _SensingConfigHasModifications;
    /// <summary>
    /// Same role as the optical list, for the sensing configuration.
    /// </summary>
    private List<IDisposable> StuffToDisposePerSensingConfiguration;
    private SensingConfiguration _SensingConfig;
    private bool _SeparationConfigHasModifications;
    private bool _OpticalConfigHasModifications;
    private readonly CancellationTokenSource _Cts;
    private string LastHashForOpticalConfiguration;
    /// <summary>
    /// Set from the value OverwriteActiveConfiguration returns on a successful separation upload; a
    /// failed upload leaves it unchanged.
    /// </summary>
    private string LastHashForSeparationConfiguration;
    private string LastHashForSensingConfiguration;
    private List<SimpleConfigurationInfo> _AvailableOpticalConfigurations = new List<SimpleConfigurationInfo>();
    private List<SimpleConfigurationInfo> _AvailableSeparationConfigurations = new List<SimpleConfigurationInfo>();
    private string _InterestingMotorParameters;
    private bool disposedValue;
    /// <summary>
    /// Held while AvailableImagesOnServerData is cleared and refilled, so two reloads cannot
    /// interleave their adds.
    /// </summary>
    private readonly object _UpdateImagesLock;
    private readonly SynchronizationContext _UiContext;
    /// <summary>
    /// Starts as a fresh result object, so bindings see a non-null value before the first check
    /// runs.
    /// </summary>
    private SanityCheckResultClass _OpticalConfigurationSanity = new SanityCheckResultClass();
    private SanityCheckResultClass _SeparationConfigurationSanity = new SanityCheckResultClass();

    /// <summary>
    /// Period of the rounds that upload edits and load the server's changes.
    /// </summary>
    private const int SyncPeriodMilliseconds = 1000;

    #region "Interaction changing methods"
    /// <summary>
    /// Moves every input point to the new pump wavelength. With keepInputStable each point keeps
    /// its Input and gets a recomputed Output; otherwise it keeps its Output and gets a recomputed
    /// Input. Only when Input is kept are the motor, device-output and parametric curves remapped.
    /// A DFM relationship throws on the first point before any point is changed; an interaction
    /// with no input points is left as is.
    /// </summary>
    public void ChangePumpWavelength(Interaction interaction, double newPump, InteractionTypeEnum relationship, bool keepInputStable)
    {
      // The copy must be taken before the loop below changes the points in place, because curve
      // remapping needs the old input-to-output relation.
      Interaction deepCopy = interaction.DeepCloneUsingJsonSerialization();
      foreach (CurvePoint point in interaction.InputPoints)
      {
        if (keepInputStable)
        {
          ModifyPointKeepInputWavelength(relationship, newPump, point);
        }
        else
        {
          ModifyPointKeepOutputWavelength(relationship, newPump, point);
        }
      }

      //remap output wavelength to keep the motor positions stable?
      if (keepInputStable)
      {
        // All three curve kinds go through the same generic helper, so they are remapped
        // identically.
        foreach (MotorPositionCurve curve in interaction.MotorPositionCurves)
        {
          RemapSingleCurvePoints(interaction, deepCopy, curve);
        }
        foreach (DeviceOutputCurve deviceOutputCurve in interaction.OtherDevicesOutputCurves)
        {
          RemapSingleCurvePoints(interaction, deepCopy, deviceOutputCurve);
        }
        foreach (ParametricMotorPositionCurve parametricMotorPositionCurve in interaction.ParametricMotorPositionCurves)
        {
          RemapSingleCurvePoints(interaction, deepCopy, parametricMotorPositionCurve);
        }
      }
    }

    /// <summary>
    /// Rewrites each curve point's Input in place. It passes the value through the old interaction
    /// and then the new one, and snaps the curve's lowest and highest Input onto the spectrum ends
    /// when they are close. A curve with no points is skipped. If the interaction has no input
    /// points, First throws.
    /// </summary>
    private static void RemapSingleCurvePoints<T>(Interaction interaction, Interaction deepCopy, CalibrationPositionCurveBase<T> curve) where T : CurvePoint
    {
      if (curve.Points.Any())
      {
        foreach (T point in curve.Points)
        {
          point.Input = RemapMotorCurveWavelength(interaction, deepCopy, point);
        }

        // if the curve starts within some tolerance of the end of the spectrum, remap that point to exactly the end of the spectrum
        if (CompareWlsAlmostSame(curve.Points.MinBy(d => d.Input).First().Input, interaction.InputPoints.MinBy(d => d.Output).First().Output))
        {
          // MinBy here returns every tie, and First picks one of them; only that one point is
          // moved to the spectrum end.
          curve.Points.MinBy(d => d.Input).First().Input = interaction.InputPoints.MinBy(d => d.Output).First().Output;
        }
        // if the curve ends within some tolerance of the end of the spectrum, remap that point to exactly the end of the spectrum
        if (CompareWlsAlmostSame(curve.Points.MaxBy(d => d.Input).First().Input, interaction.InputPoints.MaxBy(d => d.Output).First().Output))
        {
          curve.Points.MaxBy(d => d.Input).First().Input = interaction.InputPoints.MaxBy(d => d.Output).First().Output;
        }
      }
    }
    /// <summary>
    /// Tolerance is 0.02 in the units of the wavelengths compared: 800.01 against 800.0 differs by
    /// 0.01 and counts as the same, while 800.03 does not.
    /// </summary>
    private static bool CompareWlsAlmostSame(double x, double y)
    {
      return Math.Abs(x - y) < 0.02;
    }

    /// <summary>
    /// Reads the point's value against the old interaction's input points, then reads the result
    /// against the new interaction's input points. A curve point therefore stays with the same
    /// input wavelength after the pump changes.
    /// </summary>
    private static double RemapMotorCurveWavelength(Interaction newInteraction, Interaction oldInteraction, CurvePoint point)
    {
      // for each input point calculate output point
      double sum = CurvePointHelpers.CalculateWavelengthAtSpecificOutput(point.Input,
        oldInteraction.InputPoints); //new sum will keep input at point
      return CurvePointHelpers.CalculateOutputAtSpecificWavelength(sum, newInteraction.InputPoints);
    }

    /// <summary>
    /// The point's Input is kept and only Output is rewritten from the pump and that Input.
    /// </summary>
    private static void ModifyPointKeepInputWavelength(InteractionTypeEnum relationship, double pumpWavelength, CurvePoint point)
    {
      if (relationship == InteractionTypeEnum.DFM)
      {
        throw new ArgumentException("DFM is not supported");
      }

      double WavelengthFromPumpAndOutput = Interaction.GetDefaultOutputWavelength(pumpWavelength, point.Input, relationship);
      point.Output = WavelengthFromPumpAndOutput;
    }

    private static void ModifyPointKeepOutputWavelength(InteractionTypeEnum relationship, double pumpWavelength, CurvePoint point)
    {
      //new pump wl will stay the same
      //the input point is modified
      //the output point is fixed
      if (relationship == InteractionTypeEnum.DFM)
      {
        throw new ArgumentException("DFM is not supported");
      }

      double WavelengthFromPumpAndOutput = Interaction.GetDefaultIntputWavelength(pumpWavelength, point.Output, relationship);
      point.Input = WavelengthFromPumpAndOutput;
    }
    #endregion

    /// <summary>
    /// The Obsolete marker makes every call site compile with a warning; the body does nothing.
    /// </summary>
    [Obsolete("not really obsolete, logging only")]
    public void UpdateSeparationCalibration()
    {
    }

    /// <summary>
    /// Returns true after the service accepts the JSON and false if the service call throws; the
    /// failure is written to Trace.
    /// </summary>
    private async Task<bool> UploadSeparationsDevicesAsync()
    {
      // The ConfigureAwait(false) continuation lets the serialization and blocking service call
      // run off the caller's synchronization context.
      await Task.Delay(1).ConfigureAwait(false);
      // Serialization sits outside the try, so an exception here reaches the caller instead of
      // producing false.
      string json = JsonConvert.SerializeObject(SeparationConfiguration);
      try
      {
        // The flag is cleared before the upload, so an edit that arrives during the upload sets it
        // again and is not lost.
        SeparationConfigHasModifications = false;
        LastHashForSeparationConfiguration =
          ServicesProvider.SeparationConfigurationService.OverwriteActiveConfiguration(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        // only after succesful upload can we update the local models
        UpdateSeparationCalibration();
        return true;
      }
      catch
      {
        // Setting the flag back marks the configuration as still unsent, so a later upload can try
        // again.
        SeparationConfigHasModifications = true;
        Trace.WriteLine("Failed uploading separation devices");
        return false;
      }
    }

    /// <summary>
    /// Only the access-level token is handled; any other token is ignored.
    /// </summary>
    [IgnoreTelemetry]
    public void Notify(string token, object sender, NotificationEventArgs e)
    {
      if (token == MessageBusTokens.AccessLevelChanged)
      {
        // CanUserEdit is computed on each read, so this event is what makes bindings read it
        // again.
        OnPropertyChanged(nameof(CanUserEdit));
      }
    }
    // This boilerplate is supposed to be auto-embedded into every class by OnPropertyChangedAspect. Use attribute PostSharp.Patterns.Model.NotifyPropertyChangedAttribute.
    // However, it seems that is not the case and OnPropertyChangedAspect was not applied to this class.
    // Maybe because the AOP for the DLL wasn't run or maybe it was run but it has been done incorrectly. Postsharp is a mystery and it is difficult to deal with.
    // Theory: OnPropertyChanged is executed at the time when there are no event handlers subscribed to it. As the debugger starts rendering the user interface
    // information about attribute changes is lost.
    // Solution: hard-code the OnPropertyChanged so that the event invocation call cannot be removed.
    #region OnPropertyChangedAspect
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    [ModifyTelemetry]
    private void ModifyTelemetryData(EventTelemetry data)
    {
      // Attaches the device serial number and model to each telemetry event this view model sends.
      data.Properties.Add("SN", ServicesProvider.SerialNumber);
      data.Properties.Add("Model", ServicesProvider.DeviceModel);
    }
    public string SerialNumber => ServicesProvider.SerialNumber;

    public string DeviceModel => ServicesProvider.DeviceModel;

    public bool CanUserEdit => GlobalStuff.Default.AccessLevel >= GlobalStuff.AdvancedUserLevel;

    [RetargetTelemetry(typeof(ApplicationInsightsHelper.PropertyChangedAspect))]
    public OutputData OpticalOutput
    {
      get { return _OpticalOutput; }
      private set
      {
        // Static Equals handles null on either side, so setting null twice raises nothing.
        if (Equals(_OpticalOutput, value)) return;
        _OpticalOutput = value;
        OnPropertyChanged();
      }
    }

    public ServicesProvider ServicesProvider { get; }
    public IShowDialog ShowDialogProvider { get; }

    private OpticalConfigurationManipulator OpticalConfManipulator { get; }
    private SeparationConfigurationManipulator SeparationConfManipulator { get; }
    /// <summary>
    /// without any side effects
    /// </summary>
    private OpticalDevicesConfiguration _OpticalConfiguration
    {
      get { return _OpticalDevicesConfiguration; }
      set
      {
        if (Equals(_OpticalDevicesConfiguration, value)) return;
        _OpticalDevicesConfiguration = value;
        OnPropertyChanged(nameof(OpticalConfiguration));
        OnPropertyChanged(nameof(OpticalConfgurationPseudoCollection));
        OnPropertyChanged(nameof(ActiveOpticalConfigurationGUID));
        OnPropertyChanged(nameof(_OpticalConfiguration));
      }
    }
    /// <summary>
    /// Setting null, or a value equal to the current one, changes nothing. Null still raises the
    /// GUID and configuration change events.
    /// </summary>
    public OpticalDevicesConfiguration OpticalConfiguration
    {
      get { return _OpticalConfiguration; }

      private set
      {
        if (Equals(OpticalConfiguration, value)) return;

        if (value != null && !ReferenceEquals(_OpticalConfiguration, value))
        {
          foreach (IDisposable aux in StuffToDisposePerOpticalConfiguration)
          {
            aux.Dispose();
          }
          StuffToDisposePerOpticalConfiguration.Clear();
          _OpticalConfiguration = value;
          // A motor index resolves to the title of the matching motor in AllMotorsVM, or "Unknown
          // name" when no motor matches or the title is null.
          _OpticalDevicesConfiguration.GetMotorNameFunc = allOpticalNdx => AllMotorsVM.Motors.FirstOrDefault(x => x.Motor.Index == allOpticalNdx)?.Motor?.Title ?? "Unknown name";
          // The subscription is stored so the next configuration swap disposes it; until then any
          // Changed event marks the optical configuration as modified.
          StuffToDisposePerOpticalConfiguration.Add(_OpticalDevicesConfiguration.Changed.Subscribe<OpticalDevicesConfiguration>(x => OpticalConfigHasModifications = true));

          OnPropertyChanged(nameof(OpticalConfgurationPseudoCollection));

          // Other listeners on the message bus learn that new optical devices were loaded;
          // separation and sensing swaps send no such message.
          SimpleMvvmToolkit.MessageBus.Default.Notify(MessageBusTokens.OpticalDevicesLoaded, this, new NotificationEventArgs());
          // Sanity is checked against the motor indices known at this moment.
          CheckOpticalConfigurationSanity();
        }
        OnPropertyChanged(nameof(ActiveOpticalConfigurationGUID));
        OnPropertyChanged(nameof(OpticalConfiguration));
      }
    }

    /// <summary>
    /// A one-element list built fresh on each read, so a collection-bound control can show the
    /// single configuration; with no configuration loaded it holds one null element.
    /// </summary>
    public List<OpticalDevicesConfiguration> OpticalConfgurationPseudoCollection => new List<OpticalDevicesConfiguration> { OpticalConfiguration };
    public List<SeparationDevicesConfiguration> SeparationConfgurationPseudoCollection => new List<SeparationDevicesConfiguration> { SeparationConfiguration };
    /// <summary>
    /// without any side effects
    /// </summary>
    private SeparationDevicesConfiguration _SeparationConfiguration
    {
      get { return _SeparationDevicesConfiguration; }
      set
      {
        if (Equals(_SeparationDevicesConfiguration, value)) return;
        _SeparationDevicesConfiguration = value;
        OnPropertyChanged(nameof(SeparationConfiguration));
        OnPropertyChanged(nameof(SeparationConfgurationPseudoCollection));
        OnPropertyChanged(nameof(ActiveSeparationConfigurationGUID));
        OnPropertyChanged(nameof(_SeparationConfiguration));
      }
    }
    /// <summary>
    /// Follows the optical setter's pattern, without the message-bus notification.
    /// </summary>
    public SeparationDevicesConfiguration SeparationConfiguration
    {
      get { return _SeparationConfiguration; }

      private set
      {
        if (Equals(SeparationConfiguration, value)) return;

        if (value != null && !ReferenceEquals(_SeparationConfiguration, value))
        {
          foreach (IDisposable aux in StuffToDisposePerSeparationConfiguration)
          {
            aux.Dispose();
          }
          StuffToDisposePerSeparationConfiguration.Clear();

          _SeparationConfiguration = value;
          _SeparationDevicesConfiguration.GetMotorNameFunc = allOpticalNdx => AllMotorsVM.Motors.FirstOrDefault(x => x.Motor.Index == allOpticalNdx)?.Motor?.Title ?? "Unknown name";
          StuffToDisposePerSeparationConfiguration.Add(_SeparationConfiguration.Changed.Subscribe<SeparationDevicesConfiguration>(x => SeparationConfigHasModifications = true));

          OnPropertyChanged(nameof(SeparationConfgurationPseudoCollection));
          CheckSeparationConfigurationSanity();
        }
        OnPropertyChanged(nameof(ActiveSeparationConfigurationGUID));
        OnPropertyChanged(nameof(SeparationConfiguration));
      }
    }

    public bool SensingConfigHasModifications
    {
      get => _SensingConfigHasModifications;

      private set
      {
        if (_SensingConfigHasModifications == value) return;
        _SensingConfigHasModifications = value;
        OnPropertyChanged();
      }
    }
    /// <summary>
    /// without any side effects
    /// </summary>
    private SensingConfiguration _SensingConfiguration
    {
      get { return _SensingConfig; }
      set
      {
        if (Equals(_SensingConfig, value)) return;
        this._SensingConfig = value;
        OnPropertyChanged(nameof(SensingConfiguration));
        OnPropertyChanged(nameof(_SensingConfiguration));
      }
    }
    /// <summary>
    /// Follows the optical setter's pattern, but runs no sanity check and raises only its own
    /// change event.
    /// </summary>
    public SensingConfiguration SensingConfiguration
    {
      get => _SensingConfiguration;

      private set
      {
        if (Equals(SensingConfiguration, value)) return;

        if (value != null && !ReferenceEquals(_SensingConfiguration, value))
        {
          foreach (IDisposable aux in StuffToDisposePerSensingConfiguration)
          {
            aux.Dispose();
          }
          StuffToDisposePerSensingConfiguration.Clear();

          _SensingConfiguration = value;
          _SensingConfiguration.GetMotorNameFunc = allOpticalNdx => AllMotorsVM.Motors.FirstOrDefault(x => x.Motor.Index == allOpticalNdx)?.Motor?.Title ?? "Unknown name";
          StuffToDisposePerSensingConfiguration.Add(_SensingConfiguration.Changed.Subscribe<SensingConfiguration>(x => SensingConfigHasModifications = true));
        }
        OnPropertyChanged();
      }
    }

    public FullyObservableCollection<MessageData> AvailableImagesOnServerData { get; }
    public IAllMotorsViewModel AllMotorsVM { get; }
    public IOutputControlViewModel OutputControlVM { get; }
    public LaserControlViewModel LaserControlVM { get; }

    /// <summary>
    /// Wraps the index lookup as a delegate; an index with no matching motor yields null.
    /// </summary>
    public Func<int, IMotorClientViewModel> GetMotorClientViewModel => x => _GetMotorClientViewModel(x);

    [IgnoreTelemetry]
    public IMotorClientViewModel _GetMotorClientViewModel(int index)
    {
      return AllMotorsVM.Motors.FirstOrDefault(x => x.Motor.Index == index);
    }
    /// <summary>
    /// Only defined outputs are forwarded, so an undefined output leaves the last defined one in
    /// OpticalOutput.
    /// </summary>
    private void OutputControlVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(OutputControlVM.OpticalOutput))
      {
        if (!OutputControlVM.OpticalOutput.IsUndefined)
        {
          OpticalOutput = this.OutputControlVM.OpticalOutput;
        }
      }
    }

    public bool SeparationConfigHasModifications
    {
      get { return _SeparationConfigHasModifications; }
      private set
      {
        if (_SeparationConfigHasModifications == value) return;
        _SeparationConfigHasModifications = value;
        OnPropertyChanged();
      }
    }

    public bool OpticalConfigHasModifications
    {
      get { return _OpticalConfigHasModifications; }
      private set
      {
        if (_OpticalConfigHasModifications == value) return;
        _OpticalConfigHasModifications = value;
        OnPropertyChanged();
      }
    }
    /// <summary>
    /// interface Identifiable requirement
    /// </summary>
    public string ActiveOpticalConfigurationGUID
    {
      // Reads the current configuration's GUID, so a configuration must already be loaded.
      get { return GetOpticalConfigurationGuid(); }
      set { SetActiveOpticalConfigurationGuid(value); }
    }

    /// <summary>
    /// interface Identifiable requirement
    /// </summary>
    public string ActiveSeparationConfigurationGUID
    {
      get { return GetSeparationConfigurationGuid(); }
      set { SetActiveSeparationConfigurationGuid(value); }
    }

    /// <summary>
    /// List equality is by reference, so assigning a new list with the same items still raises a
    /// change event.
    /// </summary>
    public List<SimpleConfigurationInfo> AvailableOpticalConfigurations
    {
      get { return _AvailableOpticalConfigurations; }
      private set
      {
        if (Equals(AvailableOpticalConfigurations, value)) return;
        _AvailableOpticalConfigurations = value;
        OnPropertyChanged();
      }
    }

    public List<SimpleConfigurationInfo> AvailableSeparationConfigurations
    {
      get { return _AvailableSeparationConfigurations; }
      private set
      {
        if (Equals(AvailableSeparationConfigurations, value)) return;
        _AvailableSeparationConfigurations = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// interface Identifiable requirement
    /// </summary>
    public string ID
    {
      get { return GetIdentifier(); }
      set { SetIdentifier(value); }
    }

    /// <summary>
    /// Runs the non-user reload, so a failure on connect is only logged and shows no dialog.
    /// </summary>
    private void OnDeviceConnected(string serialNumber)
    {
      ReloadAvailableImagesNonUserInitiated();
    }

    /// <summary>
    /// Names of the images stored on the device, for the messengers' image choice.
    /// </summary>
    public List<string> AvailableImages => AvailableImagesOnServerData.Select(d => d.Image).ToList();

    /// <summary>
    /// Reloads the device's image list; a failure is only logged.
    /// </summary>
    public void ReloadAvailableImagesNonUserInitiated()
    {
      try
      {
        ReloadAvailableImages();
      }
      catch (Exception ex)
      {
        exceptionLogger.logException(ex);
      }
    }

    /// <summary>
    /// Being async void, callers cannot await it; a failure is logged and shown instead of
    /// propagating.
    /// </summary>
    public async void ReloadAvailableImagesFromServer()
    {
      try
      {
        ReloadAvailableImages();
      }
      catch (Exception ex)
      {
        await LogAndShowExceptionAsync(ex);
      }
    }

    /// <summary>
    /// The service call runs on the caller's thread; only the collection rebuild and notifications
    /// are posted to the UI context.
    /// </summary>
    private void ReloadAvailableImages()
    {
      List<string> images = ServicesProvider.SeparationConfigurationService.GetAvailableImages();
      RunOnUiContext(() =>
      {
        lock (_UpdateImagesLock)
        {
          AvailableImagesOnServerData.Clear();
          foreach (string image in images)
          {
            AvailableImagesOnServerData.Add(new MessageData { Image = image, Text = image });
          }
        }
        OnPropertyChanged(nameof(AvailableImages));
        // Separation sanity is judged against the image names, so it has to be rechecked after the
        // list changes.
        CheckSeparationConfigurationSanity();
      });
    }

    /// <summary>
    /// Result of the last sanity check of the optical configuration.
    /// </summary>
    public SanityCheckResultClass OpticalConfigurationSanity
    {
      get { return _OpticalConfigurationSanity; }
      private set
      {
        if (Equals(_OpticalConfigurationSanity, value)) return;
        _OpticalConfigurationSanity = value;
        OnPropertyChanged();
      }
    }

    public SanityCheckResultClass SeparationConfigurationSanity
    {
      get { return _SeparationConfigurationSanity; }
      private set
      {
        if (Equals(_SeparationConfigurationSanity, value)) return;
        _SeparationConfigurationSanity = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Motors are checked only once the device's motors are known.
    /// </summary>
    public void CheckOpticalConfigurationSanity()
    {
      // Passes the index of each motor AllMotorsVM currently lists.
      OpticalConfigurationSanity = OpticalConfManipulator.CheckSanity(AllMotorsVM.Motors.Select(d => d.Motor.Index));
    }

    public void CheckSeparationConfigurationSanity()
    {
      // Checks against the image names as listed at this moment.
      SeparationConfigurationSanity = SeparationConfManipulator.CheckSanity(AvailableImages);
    }
  }
}
