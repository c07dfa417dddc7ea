/*
 * Shows MahApps.Metro progress dialogs on the main window while a long operation runs. These cover
 * the laser server connecting, a motor moving and an output setter working. Each public method
 * opens a dialog, then runs a private loop on a thread-pool thread that checks its condition every
 * 100 ms and closes the dialog once the condition clears. Only the output dialog can be cancelled
 * by the user.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Garlic;
using LightComposer.Setters.OutputSetter;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using OutputSetter = LightComposer.Setters.OutputSetter.OutputSetter;

namespace LightComposer.Device.Helpers
{
    public static class DialogHelper
    {
        /// <summary>
        /// Null when the application's main window is not a MetroWindow.
        /// </summary>
        private static MetroWindow MainWindow => Application.Current.MainWindow as MetroWindow;

        public static async Task LaunchTopasServer(Locator topas)
        {
            var settings = new MetroDialogSettings
            {
                DialogMessageFontSize = 15, DialogTitleFontSize = 17
            };
            var controller =
                await MainWindow.ShowProgressAsync(
                    "Starting laser server",
                    "Please wait",
                    false,
                    settings);
            // The returned task completes only after the services provider reports IsConnected and
            // the dialog has closed.
            await Task.Run(() => CheckIfTopasServerIsRunning(controller, topas));
        }

        public static async Task ShowLaserConfiguringMessage(Locator topas, string message, int pvbsMotor)
        {
            var settings
                = new MetroDialogSettings { DialogMessageFontSize = 15, DialogTitleFontSize = 17 };
            var controller =
                await MainWindow.ShowProgressAsync(
                    "Reconfiguring laser",
                    message,
                    false,
                    settings);


            // pvbsMotor is the motor index passed to GetMotorIsMoving; the dialog closes once that
            // motor stops moving.
            await Task.Run(() => CheckForPvbsMotor(pvbsMotor, controller, topas));
        }

        public static async Task ShowSettingOutputMessage(double wavelength, double gdd,
            OutputSetter outputSetter,
            BeamPositioning.Models.IBeamStabilization outputBeamStabilizer)
        {
            string title;
            // NaN marks a value that is not being set, and such a value is left out of the title.
            // GDD is divided by 1000 for kfs², so wavelength 800 with gdd 5000 gives "wavelength:
            // 800 nm, GDD: 5 kfs²".
            if (double.IsNaN(wavelength))
            {
                title = $"Setting output - GDD: {gdd / 1000} kfs²";
            }
            else if (double.IsNaN(gdd))
            {
                title = $"Setting output - wavelength: {wavelength} nm";
            }
            else
            {
                title = $"Setting output - wavelength: {wavelength} nm, GDD: {gdd / 1000} kfs²";
            }

            var settings = new MetroDialogSettings
            {
                DialogMessageFontSize = 15, DialogTitleFontSize = 17
            };
            
            // The dialog is opened through the dispatcher so it runs on the UI thread; Invoke
            // returns the lambda's task, and awaiting it makes this method finish only when the
            // dialog closes.
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                var controller =
                    await MainWindow.ShowProgressAsync(title, "Please wait...", true, settings);
                await Task.Run(() => CheckIfOutputSettingFinished( controller, outputSetter, 
                    outputBeamStabilizer));
            });

        }

        private static async Task CheckIfOutputSettingFinished(
            ProgressDialogController controller,
            OutputSetter outputSetter,
            BeamPositioning.Models.IBeamStabilization outputBeamStabilizer)
        {
            while (outputSetter.IsWorking)
            {
                // Cancelling asks the setter to stop, but the loop keeps polling until IsWorking
                // is false, so the dialog stays open while stopping; StopSetting is called again
                // on each pass until then.
                if (controller.IsCanceled)
                {
                    controller.SetMessage("Canceling operation");
                    outputSetter.StopSetting(outputBeamStabilizer);
                }

                Thread.Sleep(100);
            }

            await controller.CloseAsync();
        }

        private static async Task CheckIfTopasServerIsRunning(
            ProgressDialogController controller, Locator topas)
        {
            while (!topas.ServicesProvider.IsConnected)
            {
                Thread.Sleep(100);
            }

            await controller.CloseAsync();
        }

        private static async Task CheckForPvbsMotor(int pvbsIndex,
            ProgressDialogController controller, Locator topas)
        {
            while (topas.ServicesProvider.MotorsService.GetMotorIsMoving(pvbsIndex))
            {
                Thread.Sleep(100);
            }

            await controller.CloseAsync();
        }
    }
}
