/*
 * Opens or closes shutters through the shutter interlock service, identified by integer index.
 * Helpers cover an explicit output list, every configured shutter except the output one, restoring
 * a saved index-to-open map, and a short wait for a safety closure to clear. The shutter set comes
 * from WavelengthSetterConfiguration: index 0, the AdditionalShutters and, optionally, the output
 * shutter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Garlic;
using LightComposer.Setters.OutputSetter;
using LightComposer.Setters.OutputSetter.Models;
using Mint.Abstractions;
using Serilog;
using Utils;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Setters.ShutterSetter
{
	public static class ShutterSetterHelper
	{
		/// <summary>
		/// An empty list returns before logging. The try wraps the whole loop, so the first
		/// exception is logged and the remaining shutters are left unchanged.
		/// </summary>
		public static void SetOutputShutters(bool toOpen, ILogger logger, List<int> outputShutters, Locator topas)
		{
			if (outputShutters.Count == 0)
			{
				return;
			}

			logger.Information("Setting output shutter to {isOpen} state", toOpen ? "open" : "closed");

			try
			{
				foreach (var outputShutter in outputShutters)
				{
					topas.ServicesProvider.ShutterInterlockService.SetOpenCloseIndexedShutter(new IndexedShutterMinimalState
					{
						Index = outputShutter,
						IsShutterOpen = toOpen
					});
				}
			}
			catch (Exception e)
			{
				logger.Error("Failed opening the shutter with exception: {exception}", e);
				exceptionLogger.logException(e);
			}
		}

		/// <summary>
		/// Only ProtocolException is caught, per shutter, and recorded on output through Fail. The
		/// loop then moves on. Any other exception propagates.
		/// </summary>
		public static SetOutputResult SetAllShuttersExceptOutput(bool toOpen, Locator topas, Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc, ILogger logger, SetOutputResult output)
		{
			// Despite its name, toSkip holds the shutters to change, with the output shutter
			// already removed.
			var toSkip = GetShuttersToChangeStateWithoutOutput(wavelengthSetterConfigurationFunc);

			if (wavelengthSetterConfigurationFunc().HasOutputShutter)
			{
				logger.Information($"Ignoring shutter: {wavelengthSetterConfigurationFunc().OutputShutterIndex}");
			}

			foreach (var shutter in toSkip)
			{
				logger.Information($"Setting shutter with index: {shutter} to open");

				try
				{
					topas.ServicesProvider.ShutterInterlockService.SetOpenCloseIndexedShutter(new IndexedShutterMinimalState { Index = shutter, IsShutterOpen = toOpen });
				}
				catch (ProtocolException pe)
				{
					logger.Error($"Could not communicate with shutter: id - {shutter}");
					logger.Error(pe.ToString());
					output.Fail($"Could not communicate with shutter: id - {shutter}");
				}
			}

			return output;
		}

		/// <summary>
		/// With skipOpaShutter set, index 0 is skipped only when its saved value is open. A saved
		/// closed value for index 0 is still applied.
		/// </summary>
		public static void RestoreShutterState(IReadOnlyDictionary<int, bool> indexToOpenDictionary, LeanLocator topas, OutputSetter.OutputSetter outputSetter, bool skipOpaShutter)
		{
			foreach (var shutter in indexToOpenDictionary)
			{
				if (skipOpaShutter && shutter.Key == 0 && indexToOpenDictionary.FirstOrDefault(x => x.Key == 0).Value)
				{
					continue;
				}

				outputSetter.Logger.Information($"Setting shutter: {shutter.Key} to: {shutter.Value}");
				topas.ServicesProvider.ShutterInterlockService.SetOpenCloseIndexedShutter(new IndexedShutterMinimalState
				{
					Index = shutter.Key,
					IsShutterOpen = shutter.Value
				});
			}
		}

		/// <summary>
		/// Polls the temporary safety closure up to 20 times, 100 ms apart, so it waits about 2 s.
		/// It returns quietly whether the closure has cleared or not. Cancellation during a delay
		/// throws from Task.Delay.
		/// </summary>
		public static async Task WaitForShutterToOpen(LeanLocator topas, CancellationToken cancellationToken)
		{
			for (var i = 0; i < 20; i++)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}

				await Task.Delay(100, cancellationToken);

				if (!topas.OutputControlViewModel.IsShutterTemporarilyClosedDueSafetyReasons)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Example: output shutter 2 with AdditionalShutters [1, 2] gives candidates [0, 1, 2] and
		/// returns [0, 1]. Index 0 is always a candidate unless it is the output shutter.
		/// </summary>
		private static List<int> GetShuttersToChangeStateWithoutOutput(Func<WavelengthSetterConfiguration> wavelengthSetterConfigurationFunc)
		{
			var toSkip = new List<int>();

			if (wavelengthSetterConfigurationFunc().HasOutputShutter)
			{
				toSkip.Add(wavelengthSetterConfigurationFunc().OutputShutterIndex);
			}

			var all = new List<int> { 0 };
			all.AddRange(wavelengthSetterConfigurationFunc().AdditionalShutters);

			return all.Where(d => !toSkip.Contains(d)).ToList();
		}
	}
}
