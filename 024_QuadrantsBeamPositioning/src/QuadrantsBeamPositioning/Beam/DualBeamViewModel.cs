using BeamPositioning.Models;
using Cameras;
using CanProviders.Topas4;
using EvmeVia.Abstractions;
using Newtonsoft.Json;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using PostSharpUtils.Processors;
using QuadrantsBeamPositioning.Beam.Models;
using QuadrantsBeamPositioning.Calibration;
using QuadrantsBeamPositioning.Detectors.Quadrants;
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Models;
using SylosDataLogWriter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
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
        [Command(CanExecuteMethod = nameof(CanStopOptimization))]
        public ICommand StopOptimizeTriggerDelayCommand { get; private set; }


        /// <summary>
        /// All manual stage moves, stage switching and taking offsets from the current position
        /// share one can-execute rule, so they are enabled and disabled together.
        /// </summary>
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand MoveSelectedStageVerticalCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand MoveSelectedStageHorizontalCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand SwitchSelectedStageCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanMoveStage))]
        public ICommand SetOffsetPositionsFromCurrentPositionCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanClearCelibrationPositions))]
        public ICommand ClearOffsetPositionForCurrentWavelengthCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanSetDefaultPosition))]
        public ICommand MarkCurrentPositionAsDefaultCommand { get; private set; }
        [Command(CanExecuteMethod = nameof(CanGoToDefaultPosition))]
        public ICommand GoToDefaultPositionCommand { get; private set; }

        #endregion

        #endregion


        #region Private Backing Props and Dependencies

        private JsonRestClientHelperV2 QuadrantsPassTroughClient
		{
			[Dependency]
			get;
		}
		private EthBoardViaTopas4 CanHardwareAccess
		{
			[Dependency]
			get;
		}
		private ILepreCanProvider CanProvider
		{
			[Dependency]
			get;
		}
		private QuadrantBoard QuadrantBoard
		{
			[Dependency]
			get;
		}
		private Garlic.LeanLocator Topas
		{
			[Dependency]
			get => leanLocator;
			// Setting the locator goes through SetTopasLocator rather than assigning the field
			// directly, so any wiring it performs runs on injection.
			set => SetTopasLocator(value);
		}
		public BeamController Positioner1
		{
			[Dependency]
			get;
		}
		public BeamController Positioner2
		{
			[Dependency]
			get;
		}
		public string Name
		{
			[Dependency]
			get;
		}
		public List<BeamController> Stages
		{
			[Dependency]
			get;
		}



		/// <summary>
		/// True only when all four axis motors of both positioners report available. Throws if any
		/// positioner, axis or motor in the chain is null.
		/// </summary>
		public bool AreMotorsAvailable
		{
			get
			{
				return Positioner1.XAxisPositioner.Motor.IsMotorAvailable &&
						Positioner1.YAxisPositioner.Motor.IsMotorAvailable &&
						Positioner2.XAxisPositioner.Motor.IsMotorAvailable &&
						Positioner2.YAxisPositioner.Motor.IsMotorAvailable;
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
			settings.DefaultPosition = this.DefaultPosition; 
		
			return settings;
		}


		public BeamPositioning.Models.MultiStepStabilizationStrategy MultiStepStrategy
		{
			get;
			set;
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
	}

}
