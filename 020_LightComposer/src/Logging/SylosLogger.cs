/*
 * Records instrument readings into a SylosLogHandler named "Main" on each LogValues pass. Each
 * pass logs every power meter's last value and validity flag, the wavelength and GDD from the
 * supplied delegates, and the open state of each visible shutter. The constructor passes LogValues
 * to an UpdateStateHelper with a one-second period. Dispose releases the helper first and then the
 * handler that LogValues writes into.
 */
using System;
using System.Linq;
using Mint.Abstractions;
using Garlic;
using System.Windows.Threading;
using Utils;
using SyviMex;

namespace LightComposer.Logging
{
    class SylosLogger: IDisposable
    {
        public SylosLogger(string logsRoot, ShuttersViewModel shutters, PowerMetersViewModel powerMeters, Func<double> getWL, Func<double> getGDD)
        {
            ShuttersViewModel = shutters;
            GetWavelength = getWL;
            PowerMeters = powerMeters;
            GetGDD = getGDD;
            Logger = new (logsRoot, "Main", Array.Empty<string>());
            Looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), LogValues);
        }
        private PowerMetersViewModel PowerMeters { get; }
        private Func<double> GetWavelength { get; }
        private Func<double> GetGDD { get; }
        private void LogValues()
        {
            // One timestamp is taken per pass, so all values logged in that pass share the same
            // time.
            DateTime now = DateTime.Now;
            // Power meters
            foreach (var meter in PowerMeters.Meters)
            {
                // Appends " power" unless the name already ends with "power", checked
                // case-insensitively. For example, "Pump" becomes "Pump power", while "Output
                // Power" stays as it is.
                string name = meter.Name.ToLowerInvariant().EndsWith("power") ? meter.Name : $"{meter.Name} power";
                Logger.LogMeasurementMaybeNewDataType(
                    name: name,
                    dateTime: now,
                    value: meter.LastMeasured.Value);
                // Validity is logged as its own series under the base name plus " IsValid", with 1
                // for valid and 0 for invalid.
                Logger.LogMeasurementMaybeNewDataType(
                    name: $"{name} IsValid",
                    dateTime: now,
                    value: meter.LastMeasured.IsValid ? 1 : 0);
            }

            // Wavelength and GDD
            Logger.LogMeasurementMaybeNewDataType(
                name: "Wavelength",
                dateTime: now,
                value: GetWavelength());
            Logger.LogMeasurementMaybeNewDataType(
                name: "GDD",
                dateTime: now,
                value: GetGDD());

            // Shutters
            ShuttersViewModel.Shutters
                .Select(d => d.GetState())
                .Where(d => !d.IsHidden)
                .ToList()
                .ForEach(d =>
                {
                    // Hidden shutters were filtered out above; an open shutter logs 1 and a closed
                    // one logs 0.
                    Logger.LogMeasurementMaybeNewDataType(
                        name: $"Shutter-{d.Name}",
                        dateTime: now,
                        value: d.IsShutterOpen ? 1 : 0);
                });
        }

        private UpdateStateHelper Looper { get; }
        private ShuttersViewModel ShuttersViewModel { get; }
        private SylosLogHandler Logger { get; }
        
        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls, so the second and any later calls do nothing.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    Looper?.Dispose();
                    Logger?.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
