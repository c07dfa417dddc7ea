/*
 * Creates a device locator and connects it by serial number, and restarts the device's
 * application. If the restart call throws, a trace message is written instead.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Garlic;
using WCFRestHelpGenerator.Generator;

namespace LightComposer.Device.Helpers.TopasHelpers
{
    public static class TopasStateHandlers
    {
        public static void RestartTopasDevice(Locator topas)
        {
            try
            {
                topas.ServicesProvider.GeneralInformationService.RestartApplication();
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Could not restart Topas Device: {e}");
            }
        }

        public static LeanLocator CreateTopasFromSN(string sn, bool lean)
        {
            // Typed as LeanLocator so either kind can be returned; the lean flag picks which one
            // is built.
            LeanLocator topas = null;
            var ev = new AutoResetEvent(false);
            // The locator is built on the UI thread with that thread's SynchronizationContext, and
            // the connect call runs on a background task; the caller blocks on ev until
            // ConnectBySerialNumberNoWait returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                topas = lean ? new LeanLocator(new ShowDialogForActiveWindow(() => new misc.ShowDialogWithCurrentWindow()),SynchronizationContext.Current ) :
                    new Locator(new ShowDialogForActiveWindow(() => new misc.ShowDialogWithCurrentWindow()),SynchronizationContext.Current);
                Task.Factory.StartNew(() =>
                {
                    //Communicate with topas without any delays
                    topas.ServicesProvider.UseNewScopeForEachRESTCall = true;
                    topas.ServicesProvider.ConnectBySerialNumberNoWait(sn);
                    ev.Set();
                });
            });

            ev.WaitOne();
            return topas;
        }
    }
    
}
