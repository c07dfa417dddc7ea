/*
 * Controls the lifetime of device connections: it asks a connected device to restart and creates a
 * new locator connected by serial number. Creation builds the locator on the WPF dispatcher
 * thread, then connects on a background task while the caller waits.
 */
using System;
using System.Threading; using System.Threading.Tasks; using System.Windows;
using Garlic;
using Serilog;

namespace LightComposer.Device.TopasHelpers;

public static class TopasStateHandlers
{
	public static void RestartTopasDevice(Locator topas)
	{
		try
		{
			topas.ServicesProvider.GeneralInformationService.RestartApplication();
		}
		catch (Exception ex)
		{
			// A failed restart request is only written to trace and never reaches the caller.
			System.Diagnostics.Trace.WriteLine($"Could not restart Topas Device: {ex}");
		}
	}

	public static LeanLocator CreateTopasFromSN(string sn, bool lean)
	{
		LeanLocator topas = null;
		AutoResetEvent ev = new AutoResetEvent(false);
		// The locator is built inside the dispatcher call, so the captured SynchronizationContext
		// is the UI thread's. Each branch of the lean flag creates a different type.
		Application.Current.Dispatcher.Invoke(() =>
		{
			topas = lean ? new LeanLocator(new ShowDialogForActiveWindow(() => new misc.ShowDialogWithCurrentWindow()), SynchronizationContext.Current) : new Locator(new ShowDialogForActiveWindow(() => new misc.ShowDialogWithCurrentWindow()), SynchronizationContext.Current);

			Task.Factory.StartNew(() =>
			 {
				 topas.ServicesProvider.UseNewScopeForEachRESTCall = true;
				 // ev.Set runs only after the scope flag is set and the no-wait connect call
				 // returns. The caller is released at that point, not when the connection is
				 // established.
				 topas.ServicesProvider.ConnectBySerialNumberNoWait(sn);
				 ev.Set();
			 });
		});
		// This blocks the calling thread until the background task signals.
		ev.WaitOne();
		return topas;
	}

}
