/*
 * Backs a smooth wavelength scan screen: it keeps the user's scan settings, turns them into
 * service parameters, and drives the smooth wavelength setter service through bound commands. A
 * scan first moves the output to the start wavelength, then asks the service to sweep between two
 * wavelengths, retrying at nearby speeds while the failure looks speed-related. A separate
 * calculator call estimates the highest possible speed and its limiting factor. From construction
 * until disposal, a background loop polls the service status every poll period, and disposal
 * cancels that loop through a shared cancellation source.
 */
using Accord;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Services;
using MoreLinq;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Utils;

namespace Garlic
{
	// ReSharper disable once RedundantTypeArgumentsOfMethod
	[DependencyObjectInstanceAspect]
	[DependencyObjectAspect]
	public class SmoothWavelengthScannerViewModel : INotifyPropertyChanged, IDisposable
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public SmoothWavelengthScannerViewModel(ServicesProvider servicesProvider, IOutputControlViewModel outputControlViewModel)
		{
			Services = servicesProvider;
			OutputControlViewModel = outputControlViewModel;

			// Assigned through the private property so the range is filled once by the explicit
			// RefreshFromToFields call below; with no possible interactions this is null and the
			// 1140 and 1620 defaults stay.
			_SelectedInteraction = OutputControlViewModel.PossibleInteractions.FirstOrDefault();

			RefreshFromToFields();
			// Fills the ICommand properties marked [PostSharpCommand]; their private setters have
			// no other caller in this class.
			PostSharpCommandBinder.BindCommands(this);

			// Starts the polling loop without awaiting it, so the constructor returns at once; the
			// loop runs until Dispose cancels _CloseCTS.
			RefreshAsync(_CloseCTS.Token);
		}

		#region ActiveScanInfo
		private SingleScanInformation _ActiveScanInfo;

		public SingleScanInformation ActiveScanInfo
		{
			get { return _ActiveScanInfo; }
			private set
			{
				if (Equals(_ActiveScanInfo, value)) return;
				_ActiveScanInfo = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region Services
		public ServicesProvider Services { get; }
		public IOutputControlViewModel OutputControlViewModel { get; }
		#endregion

		#region SmoothSetterStatus
		private SmoothWavelengthSetterStatus _SmoothSetterStatus;

		public SmoothWavelengthSetterStatus SmoothSetterStatus
		{
			get { return _SmoothSetterStatus; }
			private set
			{
				if (Equals(_SmoothSetterStatus, value)) return;
				_SmoothSetterStatus = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region SelectedInteraction
		private BasicInteractionWithPriority _SelectedInteractionField;

		/// <summary>
		/// Raises change notifications for both this name and the public SelectedInteraction, so
		/// assigning here updates bindings without recomputing the scan range.
		/// </summary>
		private BasicInteractionWithPriority _SelectedInteraction
		{
			get { return _SelectedInteractionField; }
			set
			{
				if (Equals(_SelectedInteractionField, value)) return;
				_SelectedInteractionField = value;
				OnPropertyChanged(nameof(SelectedInteraction));
				OnPropertyChanged();
			}
		}

		public BasicInteractionWithPriority SelectedInteraction
		{
			get { return _SelectedInteraction; }
			set
			{
				// Choosing a different interaction resets From and To to that interaction's output
				// range, overwriting any range the user typed.
				if (Equals(SelectedInteraction, value)) return;
				_SelectedInteraction = value;
				RefreshFromToFields();
				OnPropertyChanged();
			}
		}
		#endregion

		#region RepeatInfiniteNumberOfTimes
		private bool _RepeatInfiniteNumberOfTimes;

		public bool RepeatInfiniteNumberOfTimes
		{
			get { return _RepeatInfiniteNumberOfTimes; }
			set
			{
				if (Equals(_RepeatInfiniteNumberOfTimes, value)) return;
				_RepeatInfiniteNumberOfTimes = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MaxNanometersPerSecondErrorForSegment
		private double _MaxNanometersPerSecondErrorForSegment = 0.1;

		public double MaxNanometersPerSecondErrorForSegment
		{
			get { return _MaxNanometersPerSecondErrorForSegment; }
			set
			{
				if (_MaxNanometersPerSecondErrorForSegment == value) return;
				// Written as a negated comparison so NaN is rejected along with negative values.
				if (!(value >= 0)) return;
				_MaxNanometersPerSecondErrorForSegment = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MaxMotorPositionError
		private int _MaxMotorPositionError = 16;

		public int MaxMotorPositionError
		{
			get { return _MaxMotorPositionError; }
			set
			{
				if (_MaxMotorPositionError == value) return;
				if (value < 0) return;
				_MaxMotorPositionError = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MakeScanFromWavelength
		private double _MakeScanFromWavelengthField = 1140;

		/// <summary>
		/// Lets RefreshFromToFields replace the value while still notifying bindings of the public
		/// MakeScanFromWavelength.
		/// </summary>
		private double _MakeScanFromWavelength
		{
			get { return _MakeScanFromWavelengthField; }
			set
			{
				if (_MakeScanFromWavelengthField == value) return;
				_MakeScanFromWavelengthField = value;
				OnPropertyChanged(nameof(MakeScanFromWavelength));
				OnPropertyChanged();
			}
		}

		public double MakeScanFromWavelength
		{
			get { return _MakeScanFromWavelength; }
			set
			{
				if (MakeScanFromWavelength == value) return;
				_MakeScanFromWavelength = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MakeScanToWavelength
		private double _MakeScanToWavelengthField = 1620;

		/// <summary>
		/// Same pattern as the From field: internal writes still notify the public
		/// MakeScanToWavelength.
		/// </summary>
		private double _MakeScanToWavelength
		{
			get { return _MakeScanToWavelengthField; }
			set
			{
				if (_MakeScanToWavelengthField == value) return;
				_MakeScanToWavelengthField = value;
				OnPropertyChanged(nameof(MakeScanToWavelength));
				OnPropertyChanged();
			}
		}

		public double MakeScanToWavelength
		{
			get { return _MakeScanToWavelength; }
			set
			{
				if (MakeScanToWavelength == value) return;
				_MakeScanToWavelength = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region ScanSpeedNanometersPerSecond
		private double _ScanSpeedNanometersPerSecond = 120;

		public double ScanSpeedNanometersPerSecond
		{
			get { return _ScanSpeedNanometersPerSecond; }
			set
			{
				if (_ScanSpeedNanometersPerSecond == value) return;
				_ScanSpeedNanometersPerSecond = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region AToBMovementsRepeatCount
		private int _AToBMovementsRepeatCount = 2;

		public int AToBMovementsRepeatCount
		{
			get { return _AToBMovementsRepeatCount; }
			set
			{
				if (_AToBMovementsRepeatCount == value) return;
				_AToBMovementsRepeatCount = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MaxPossibleSpeedWithCurrentParams
		private double _MaxPossibleSpeedWithCurrentParams;

		public double MaxPossibleSpeedWithCurrentParams
		{
			get { return _MaxPossibleSpeedWithCurrentParams; }
			private set
			{
				if (_MaxPossibleSpeedWithCurrentParams == value) return;
				_MaxPossibleSpeedWithCurrentParams = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region MaxPossibleSpeedLimitingFactor
		private string _MaxPossibleSpeedLimitingFactor = "";

		public string MaxPossibleSpeedLimitingFactor
		{
			get { return _MaxPossibleSpeedLimitingFactor; }
			private set
			{
				if (string.Equals(_MaxPossibleSpeedLimitingFactor, value, StringComparison.Ordinal)) return;
				_MaxPossibleSpeedLimitingFactor = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region LastExecutionErrorMessage
		private string _LastExecutionErrorMessage = "";

		public string LastExecutionErrorMessage
		{
			get { return _LastExecutionErrorMessage; }
			private set
			{
				if (string.Equals(_LastExecutionErrorMessage, value, StringComparison.Ordinal)) return;
				_LastExecutionErrorMessage = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region IgnoreSeparationConfiguration
		private bool _IgnoreSeparationConfiguration;

		public bool IgnoreSeparationConfiguration
		{
			get { return _IgnoreSeparationConfiguration; }
			set
			{
				if (_IgnoreSeparationConfiguration == value) return;
				_IgnoreSeparationConfiguration = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region CollectMotorPositionsDebugInfo
		private bool _CollectMotorPositionsDebugInfo = true;

		public bool CollectMotorPositionsDebugInfo
		{
			get { return _CollectMotorPositionsDebugInfo; }
			set
			{
				if (_CollectMotorPositionsDebugInfo == value) return;
				_CollectMotorPositionsDebugInfo = value;
				OnPropertyChanged();
			}
		}
		#endregion

		public bool IsDebug { get; }

		#region UseCustomWavelengthStepSize
		private bool _UseCustomWavelengthStepSize;

		public bool UseCustomWavelengthStepSize
		{
			get { return _UseCustomWavelengthStepSize; }
			set
			{
				if (_UseCustomWavelengthStepSize == value) return;
				_UseCustomWavelengthStepSize = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region CustomWavelengthStepSize
		private double _CustomWavelengthStepSize = 8;

		public double CustomWavelengthStepSize
		{
			get { return _CustomWavelengthStepSize; }
			set
			{
				if (_CustomWavelengthStepSize == value) return;

				_CustomWavelengthStepSize = value;
				OnPropertyChanged();
			}
		}
		#endregion

		#region commands

		private void RefreshFromToFields()
		{
			// Without an interaction the current From and To are kept.
			if (SelectedInteraction == null)
				return;

			// Rounds inward so the scan stays inside the output range, e.g. a range of 1139.4 to
			// 1620.7 gives 1140 to 1620.
			_MakeScanFromWavelength = Math.Ceiling(SelectedInteraction.OutputRange.From);
			_MakeScanToWavelength = Math.Floor(SelectedInteraction.OutputRange.To);
		}

		/// <summary>
		/// Each call consumes the first multiplier from the list, which the caller owns and which
		/// shrinks in place. The multiplier always scales ScanSpeedNanometersPerSecond as it was
		/// before the attempt, because that property is written only on success. With 120 nm/s the
		/// attempts are 120, 122.4, about 117.65, 124.85 and so on. The optional modifyParams
		/// applies only to the first attempt; the recursive retries do not pass it.
		/// </summary>
		private void MakeMovementFromAToBWithRepeatMightRetry(List<double> speedMultipliersToTry, Action<SmoothWavelengthSetterParams> modifyParams = null)
		{
			if (speedMultipliersToTry.Count < 1)
				throw new ArgumentOutOfRangeException(nameof(speedMultipliersToTry) + " should not be empty");

			// While the service reports a running scan nothing is started and the list is left
			// untouched.
			if (SmoothSetterStatus != null && SmoothSetterStatus.IsRunning)
				return;

			var serviceParameters = MapUserSelectionToServiceParameters();
			serviceParameters.NanometersPerSeconds *= speedMultipliersToTry.First();

			if (modifyParams != null)
				modifyParams(serviceParameters);

			speedMultipliersToTry.RemoveAt(0);

			SmoothWavelengthSetterResult result = null;

			try
			{
				result = Services.SmoothWavelengthSetterService.MoveFromAToB(serviceParameters);
			}
			catch(Exception)
			{
				// Any exception from the service ends the attempt with no retry, leaving
				// LastExecutionErrorMessage as it was.
				return;
			}

			LastExecutionErrorMessage = result.IsSuccess
				? string.Empty
				: result.ErrorMessage;

			if (!result.IsSuccess)
			{
				// A wavelength that cannot be set is not a speed problem, so trying other speeds
				// would not help.
				if (result.CantSetWavelength)
				{
					return;
				}

				UpdateMaxPossibleSpeed();

				// If the attempted speed is above the recalculated maximum, further tries are
				// skipped. If the calculation failed the maximum is NaN, this comparison is false,
				// and retrying continues.
				if (MaxPossibleSpeedWithCurrentParams < serviceParameters.NanometersPerSeconds)
				{
					return;
				}

				if (speedMultipliersToTry.Count == 0)
					return;

				MakeMovementFromAToBWithRepeatMightRetry(speedMultipliersToTry);
				return;
			}

			// Only a successful run writes the speed it used back to the user setting, so the next
			// scan starts from that speed.
			ScanSpeedNanometersPerSecond = serviceParameters.NanometersPerSeconds;
		}

		/// <summary>
		/// Builds seven multipliers: 1, then 1.02^i and 1/1.02^i for i = 1..3. That gives 1, 1.02,
		/// about 0.980, 1.0404, about 0.961, 1.061208 and about 0.942. Speeds are thus tried
		/// alternately faster and slower, widening by up to about 6%.
		/// </summary>
		private List<double> GenerateAlternativeSpeedsMultipliers()
		{
			var result = new List<double>();

			result.Add(1);

			const int n = 3;

			for (var i = 1; i < n + 1; i++)
			{
				var pow = 1.02;

				result.Add(Math.Pow(pow, i));
				result.Add(Math.Pow(1 / pow, i));
			}

			return result;
		}

		#region MakeMovementFromAToBWithRepeatsCommand
		private ICommand _MakeMovementFromAToBWithRepeatsCommand;

		[PostSharpCommand(ExecuteMethod = nameof(MakeMovementFromAToBWithRepeatAsync))]
		public ICommand MakeMovementFromAToBWithRepeatsCommand
		{
			get { return _MakeMovementFromAToBWithRepeatsCommand; }
			private set
			{
				if (Equals(_MakeMovementFromAToBWithRepeatsCommand, value)) return;
				_MakeMovementFromAToBWithRepeatsCommand = value;
				OnPropertyChanged();
			}
		}
		#endregion

		/// <summary>
		/// Attaches the device serial number and model to telemetry events through the weaver's
		/// ModifyTelemetry hook.
		/// </summary>
		[ModifyTelemetry]
		private void ModifyTelemetryData(EventTelemetry data)
		{
			data.Properties.Add("SN", Services.SerialNumber);
			data.Properties.Add("Model", Services?.DeviceModel);
		}

		/// <summary>
		/// Async void, so the command returns immediately. The move to the start wavelength must
		/// finish before the sweep, since the sweep begins at MakeScanFromWavelength. A fresh
		/// multiplier list is built on each invocation because the retry method consumes it.
		/// </summary>
		public async void MakeMovementFromAToBWithRepeatAsync()
		{
			if (SelectedInteraction == null)
				return;

			var speeds = GenerateAlternativeSpeedsMultipliers();

			await OutputControlViewModel.SetWavelengthAndWaitTillCompletionAsync(
				new WavelengthDataSingleInteraction()
				{
					Wavelength = MakeScanFromWavelength,
					Interaction = SelectedInteraction.Type
				});

			MakeMovementFromAToBWithRepeatMightRetry(speeds);
		}

		/// <summary>
		/// Captures From and To before the interaction fallback below, so if that fallback resets
		/// the range, this call still sends the previous values.
		/// </summary>
		private SmoothWavelengthSetterParams MapUserSelectionToServiceParameters()
		{
			var userSelectedFromLambda = MakeScanFromWavelength;
			var userSelectedToLambda = MakeScanToWavelength;

			var result = new SmoothWavelengthSetterParams()
			{
				Repeats = RepeatInfiniteNumberOfTimes ? int.MaxValue - 1 : AToBMovementsRepeatCount,
				StartWavelength = userSelectedFromLambda,
				EndWavelength = userSelectedToLambda,
			};

			if (SelectedInteraction == null)
			{
				// Goes through the public setter, which also rewrites MakeScanFrom/ToWavelength
				// for later calls.
				SelectedInteraction = OutputControlViewModel.PossibleInteractions.FirstOrDefault();
			}


			// When no interaction exists at all, a fixed placeholder name is sent in place of an
			// interaction type.
			result.Interaction = SelectedInteraction == null
				? "NONEXISTINGINTERACTION_DIOPGHJDPOIJDsfrgdfgdfg"
				: SelectedInteraction.Type;

			result.MaxMotorPositionError = MaxMotorPositionError;

			result.MaxSpeedError = MaxNanometersPerSecondErrorForSegment;
			result.NanometersPerSeconds = ScanSpeedNanometersPerSecond;

			result.IgnoreSeparationConfiguration = IgnoreSeparationConfiguration;

			result.CollectMotorPositionsDebugInfo = CollectMotorPositionsDebugInfo;

			// Zero is sent when the custom step size is switched off.
			result.CustomWavelengthStepSize = UseCustomWavelengthStepSize
				? CustomWavelengthStepSize
				: 0;

			return result;
		}

		#region UpdateMaxPossibleSpeedCommand
		private ICommand _UpdateMaxPossibleSpeedCommand;

		[PostSharpCommand]
		public ICommand UpdateMaxPossibleSpeedCommand
		{
			get { return _UpdateMaxPossibleSpeedCommand; }
			private set
			{
				if (Equals(_UpdateMaxPossibleSpeedCommand, value)) return;
				_UpdateMaxPossibleSpeedCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Clears the displayed result first, so after a failed calculation the UI shows NaN and no
		/// limiting factor instead of stale values.
		/// </summary>
		public void UpdateMaxPossibleSpeed()
		{
			MaxPossibleSpeedWithCurrentParams = double.NaN;
			MaxPossibleSpeedLimitingFactor = string.Empty;

			// A JSON round trip copies the setter parameters into calculator parameters by
			// matching property names; properties that exist in only one of the two types are
			// dropped.
			var serviceParameters = JsonConvert.DeserializeObject<SmoothWavelengthSetterCalculatorParams>(JsonConvert.SerializeObject(MapUserSelectionToServiceParameters()));

			SmoothWavelengthSetterMaxSpeedCalculationResult data = null;

			try
			{
				data = Services
					.SmoothWavelengthSetterService
					.CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(serviceParameters);
			}
			catch (Exception)
			{
				return;
			}

			MaxPossibleSpeedWithCurrentParams = data.MaxSpeed;
			MaxPossibleSpeedLimitingFactor = data.LimitingFactorErrorMessage;
		}
		#endregion

		#region StopScanOnStartingPositionCommand
		private ICommand _StopScanOnStartingPositionCommand;

		[PostSharpCommand]
		public ICommand StopScanOnStartingPositionCommand
		{
			get { return _StopScanOnStartingPositionCommand; }
			private set
			{
				if (Equals(_StopScanOnStartingPositionCommand, value)) return;
				_StopScanOnStartingPositionCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Asks the service to end the scan at its starting position; any exception is discarded.
		/// </summary>
		public void StopScanOnStartingPosition()
		{
			try
			{
				Services.SmoothWavelengthSetterService.StopScanOnStartingPosition();
			}
			catch (Exception e)
			{
				return;
			}
		}
		#endregion

		#region StopScanOnEndPointCommand
		private ICommand _StopScanOnEndPointCommand;

		[PostSharpCommand]
		public ICommand StopScanOnEndPointCommand
		{
			get { return _StopScanOnEndPointCommand; }
			private set
			{
				if (Equals(_StopScanOnEndPointCommand, value)) return;
				_StopScanOnEndPointCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Asks the service to end the scan at its end point; any exception is discarded.
		/// </summary>
		public void StopScanOnEndPoint()
		{
			try
			{
				Services.SmoothWavelengthSetterService.StopScanOnEndpoint();
			}
			catch (Exception e)
			{
				return;
			}
		}
		#endregion

		#region StopScanImmediatelyCommand
		private ICommand _StopScanImmediatelyCommand;

		[PostSharpCommand]
		public ICommand StopScanImmediatelyCommand
		{
			get { return _StopScanImmediatelyCommand; }
			private set
			{
				if (Equals(_StopScanImmediatelyCommand, value)) return;
				_StopScanImmediatelyCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Asks the service to stop the scan at once; any exception is discarded.
		/// </summary>
		public void StopScanImmediately()
		{
			try
			{
				Services.SmoothWavelengthSetterService.StopScanImmediately();
			}
			catch (Exception e)
			{
				return;
			}
		}
		#endregion

		#region TestSelectedInteractionSpeedsCommand
		private ICommand _TestSelectedInteractionSpeedsCommand;

		[PostSharpCommand]
		public ICommand TestSelectedInteractionSpeedsCommand
		{
			get { return _TestSelectedInteractionSpeedsCommand; }
			private set
			{
				if (Equals(_TestSelectedInteractionSpeedsCommand, value)) return;
				_TestSelectedInteractionSpeedsCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Computes the maximum speed on the calling thread, then sweeps speeds in the background
		/// and reports results only through Trace.
		/// </summary>
		public void TestSelectedInteractionSpeeds()
		{
			UpdateMaxPossibleSpeed();

			Task.Factory.StartNew(() =>
			{
				var results = new List<SmoothWavelengthSetterResult>();

				var upperBound = MaxPossibleSpeedWithCurrentParams;

				// Starts at 1/20 of the maximum and grows by 3% per step. With a maximum of 200
				// that is 10, 10.3, 10.609, and so on, about 102 runs in all. A NaN maximum gives
				// no runs and a 0/0 summary. The condition rereads the property on every pass, not
				// upperBound.
				for (var i = upperBound / 20; i < MaxPossibleSpeedWithCurrentParams; i *= 1.03)
				{
					var serviceParameters = MapUserSelectionToServiceParameters();

					// Every test run uses a repeat count of -1 instead of the user's setting.
					serviceParameters.Repeats = -1;
					serviceParameters.NanometersPerSeconds = i;

					var result = Services.SmoothWavelengthSetterService.MoveFromAToB(serviceParameters);

					results.Add(result);

					Trace.WriteLineIf(!result.IsSuccess,serviceParameters.NanometersPerSeconds + ": " + result.ErrorMessage);
					// Adds a short pause between consecutive service calls.
					Thread.Sleep(5);
				}

				Trace.WriteLine("test failed: " + results.Count(x => !x.IsSuccess) + "/" + results.Count);
			});
		}
		#endregion

		#endregion

		/// <summary>
		/// Shared by the polling loop and Dispose; cancelling it is the only way the loop ends.
		/// </summary>
		private readonly CancellationTokenSource _CloseCTS = new CancellationTokenSource();

		private async Task RefreshAsync(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// When Dispose cancels, this delay throws a cancellation exception that ends the
				// loop. Because the constructor does not await the task, that exception stays on
				// the task.
				await Task.Delay(ServerPollPeriod, cancellationToken);

				// Status is left unchanged while disconnected, so the last value stays visible.
				if (Services.IsConnected)
				{
					try
					{
						SmoothSetterStatus = Services.SmoothWavelengthSetterService.GetStatus();
					}
					catch (Exception e)
					{
						// A failed poll clears the status, so the next scan start no longer sees
						// IsRunning from an older poll.
						SmoothSetterStatus = null;
					}
				}
			}
		}

		/// <summary>
		/// Loads motor debug info saved as JSON from a file and shows it as the active scan,
		/// without contacting the service.
		/// </summary>
		public void TestFile(string filename)
		{
			var contents = File.ReadAllText(filename);

			var info = JsonConvert.DeserializeObject<SmoothWavelengthSettingMotorsDebugInfo>(contents);

			ActiveScanInfo = new SingleScanInformation(info);
		}

		#region IDisposable Support
		/// <summary>
		/// Makes repeated Dispose calls no-ops after the first.
		/// </summary>
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Field initializers run before the constructor body, so this period is already set when
		/// the constructor starts polling.
		/// </summary>
		private TimeSpan ServerPollPeriod = TimeSpan.FromMilliseconds(300);

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Cancels only on explicit disposal, which stops the status polling loop.
					_CloseCTS?.Cancel();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}

}
