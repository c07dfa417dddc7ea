/*
 * Supplies the view model's change-notification plumbing and the accessor methods its other parts
 * use. INotifyChildPropertyChanged and IQueryInterface are answered by forwarding to
 * notifyPropertyChangedAspect. Thirteen command properties and RestClient read their fields
 * directly but write through that aspect's OnFieldSet with a location binding. Each command also
 * has an Initialize method that hands the field's current value to its PostSharp command
 * attribute. Simple Get and Set methods expose the private properties, and the PropertyChanged
 * handler list is maintained with a lock-free compare-and-exchange loop.
 */
using System.ComponentModel;

namespace QuadrantsBeamPositioning.Beam
{
    public partial class DualBeamViewModel :
        QuadrantsBeamPositioning.Positioning.Models.IBeamPositionerInjection,
        QuadrantsBeamPositioning.Calibration.IOffsetCalibrationCalculatorInputs,
        BeamPositioning.Models.IBeamStabilization,
        System.IDisposable,
        System.ComponentModel.INotifyPropertyChanged,
        PostSharp.Patterns.Model.INotifyChildPropertyChanged,
        PostSharp.Patterns.DynamicAdvising.IQueryInterface
    {
        /// <summary>
        /// Subscriptions are stored on the notify-property-changed aspect, not on this object.
        /// Listeners therefore receive child changes only through that aspect.
        /// </summary>
        event System.EventHandler<PostSharp.Patterns.Model.ChildPropertyChangedEventArgs> PostSharp.Patterns.Model.INotifyChildPropertyChanged.ChildPropertyChanging
        {
            // The cast runs on every subscribe; if notifyPropertyChangedAspect is still null then,
            // the cast yields null and the += throws NullReferenceException.
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add
            {
                ((PostSharp.Patterns.Model.INotifyChildPropertyChanged)this.notifyPropertyChangedAspect).ChildPropertyChanging += value;
            }
            // If the aspect does not implement INotifyChildPropertyChanged, both accessors throw
            // InvalidCastException instead of ignoring the handler.
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove
            {
                ((PostSharp.Patterns.Model.INotifyChildPropertyChanged)this.notifyPropertyChangedAspect).ChildPropertyChanging -= value;
            }
        }

        /// <summary>
        /// Add and remove both go to the same aspect instance, so an unsubscribe reaches the
        /// subscription it is meant to undo.
        /// </summary>
        event System.EventHandler<PostSharp.Patterns.Model.ChildPropertyChangedEventArgs> PostSharp.Patterns.Model.INotifyChildPropertyChanged.ChildPropertyChanged
        {
            // Forwards exactly as ChildPropertyChanging does, so the same null and cast rules
            // apply.
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add
            {
                ((PostSharp.Patterns.Model.INotifyChildPropertyChanged)this.notifyPropertyChangedAspect).ChildPropertyChanged += value;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove
            {
                ((PostSharp.Patterns.Model.INotifyChildPropertyChanged)this.notifyPropertyChangedAspect).ChildPropertyChanged -= value;
            }
        }

        /// <summary>
        /// Interface queries are answered by the aspect, so the aspect decides which interfaces
        /// this view model reports.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        T PostSharp.Patterns.DynamicAdvising.IQueryInterface.QueryInterface<T>()
        {
            // Every query, whatever T is, goes to the aspect, and its answer is returned
            // unchanged.
            return ((PostSharp.Patterns.DynamicAdvising.IQueryInterface)this.notifyPropertyChangedAspect).QueryInterface<T>();
        }

        /// <summary>
        /// This binds the open-settings command aspect to the command01 field and its declared
        /// location. The aspect can then create the command when the property is initialized. The
        /// current field value is passed in as the starting state.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand01()
        {
            // The attribute is fetched from the AspectBindings class, not stored on this object,
            // so every DualBeamViewModel uses whatever that member returns.
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.OpenSettingsCommandAspect;
            // The arguments carry this instance and the field value read directly, bypassing the
            // Command01 getter; Location is then attached through the LocationLevelAdviceArgs view
            // of the same object, so OnPropertyInitialized sees it.
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command01);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.OpenSettingsCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        /// <summary>
        /// This accessor and the others like it read through the wrapping properties, not the
        /// fields, so reads and writes pass through the same path as the notification aspect.
        /// </summary>
        private System.Windows.Input.ICommand GetCommand01()
        {
            return this.Command01;
        }

        /// <summary>
        /// Writes go through Command01's setter, which raises change notification. Assigning
        /// command01 directly would skip that notification.
        /// </summary>
        private void SetCommand01(System.Windows.Input.ICommand value)
        {
            this.Command01 = value;
        }

        /// <summary>
        /// Follows the same steps as InitializeCommand01, with ClearErrorsCommandAspect and
        /// ClearErrorsCommandLocation.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand02()
        {
            // This command's initialization reads the clearErrorsCommand field, which is the same
            // field that Command02 reads and writes.
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.ClearErrorsCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.clearErrorsCommand);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.ClearErrorsCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand02()
        {
            return this.Command02;
        }

        /// <summary>
        /// Goes through Command02's setter, and so through SecondCommandBinding.
        /// </summary>
        private void SetCommand02(System.Windows.Input.ICommand value)
        {
            this.Command02 = value;
        }

        /// <summary>
        /// Gives StartOptimizeOnceCommandAspect the current value of command03, with
        /// StartOptimizeOnceCommandLocation as its location.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand03()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StartOptimizeOnceCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command03);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StartOptimizeOnceCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        /// <summary>
        /// Reads command03 through Command03, whose getter returns the field as is.
        /// </summary>
        private System.Windows.Input.ICommand GetCommand03()
        {
            return this.Command03;
        }

        private void SetCommand03(System.Windows.Input.ICommand value)
        {
            this.Command03 = value;
        }

        /// <summary>
        /// Same pattern for StopOptimizeOnceCommandAspect; only command04 is read, so the other
        /// command fields are untouched.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand04()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StopOptimizeOnceCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command04);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StopOptimizeOnceCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand04()
        {
            return this.Command04;
        }

        private void SetCommand04(System.Windows.Input.ICommand value)
        {
            this.Command04 = value;
        }

        /// <summary>
        /// OptimizeTriggerDelayCommandAspect receives the value of command05; if that field is
        /// still null, the aspect starts from null.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand05()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.OptimizeTriggerDelayCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command05);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.OptimizeTriggerDelayCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand05()
        {
            return this.Command05;
        }

        private void SetCommand05(System.Windows.Input.ICommand value)
        {
            this.Command05 = value;
        }

        /// <summary>
        /// StopOptimizeTriggerDelayCommandAspect is paired with command06 and its own location.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand06()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StopOptimizeTriggerDelayCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command06);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.StopOptimizeTriggerDelayCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand06()
        {
            return this.Command06;
        }

        private void SetCommand06(System.Windows.Input.ICommand value)
        {
            this.Command06 = value;
        }

        /// <summary>
        /// MoveSelectedStageVerticalCommandAspect is paired with command07.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand07()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MoveSelectedStageVerticalCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command07);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MoveSelectedStageVerticalCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand07()
        {
            return this.Command07;
        }

        private void SetCommand07(System.Windows.Input.ICommand value)
        {
            this.Command07 = value;
        }

        /// <summary>
        /// MoveSelectedStageHorizontalCommandAspect is paired with command08; its vertical
        /// counterpart uses command07, so the two are set up independently.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand08()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MoveSelectedStageHorizontalCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command08);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MoveSelectedStageHorizontalCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand08()
        {
            return this.Command08;
        }

        private void SetCommand08(System.Windows.Input.ICommand value)
        {
            this.Command08 = value;
        }

        /// <summary>
        /// SwitchSelectedStageCommandAspect is paired with command09.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand09()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.SwitchSelectedStageCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command09);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.SwitchSelectedStageCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand09()
        {
            return this.Command09;
        }

        private void SetCommand09(System.Windows.Input.ICommand value)
        {
            this.Command09 = value;
        }

        /// <summary>
        /// SetOffsetPositionsFromCurrentPositionCommandAspect is paired with command10 and its
        /// location.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand10()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.SetOffsetPositionsFromCurrentPositionCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command10);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.SetOffsetPositionsFromCurrentPositionCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand10()
        {
            return this.Command10;
        }

        private void SetCommand10(System.Windows.Input.ICommand value)
        {
            this.Command10 = value;
        }

        /// <summary>
        /// Pairs ClearOffsetPositionForCurrentWavelengthCommandAspect with its location.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand11()
        {
            // This initialization and Command11 both use
            // clearOffsetPositionForCurrentWavelengthCommand rather than a numbered field.
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.ClearOffsetPositionForCurrentWavelengthCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.clearOffsetPositionForCurrentWavelengthCommand);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.ClearOffsetPositionForCurrentWavelengthCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand11()
        {
            return this.Command11;
        }

        private void SetCommand11(System.Windows.Input.ICommand value)
        {
            this.Command11 = value;
        }

        /// <summary>
        /// MarkCurrentPositionAsDefaultCommandAspect is paired with command12.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand12()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MarkCurrentPositionAsDefaultCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command12);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.MarkCurrentPositionAsDefaultCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand12()
        {
            return this.Command12;
        }

        private void SetCommand12(System.Windows.Input.ICommand value)
        {
            this.Command12 = value;
        }

        /// <summary>
        /// GoToDefaultPositionCommandAspect is paired with command13, the last command set up here.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private void InitializeCommand13()
        {
            Utils.PostSharpCommandAttribute d = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.GoToDefaultPositionCommandAspect;
            PostSharp.Aspects.LocationInitializationArgs c = new PostSharp.Aspects.LocationInitializationArgs(this, this.command13);
            ((PostSharp.Aspects.Internals.LocationLevelAdviceArgs)c).Location = PostSharp.ImplementationDetails.AspectBindings.DualBeamViewModelAspects.GoToDefaultPositionCommandLocation;
            ((PostSharp.Patterns.Xaml.CommandAttribute)d).OnPropertyInitialized(c);
        }

        private System.Windows.Input.ICommand GetCommand13()
        {
            return this.Command13;
        }

        private void SetCommand13(System.Windows.Input.ICommand value)
        {
            this.Command13 = value;
        }

        /// <summary>
        /// Returns the box field through the RestClient getter, with no aspect call.
        /// </summary>
        private Utils.JsonRestClientHelperV2 GetRestClient()
        {
            return this.RestClient;
        }

        /// <summary>
        /// EthBoard only reads canHardwareBoard, so this is null until that field is set.
        /// </summary>
        private CanProviders.Topas4.EthBoardViaTopas4 GetEthBoard()
        {
            return this.EthBoard;
        }

        private EvmeVia.Abstractions.ILepreCanProvider GetLepreCanProvider()
        {
            return this.LepreCanProvider;
        }

        /// <summary>
        /// Returns quadrantBoard through ActiveQuadrantBoard, so a board assigned through that
        /// property is what callers get next.
        /// </summary>
        private QuadrantsBeamPositioning.Detectors.Quadrants.QuadrantBoard GetQuadrantBoard()
        {
            return this.ActiveQuadrantBoard;
        }

        /// <summary>
        /// Get and SetTopasLocator go through LeanLocator, which only wraps leanLocator, so setting
        /// the locator raises no change notification.
        /// </summary>
        private Garlic.LeanLocator GetTopasLocator()
        {
            return this.LeanLocator;
        }

        private void SetTopasLocator(Garlic.LeanLocator value)
        {
            this.LeanLocator = value;
        }

        /// <summary>
        /// The primary and secondary controllers are the beamController and secondBeamController
        /// fields; neither is taken from the BeamControllers list here.
        /// </summary>
        private QuadrantsBeamPositioning.Positioning.BeamController GetPrimaryController()
        {
            return this.BeamController;
        }

        private QuadrantsBeamPositioning.Positioning.BeamController GetSecondaryController()
        {
            return this.SecondBeamController;
        }

        /// <summary>
        /// The tag string is the beamName field, read through BeamName.
        /// </summary>
        private string GetTagString()
        {
            return this.BeamName;
        }

        /// <summary>
        /// The same list instance is returned, not a copy, so callers that change it change the
        /// view model's controller list.
        /// </summary>
        private System.Collections.Generic.List<QuadrantsBeamPositioning.Positioning.BeamController> GetControllers()
        {
            return this.BeamControllers;
        }

        /// <summary>
        /// Returns the stored object, not a copy, so edits to it change the view model's default
        /// positions.
        /// </summary>
        private BeamPositioning.Models.DoubleXYPositions GetPositions()
        {
            return this.DefaultPositionValue;
        }

        /// <summary>
        /// The positions object is replaced as a whole through DefaultPositionValue, so that property's
        /// notification runs on assignment.
        /// </summary>
        private void SetPositions(BeamPositioning.Models.DoubleXYPositions value)
        {
            this.DefaultPositionValue = value;
        }

        /// <summary>
        /// Reads activeController through ActiveController; SetActiveController below writes the
        /// same field.
        /// </summary>
        private QuadrantsBeamPositioning.Positioning.BeamController GetActiveController()
        {
            return this.ActiveController;
        }

        /// <summary>
        /// Setting the active controller goes through ActiveController, so anything bound to that
        /// property sees the change.
        /// </summary>
        private void SetActiveController(QuadrantsBeamPositioning.Positioning.BeamController value)
        {
            this.ActiveController = value;
        }

        /// <summary>
        /// StopSource and CancelSource are separate cancellation sources. Cancelling one does not
        /// cancel work that is tied to the other.
        /// </summary>
        private System.Threading.CancellationTokenSource GetCancellationSource()
        {
            return this.StopSource;
        }

        /// <summary>
        /// Setting only swaps the reference; the previous source is neither cancelled nor disposed
        /// here, so work holding its token is not stopped by this call.
        /// </summary>
        private void SetCancellationSource(System.Threading.CancellationTokenSource value)
        {
            this.StopSource = value;
        }

        /// <summary>
        /// Stabilization cancellation uses CancelSource, which is independent of StopSource.
        /// </summary>
        private System.Threading.CancellationTokenSource GetStabilizationCancellation()
        {
            return this.CancelSource;
        }

        /// <summary>
        /// The same replacement rule as SetCancellationSource, applied to cancelSource.
        /// </summary>
        private void SetStabilizationCancellation(System.Threading.CancellationTokenSource value)
        {
            this.CancelSource = value;
        }

        /// <summary>
        /// The offset result lives in snapsBeforeOffsets, and SetOffsetResult replaces it as a
        /// whole.
        /// </summary>
        private QuadrantsBeamPositioning.Beam.Models.OffsetCalculatorResult GetOffsetResult()
        {
            return this.SnapsBeforeOffsets;
        }

        private void SetOffsetResult(QuadrantsBeamPositioning.Beam.Models.OffsetCalculatorResult value)
        {
            this.SnapsBeforeOffsets = value;
        }

        /// <summary>
        /// These accessors offer no matching setter for the calculator.
        /// </summary>
        private QuadrantsBeamPositioning.Calibration.IOffsetCalibrationCalculator GetOffsetCalculator()
        {
            return this.OffsetCalculator;
        }

        /// <summary>
        /// The calibration text is the offset curve name, stored in offsetCurveName.
        /// </summary>
        private string GetCalibrationText()
        {
            return this.OffsetCurveName;
        }

        private void SetCalibrationText(string value)
        {
            this.OffsetCurveName = value;
        }

        /// <summary>
        /// The tag text is the current ErrorMessage, and it is empty or null whenever that property
        /// is.
        /// </summary>
        private string GetTagText()
        {
            return this.ErrorMessage;
        }

        private string GetMotorBoardPassThroughUrl()
        {
            // Builds the address anew on each call from the services provider's IP address, port
            // and serial number and the GeneralInformation path, then appends the
            // MotorBoardPassTrough segment to the returned string; nothing is cached.
            return Mint.Services.MintServicesPaths.ServiceAddress($"{Topas.ServicesProvider.IpAddress}",
                       Topas.ServicesProvider.MintServicesPort, Topas.ServicesProvider.SerialNumber,
                       Mint.Services.MintServicesPaths.GeneralInformation) + "/MotorBoardPassTrough";
        }

        private QuadrantsBeamPositioning.Beam.Models.IBeamViewModelInjection GetViewModelInjection()
        {
            return this.ViewModelInjection;
        }

        private Serilog.ILogger GetLogger()
        {
            return this.Logger2;
        }

        private string GetLogsFolder()
        {
            return this.SylosLogsFolder;
        }

        private string GetDescription()
        {
            // Null and empty names both take the shorter form. For example, BeamId 2 with Name
            // "Signal" gives "Beam2 Signal positioning", and with no name it gives "Beam2
            // positioning".
            if (!string.IsNullOrEmpty(Name))
            {
                return $"Beam{BeamId} {Name} positioning";
            }
            return $"Beam{BeamId} positioning";
        }

        private void AddPropertyChangedHandler(System.ComponentModel.PropertyChangedEventHandler value)
        {
            // Handlers are added without a lock. If another thread swaps the field between the
            // read and the exchange, the exchange fails and the loop retries with the newer list,
            // so neither subscriber is lost.
            System.ComponentModel.PropertyChangedEventHandler c = this.propertyChangedHandler;
            // d keeps the list that each attempt was built from, and the exchange checks the field
            // against it.
            System.ComponentModel.PropertyChangedEventHandler d;
            do
            {
                d = c;
                // Combining with a null d returns value itself, so the first subscriber becomes
                // the whole list; adding the same handler twice puts it in twice, and it then runs
                // twice per change.
                System.ComponentModel.PropertyChangedEventHandler e = (PropertyChangedEventHandler)System.Delegate.Combine(d, value);
                // The exchange succeeds only while the field still holds d. It returns what was
                // actually there, and the loop compares that by reference against d to decide
                // whether to retry.
                c = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedHandler, e, d);
            }
            while ((object)c != (object)d);
        }

        private void RemovePropertyChangedHandler(System.ComponentModel.PropertyChangedEventHandler value)
        {
            // This uses the same compare-and-retry pattern as adding, so a concurrent add or
            // remove is not overwritten.
            PropertyChangedEventHandler c = this.propertyChangedHandler;
            PropertyChangedEventHandler d;
            do
            {
                d = c;
                // Delegate.Remove takes out only the last matching entry. Removing a handler that
                // was never added leaves the list unchanged. Removing the only handler leaves the
                // field null.
                PropertyChangedEventHandler e = (PropertyChangedEventHandler)System.Delegate.Remove(d, value);
                c = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedHandler, e, d);
            }
            while ((object)c != (object)d);
        }

        /// <summary>
        /// The cast throws if the stored delegate is not a PropertyChangedEventHandler, so only
        /// delegates of that type may be passed in.
        /// </summary>
        private void InvokePropertyChangedHandler(System.Delegate handler, object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ((PropertyChangedEventHandler)handler)(sender, e);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command01
        {
            // The getter reads command01 with no aspect call, so reading raises nothing.
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command01;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                // The value is not stored here. The aspect's OnFieldSet writes the field through
                // the binding and decides whether to raise PropertyChanged. Each command property
                // has its own binding singleton and declaration identifier, and they must stay
                // paired with their field.
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.FirstCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246590L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command02
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.clearErrorsCommand;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                // This setter writes clearErrorsCommand through the second binding, so the
                // binding, not the property name, determines which field changes.
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.SecondCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246589L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command03
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command03;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                // Like every command setter, this passes the new value to OnFieldSet unchanged; no
                // null or equality check happens before the aspect sees it.
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.ThirdCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246588L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command04
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command04;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.FourthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246587L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command05
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command05;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.FifthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246586L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command06
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command06;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.SixthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246585L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command07
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command07;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.SeventhCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246584L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command08
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command08;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.EighthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246583L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command09
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command09;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.NinthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246582L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command10
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command10;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.TenthCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246581L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command11
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.clearOffsetPositionForCurrentWavelengthCommand;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.EleventhCommandBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246580L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command12
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command12;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                // Command12 and Command13 use the bindings named CommandBindingFirst and
                // CommandBindingSecond. Each must stay paired with its own field.
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.CommandBindingFirst.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246579L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private System.Windows.Input.ICommand Command13
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                System.Windows.Input.ICommand c = this.command13;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                System.Windows.Input.ICommand c = value;
                this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Input.ICommand>((PostSharp.Aspects.ILocationBinding<System.Windows.Input.ICommand>)DualBeamViewModel.CommandBindingSecond.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246578L));
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private Utils.JsonRestClientHelperV2 RestClient
        {
            // The getter returns box directly, so GetRestClient reaches the client without any
            // aspect call.
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get
            {
                Utils.JsonRestClientHelperV2 c = this.box;
                return c;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            set
            {
                Utils.JsonRestClientHelperV2 c = value;
                // The REST client is stored in the field named box, and it is changed only through
                // this binding so that listeners are notified.
                this.notifyPropertyChangedAspect.OnFieldSet<Utils.JsonRestClientHelperV2>((PostSharp.Aspects.ILocationBinding<Utils.JsonRestClientHelperV2>)DualBeamViewModel.JsonRestClientBinding.singleton, this, c, new PostSharp.Reflection.DeclarationIdentifier(-1905887300891246577L));
            }
        }
    }
}
