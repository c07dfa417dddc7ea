using BeamPositioning.Models;
using CanProviders.Topas4;
using EvmeVia.Abstractions;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using QuadrantsBeamPositioning.Beam.Helpers;
using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Detectors.Cameras;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Models;
using QuadrantsBeamPositioning.Views;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Utils;

namespace QuadrantsBeamPositioning.Beam
{
    [NotifyPropertyChanged]
	[DependencyObjectAspect]
	[DependencyObjectInstanceAspect]
    public partial class DualBeamViewModel : IBeamPositionerInjection, IOffsetCalibrationCalculatorInputs, IBeamStabilization, IDisposable, INotifyPropertyChanged
    {
		private bool disposedValue;
		private Garlic.LeanLocator leanLocator;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name when no name is passed.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Builds the stabilizer the configuration asks for: quadrants read through the device's motor
		/// board, two cameras (Sensor1 and Sensor2), or the dummy position provider. The mirror motors
		/// start at FirstMotorIndex.
		/// </summary>
		public static DualBeamViewModel CreateDualBeamViewModel(BeamInitConfiguration configuration, Garlic.LeanLocator topas, string sylosLogsRoot,
			int loggingIntervalMs, int beamId, IBeamViewModelInjection injected, ILogger logger)
		{
			switch (configuration.Type)
			{
				case PositionProvider.Quadrants:
				case PositionProvider.Quadrants_V0:
					{
						var quadrantBoardId = beamId <= 1 ? QuadrantBoard.FirstQuadrantBoardBaseID : QuadrantBoard.SecondQuadrantBoardBaseID;
						return new DualBeamViewModel(topas, configuration.QuadrantsBoardIndex, sylosLogsRoot, loggingIntervalMs, configuration.Title,
							configuration.FirstMotorIndex, quadrantBoardId, injected, logger, beamId);
					}
				case PositionProvider.Camera:
				case PositionProvider.Spinnaker:
					{
						var hardwareType = configuration.Type == PositionProvider.Spinnaker ? CameraHardwareType.Spinnaker : CameraHardwareType.Basic;
						var cameras = new List<CameraConnectionConfig>
						{
							new CameraConnectionConfig { SerialNumber = configuration.Sensor1, HardwareType = hardwareType },
							new CameraConnectionConfig { SerialNumber = configuration.Sensor2, HardwareType = hardwareType },
						};
						return new DualBeamViewModel(topas, sylosLogsRoot, loggingIntervalMs, configuration.Title, configuration.FirstMotorIndex, cameras,
							injected, logger, beamId);
					}
				default:
					return new DualBeamViewModel(topas, sylosLogsRoot, loggingIntervalMs, configuration.Title, configuration.FirstMotorIndex, injected,
						logger, beamId);
			}
		}

		#region Public Properties

		#region Commands
		[Command(CanExecuteMethod = nameof(CanOpenSettings))]
		public ICommand OpenSettingsCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanClearErrors))]
        public ICommand ClearErrorsCommand { get; private set; }

		
        /// <summary>
        /// Start and trigger-delay optimization share the same can-execute rule, so both are
        /// enabled and disabled together.
        /// </summary>
        [Command(CanExecuteMethod = nameof(CanOptimizeOnce))]
        public ICommand StartOptimizeOnceCommand { get;private set; }
        /// <summary>
        /// Both stop commands share CanStopOptimization, so stopping is offered for either
        /// optimization under the same condition.
        /// </summary>
        [Command(CanExecuteMethod = nameof(CanStopOptimization))]
        public ICommand StopOptimizeOnceCommand { get; private set; }



		[Command(CanExecuteMethod = nameof(CanOptimizeOnce))]
		public ICommand OptimizeTriggerDelayCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanGoToDefaultPosition))]
        public ICommand GoToDefaultPositionCommand { get; private set; }

        #endregion

		/// <summary>
		/// The first stage is selected on construction; the manual moves act on the selected stage.
		/// </summary>
		public BeamController SelectedStage
		{
			get => ActiveController;
			set => ActiveController = value;
		}

		public bool IsSingleOptimizationRunning { get; private set; }

		public bool IsTriggerDelayOptimizationRunning { get; private set; }

		public bool IsBeamWithinInnerBounds => Stages.Count > 0 && Stages.All(d => d.IsBeamInInnerTarget);

		public bool IsBeamWithinOuterBounds => Stages.Count > 0 && Stages.All(d => d.IsBeamInOuterTarget);

		public bool AllStagesPowerUnderThreshold => Stages.Count > 0 && Stages.All(d => !d.HasEnoughPower);

		public bool HasDefaultPosition => DefaultPosition != null;

		/// <summary>
		/// Null while no default position is marked.
		/// </summary>
		public DoubleXYPositions DefaultPosition
		{
			get => DefaultPositionValue;
			private set => DefaultPositionValue = value;
		}

		/// <summary>
		/// how much seconds to wait for the next bunch to arrive before a stage counts as without signal
		/// </summary>
		public double MaxSecondsToWaitForSignal { get; set; } = 5;

		/// <summary>
		/// Trigger source of the position detectors; it is passed on to each stage's detector.
		/// </summary>
		public bool UseInternalTrigger
		{
			get => useInternalTrigger;
			set
			{
				useInternalTrigger = value;
				foreach (var stage in Stages)
				{
					stage.BeamPositionProvider.UseInternalTrigger = value;
				}
			}
		}

		/// <summary>
		/// External trigger delay of the position detectors in µs; it is passed on to each stage's
		/// detector.
		/// </summary>
		public double ExternalTriggerDelay
		{
			get => externalTriggerDelay;
			set
			{
				externalTriggerDelay = value;
				foreach (var stage in Stages)
				{
					stage.BeamPositionProvider.ExternalTriggerDelay = value;
				}
			}
		}

		/// <summary>
		/// When set, the offsets of the selected offset curve are applied after each successful
		/// optimization.
		/// </summary>
		public bool IsOffsetCalibrationEnabled { get; set; }

		/// <summary>
		/// Name of the offset curve (the optical configuration's interaction "BMO name") that the
		/// offsets are read from and written to.
		/// </summary>
		public string SelectedOffsetCurveName
		{
			get => OffsetCurveName;
			set => OffsetCurveName = value;
		}

		#endregion


        #region Private Backing Props and Dependencies

        private JsonRestClientHelperV2 RestClient { get; set; }

        private JsonRestClientHelperV2 QuadrantsPassTroughClient => RestClient;
		private EthBoardViaTopas4 CanHardwareAccess => EthBoard;
		private ILepreCanProvider CanProvider => LepreCanProvider;
		private QuadrantBoard QuadrantBoard => ActiveQuadrantBoard;
		private Garlic.LeanLocator Topas
		{
			get => leanLocator;
			// Setting the locator goes through SetTopasLocator rather than assigning the field
			// directly, so any wiring it performs runs on injection.
			set => SetTopasLocator(value);
		}
		public BeamController Positioner1 => BeamController;
		public BeamController Positioner2 => SecondBeamController;
		public string Name => BeamName;
		public List<BeamController> Stages => BeamControllers;

		private IBeamViewModelInjection Injected => ViewModelInjection;

		internal OffsetCalculatorResult LastOptimizationSnapsBeforeOffsets
		{
			get => SnapsBeforeOffsets;
			private set => SnapsBeforeOffsets = value;
		}

		/// <summary>
		/// The device's motor-board pass-through, e.g.
		/// http://127.0.0.1:8000/SN1234/v0/GeneralInformation/MotorBoardPassTrough.
		/// </summary>
		private string PassThroughUrl => MintServicesPaths.ServiceAddress($"{Topas.ServicesProvider.IpAddress}",
			Topas.ServicesProvider.MintServicesPort, Topas.ServicesProvider.SerialNumber,
			MintServicesPaths.GeneralInformation) + "/MotorBoardPassTrough";

		private JsonRestClientHelperV2 OpticalConfigurationClient => new JsonRestClientHelperV2(() => MintServicesPaths.ServiceAddress(
			$"{Topas.ServicesProvider.IpAddress}", Topas.ServicesProvider.MintServicesPort, Topas.ServicesProvider.SerialNumber,
			MintServicesPaths.OpticalConfiguration)) { Timeout = 10000 };

		private bool useInternalTrigger = true;
		private double externalTriggerDelay = 0.1;

		/// <summary>
		/// True only when there are stages and all their axis motors report available.
		/// </summary>
		public bool AreMotorsAvailable
		{
			get
			{
				return Stages.Count > 0 &&
						Stages.All(d => d.XAxisPositioner.Motor.IsMotorAvailable && d.YAxisPositioner.Motor.IsMotorAvailable);
			}
		}
		#endregion

		#region IBeamPositionerBaseViewModel
		/// <summary>
		/// Explicit interface implementation returns the typed settings as object so callers of
		/// IBeamStabilization stay independent of StabilizationSystemSettings.
		/// </summary>
		object IBeamStabilization.GetSettings() => GetSettings();
		public StabilizationSystemSettings GetSettings()
		{
			StabilizationSystemSettings settings = new StabilizationSystemSettings()
			{
				MaxSecondsToWaitForSignal = this.MaxSecondsToWaitForSignal,
				MultiStepStrategy = MultiStepStrategy
			};
			
			// Stage settings are appended in the order of the Stages list, so loading code that
			// matches by index depends on that order staying stable.
			Stages.ForEach((d) => settings.Stages.Add(d.GetSettings()));
			settings.UseInternalTrigger = this.UseInternalTrigger;
			settings.ExternalTriggerDelayUs = ExternalTriggerDelay;
			settings.EnableSecondMirrorOnlyFineAdjustments = EnableSecondMirrorOnlyFineAdjustments;
			settings.MaxOptimizitionDuration = MaxOptimizitionDuration;
			settings.StepOneTimePart = StepOneTimePart;

			settings.UseIterative = UseIterative;
			settings.HasDefaultPosition = this.HasDefaultPosition; 
			settings.DefaultPosition = this.DefaultPosition ?? new DoubleXYPositions();
		
			return settings;
		}

		/// <summary>
		/// Takes StabilizationSystemSettings (as GetSettings gives them); stage settings are applied
		/// by index to the stages there are.
		/// </summary>
		public void ApplySettings(object settings)
		{
			if (!(settings is StabilizationSystemSettings systemSettings))
			{
				throw new ArgumentException("Please provide instance of type StabilizationSystemSettings");
			}

			MaxSecondsToWaitForSignal = systemSettings.MaxSecondsToWaitForSignal;
			MultiStepStrategy = systemSettings.MultiStepStrategy;
			UseIterative = systemSettings.UseIterative;
			EnableSecondMirrorOnlyFineAdjustments = systemSettings.EnableSecondMirrorOnlyFineAdjustments;
			MaxOptimizitionDuration = systemSettings.MaxOptimizitionDuration;
			StepOneTimePart = systemSettings.StepOneTimePart;
			UseInternalTrigger = systemSettings.UseInternalTrigger;
			ExternalTriggerDelay = systemSettings.ExternalTriggerDelayUs;
			DefaultPosition = systemSettings.HasDefaultPosition ? systemSettings.DefaultPosition : null;

			for (int i = 0; i < Math.Min(Stages.Count, systemSettings.Stages.Count); i++)
			{
				Stages[i].ApplySettings(systemSettings.Stages[i]);
			}
		}


		public BeamPositioning.Models.MultiStepStabilizationStrategy MultiStepStrategy
		{
			get => StabilizationStrategy;
			set => StabilizationStrategy = value;
		}
		

		/// <summary>
		/// Time budget for the first stage. When the second-mirror-only fine adjustments are off,
		/// the first stage gets the whole duration. Otherwise it gets StepOneTimePart of it, e.g.
		/// 60 s * 0.55 = 33 s.
		/// </summary>
		private TimeSpan StepOneMaxDuration(TimeSpan fullDuration)
		{
			if (!EnableSecondMirrorOnlyFineAdjustments)
				return fullDuration;
            // StepOneTimePart is not range-checked here. A value outside 0..1 gives one stage more
            // than the full duration and the other a negative TimeSpan.
            return TimeSpan.FromSeconds(fullDuration.TotalSeconds * StepOneTimePart);
        }
        

		/// <summary>
		/// Time budget for the second stage. It is zero when fine adjustments are off, so the two
		/// stages together never exceed the full duration. Otherwise it gets the remainder, e.g. 60
		/// s * (1 - 0.55) = 27 s.
		/// </summary>
		private TimeSpan StepTwoMaxDuration(TimeSpan fullDuration)
		{
			if (!EnableSecondMirrorOnlyFineAdjustments)
				return TimeSpan.FromSeconds(0);
            return TimeSpan.FromSeconds(fullDuration.TotalSeconds * (1d- StepOneTimePart));
        }


		/// <summary>
		/// Property showing how long to wait for beam optimization in seconds
		/// </summary>
		public double MaxOptimizitionDuration
		{ get; set; }
        = 60;


		/// <summary>
		/// Property showing part of the optimization time that first step should take
		/// </summary>
		public double StepOneTimePart
		{
			get;
			set;
		}
        = 0.55;

		/// <summary>
		/// Value used to disable mirror and perform only final adjustment using mirror 2.
		/// </summary>
		public bool EnableSecondMirrorOnlyFineAdjustments
		{
			get;
			set;
		} = true;


		public bool UseIterative
		{
			get;
			set;
		} = false;
		#endregion

		#region IBeamStabilization

		public void StartOptimizeOnce()
		{
			StartOptimizeOnceCustomDuration(TimeSpan.FromSeconds(MaxOptimizitionDuration));
		}

		/// <summary>
		/// A run still going is cancelled; the new one waits for it to end. The stages' feedback stays
		/// off afterwards, so the offsets applied at the end are kept.
		/// </summary>
		public void StartOptimizeOnceCustomDuration(TimeSpan maxDuration)
		{
			StartOptimizeOnce(maxDuration, true);
		}

		public void StopOptimizations()
		{
			StopSource?.Cancel();
			CancelSource?.Cancel();
		}

		public void MarkCurrentPositionAsDefault()
		{
			DefaultPosition = GetActualStabilizerPositions();
		}

		public void ClearDefaultPosition()
		{
			DefaultPosition = null;
		}

		/// <summary>
		/// The first stage goes to X1/Y1 and the second, when the positions have a second mirror, to
		/// X2/Y2. A position outside a motor's safe range or an unreachable motor is logged and
		/// skipped.
		/// </summary>
		public void MoveToPositions(DoubleXYPositions positions)
		{
			if (positions == null)
			{
				return;
			}
			if (Stages.Count > 0)
			{
				MoveStageTo(Stages[0], positions.X1, positions.Y1);
			}
			if (Stages.Count > 1 && positions.HasSecondMirror)
			{
				MoveStageTo(Stages[1], positions.X2, positions.Y2);
			}
		}

		public DoubleXYPositions GetCurrentStabilizerPositions()
		{
			return GetStabilizerPositions(d => d.GetTargetPosition());
		}

		public DoubleXYPositions GetActualStabilizerPositions()
		{
			return GetStabilizerPositions(d => d.GetActualPosition());
		}

		/// <summary>
		/// The last position of each stage, in stage order; null for a stage without one yet.
		/// </summary>
		public List<BeamPosition> GetCurrentBeamPositions()
		{
			return Stages.Select(d => d.LastPosition).ToList();
		}

		#endregion

		#region IBeamPositionerInjection

		/// <summary>
		/// Starts a single optimization of all stages, after which stabilization goes on; false when
		/// one is already running or the stage is not this stabilizer's.
		/// </summary>
		public bool BeamOutOfOuterTargetHook(int stageIndex)
		{
			if (IsSingleOptimizationRunning || !Stages.Any(d => d.Index == stageIndex))
			{
				return false;
			}

			Logger.Information("Beam of stage {StageIndex} left the outer target, optimizing once", stageIndex);
			StartOptimizeOnce(TimeSpan.FromSeconds(MaxOptimizitionDuration), false);
			return true;
		}

		/// <summary>
		/// Stops the optimizations and switches the feedback of every stage off.
		/// </summary>
		public void StopOnCriticalAction()
		{
			Logger.Error("Critical error, beam stabilization is stopped");
			StopOptimizations();
			foreach (var stage in Stages)
			{
				stage.TriggerFeedbackState(false);
			}
		}

		public string SylosDeviceName
		{
			get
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
		}

		public bool SensorRequiresTrigger => !UseInternalTrigger;

		/// <summary>
		/// The quadrant board's measured external trigger frequency; NaN without a quadrant board or
		/// when it does not answer.
		/// </summary>
		public double SensorExternalTriggerFrequencyHz => QuadrantBoard?.GetExternalTriggerFrequency() ?? double.NaN;

		public bool GetIsShutterOpen() => Injected.GetIsShutterOpen();

		#endregion

		#region IOffsetCalibrationCalculatorInputs

		/// <summary>
		/// The device's active optical configuration, read over plain HTTP (the service answers with
		/// the configuration's JSON as a raw stream).
		/// </summary>
		public OpticalDevicesConfiguration GetOpticalConfiguration()
		{
			// The request's empty body has a content type the host reads raw.
			var request = new RestRequest("GetActiveConfiguration", Method.POST);
			request.AddHeader("Content-Type", "application/octet-stream");
			var response = OpticalConfigurationClient.Execute<OpticalDevicesConfiguration>(request);
			if (!response.RequestOK)
			{
				throw new InvalidOperationException($"The device's optical configuration could not be read ({response.ResponseCode}).");
			}
			return response.Value;
		}

		/// <summary>
		/// Replaces the device's active optical configuration; the configuration's JSON is the raw
		/// body.
		/// </summary>
		public void SetOpticalConfiguration(OpticalDevicesConfiguration conf)
		{
			var request = new RestRequest("OverwriteActiveConfiguration", Method.PUT);
			request.AddParameter("application/octet-stream", JsonConvert.SerializeObject(conf), ParameterType.RequestBody);
			var response = OpticalConfigurationClient.Execute<JsonRestClientHelperV2.Empty>(request);
			if (response.Response.ErrorException != null || response.ResponseCode != System.Net.HttpStatusCode.OK)
			{
				throw new InvalidOperationException($"The device's optical configuration could not be written ({response.ResponseCode}).");
			}
		}

		#endregion

		#region Commands and their conditions

		private bool CanOpenSettings() => !IsSingleOptimizationRunning && !IsTriggerDelayOptimizationRunning;

		public void OpenSettings()
		{
			popUpControl.showControl(new StabilizationSettingsView { DataContext = this });
		}

		private bool CanClearErrors() => Stages.Any(d => d.SafetyChecker?.HasErrors == true);

		public void ClearErrors()
		{
			foreach (var stage in Stages)
			{
				stage.SafetyChecker?.ClearErrors();
			}
		}

		private bool CanOptimizeOnce() => Stages.Count > 0 && !IsSingleOptimizationRunning && !IsTriggerDelayOptimizationRunning;

		private bool CanStopOptimization() => IsSingleOptimizationRunning || IsTriggerDelayOptimizationRunning;

		public void StopOptimizeOnce()
		{
			StopSource?.Cancel();
		}

		/// <summary>
		/// Sweeps the detectors' external trigger delay for the strongest signal of the selected stage
		/// and keeps the best delay.
		/// </summary>
		public void OptimizeTriggerDelay()
		{
			var stage = SelectedStage ?? Stages.FirstOrDefault();
			if (stage == null)
			{
				return;
			}
			CancelSource?.Cancel();
			CancelSource = new CancellationTokenSource();
			_ = OptimizeTriggerDelayAsync(stage, CancelSource.Token);
		}

		private async Task OptimizeTriggerDelayAsync(BeamController stage, CancellationToken cancel)
		{
			IsTriggerDelayOptimizationRunning = true;
			try
			{
				await TriggerOptimizer.OptimizeTriggerDelayAsync(() => stage.BeamPositionProvider.GetBeamPosition(true), () => ExternalTriggerDelay,
					d => ExternalTriggerDelay = d, Logger, cancel);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Trigger delay optimization failed");
			}
			IsTriggerDelayOptimizationRunning = false;
		}

		public void StopOptimizeTriggerDelay()
		{
			CancelSource?.Cancel();
		}

		private bool CanMoveStage() => SelectedStage != null && !IsSingleOptimizationRunning && AreMotorsAvailable;

		/// <summary>
		/// Moves the selected stage's Y motor by the given step (in motor units, e.g. "0.01" or "-0.01").
		/// </summary>
		public void MoveSelectedStageVertical(object step)
		{
			MoveAxisBy(SelectedStage?.YAxisPositioner, step);
		}

		/// <summary>
		/// Moves the selected stage's X motor by the given step (in motor units).
		/// </summary>
		public void MoveSelectedStageHorizontal(object step)
		{
			MoveAxisBy(SelectedStage?.XAxisPositioner, step);
		}

		/// <summary>
		/// Selects the next stage, after the last one the first again.
		/// </summary>
		public void SwitchSelectedStage()
		{
			if (Stages.Count == 0)
			{
				return;
			}
			var index = Stages.IndexOf(SelectedStage);
			SelectedStage = Stages[(index + 1) % Stages.Count];
		}

		/// <summary>
		/// Stores, for the current wavelength, each stage's offset from where the last successful
		/// optimization at that wavelength centered the beam to where its motors are now.
		/// </summary>
		public void SetOffsetPositionsFromCurrentPosition()
		{
			var lambda = Injected.GetCurrentTargetWavelength();
			var centered = LastOptimizationSnapsBeforeOffsets;
			if (centered == null || !centered.IsSuccessfullOptimization || centered.Wavelength != lambda || centered.Snaps.Count < Stages.Count)
			{
				Logger.Warning("Offsets are taken relative to a successful optimization at the current wavelength {Wavelength}; there is none", lambda);
				return;
			}

			for (int i = 0; i < Stages.Count; i++)
			{
				var stage = Stages[i];
				var xOffset = stage.XAxisPositioner.Motor.GetTargetPosition() - centered.Snaps[i].MotorXTargetPosition;
				var yOffset = stage.YAxisPositioner.Motor.GetTargetPosition() - centered.Snaps[i].MotorYTargetPosition;
				OffsetCalculator.SetOffset(stage.Index, lambda, SelectedOffsetCurveName, Tuple.Create(xOffset, yOffset));
			}
		}

		private bool CanClearCelibrationPositions() => IsOffsetCalibrationEnabled && !IsSingleOptimizationRunning && Stages.Count > 0;

		/// <summary>
		/// Sets the offsets of every stage at the current wavelength to zero.
		/// </summary>
		public void ClearOffsetPositionForCurrentWavelength()
		{
			var lambda = Injected.GetCurrentTargetWavelength();
			if (double.IsNaN(lambda))
			{
				return;
			}
			foreach (var stage in Stages)
			{
				OffsetCalculator.SetOffset(stage.Index, lambda, SelectedOffsetCurveName, Tuple.Create(0.0, 0.0));
			}
		}

		private bool CanSetDefaultPosition() => !IsSingleOptimizationRunning && AreMotorsAvailable;

		private bool CanGoToDefaultPosition() => HasDefaultPosition && !IsSingleOptimizationRunning && AreMotorsAvailable;

		public void GoToDefaultPosition()
		{
			MoveToPositions(DefaultPosition);
		}

		#endregion

		#region Helpers

		private void SetTopasLocator(Garlic.LeanLocator value)
		{
			LeanLocator = value;
		}

		private void StartOptimizeOnce(TimeSpan maxDuration, bool disableStabilizationAfterwards)
		{
			StopSource?.Cancel();
			StopSource = new CancellationTokenSource();
			_ = OptimizeOnceMultipleStepPositioner(maxDuration, disableStabilizationAfterwards, StopSource.Token);
		}

		/// <summary>
		/// The stages leave short-term stabilization, the offsets are applied, and, unless asked
		/// otherwise, the stages' feedback is switched on again.
		/// </summary>
		private async Task OnOptimizeOnceEnd(bool disableStabilizationAfterwards, bool isSuccessfull, CancellationToken cancel)
		{
			foreach (var stage in Stages)
			{
				stage.IsInShortTermstabilizationMode = false;
			}

			await OptimizeOffsets(disableStabilizationAfterwards, isSuccessfull, cancel);

			if (!disableStabilizationAfterwards)
			{
				foreach (var stage in Stages)
				{
					stage.TriggerFeedbackState(true);
				}
			}
			Logger.Information("Single optimization ended, beam within the outer bounds: {IsSuccessfull}", isSuccessfull);
		}

		private void MoveStageTo(BeamController stage, double x, double y)
		{
			MoveAxisTo(stage.XAxisPositioner, x);
			MoveAxisTo(stage.YAxisPositioner, y);
		}

		private void MoveAxisTo(SingleAxisPositioner axis, double position)
		{
			try
			{
				if (!axis.Motor.IsPositionInSafeRange(position))
				{
					Logger.Warning("Position {Position} is out of the motor's safe range", position);
					return;
				}
				axis.TrySetPosition(position);
			}
			catch (MotorProviderCommunicationException e)
			{
				Logger.Warning(e, "Motor could not be moved to {Position}", position);
			}
		}

		private void MoveAxisBy(SingleAxisPositioner axis, object step)
		{
			if (axis == null)
			{
				return;
			}
			var delta = Convert.ToDouble(step, CultureInfo.InvariantCulture);
			try
			{
				MoveAxisTo(axis, axis.Motor.GetTargetPosition() + delta);
			}
			catch (MotorProviderCommunicationException e)
			{
				Logger.Warning(e, "Motor could not be moved by {Step}", delta);
			}
		}

		/// <summary>
		/// Each stage's X and Y give X1/Y1 and X2/Y2; a motor that cannot be reached gives NaN.
		/// </summary>
		private DoubleXYPositions GetStabilizerPositions(Func<IMotorProvider, double> read)
		{
			double Read(SingleAxisPositioner axis)
			{
				try
				{
					return read(axis.Motor);
				}
				catch (MotorProviderCommunicationException)
				{
					return double.NaN;
				}
			}

			var positions = new DoubleXYPositions { HasSecondMirror = Stages.Count > 1 };
			if (Stages.Count > 0)
			{
				positions.X1 = Read(Stages[0].XAxisPositioner);
				positions.Y1 = Read(Stages[0].YAxisPositioner);
			}
			if (Stages.Count > 1)
			{
				positions.X2 = Read(Stages[1].XAxisPositioner);
				positions.Y2 = Read(Stages[1].YAxisPositioner);
			}
			return positions;
		}

		/// <summary>
		/// A camera stage's position provider: the camera of the given serial number, started with the
		/// given settings.
		/// </summary>
		private IBeamPositionProvider CreateCamera(CameraConnectionConfig config)
		{
			var camera = new CameraPositionProvider(config.SerialNumber, Logger);
			camera.ApplyConfiguration(config.Configuration);
			return camera;
		}

		/// <summary>
		/// Sends one command to a motor board of the device through the device server's pass-through
		/// and gives the board's reply; null when the device does not answer.
		/// </summary>
		private string SendCommand(int boardIndex, string command)
		{
			var request = new RestRequest(Method.POST);
			request.AddParameter("application/json", JsonConvert.SerializeObject(new PassTroughCommand { BoardIndex = boardIndex, Command = command }),
				ParameterType.RequestBody);
			var response = QuadrantsPassTroughClient.Execute<PassTroughCommandReponse>(request);
			return response.RequestOK ? response.Value?.Response : null;
		}

		/// <summary>
		/// A stage's change can change the states summed up over all stages.
		/// </summary>
		private void Stage_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(nameof(IsBeamWithinInnerBounds));
			OnPropertyChanged(nameof(IsBeamWithinOuterBounds));
			OnPropertyChanged(nameof(AllStagesPowerUnderThreshold));
		}

		#endregion

		#region IDisposable

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					StopOptimizations();
					foreach (var stage in Stages)
					{
						stage.PropertyChanged -= Stage_PropertyChanged;
						stage.Dispose();
					}
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}

}
