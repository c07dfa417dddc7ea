/*
 * Polls the connected device's ambient sensors service and mirrors its sensor list into Sensors.
 * The Looper calls UpdateSensors with a one-second period. Each round reuses or rebuilds the REST
 * channel for the current address, reads the state, and merges it into Sensors by Index through
 * uiContext. The channel is kept between rounds and aborted when the address changes or on
 * Dispose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using Mint.Services;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The ambient sensors (temperature, humidity, ...) of the connected device, read every
    /// second from its ambient sensors service.
    /// </summary>
    public class AmbientSensorsViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

        private readonly SynchronizationContext uiContext;
        private ServicesProvider Services { get; }
        private UpdateStateHelper Looper { get; }

        /// <summary>
        /// Made for the address the device answers at; made again when it changes.
        /// </summary>
        private IAmbientSensorsService service;
        private string serviceAddress;

        public FullyObservableCollection<AmbientSensorData> Sensors { get; } = new FullyObservableCollection<AmbientSensorData>();

        public AmbientSensorsViewModel(ServicesProvider servicesProvider, IShowDialog showDialogProvider)
        {
            // Captured at construction, so the view model must be made on the UI thread for merges
            // to be posted there; with no context the merge runs on the polling thread.
            uiContext = SynchronizationContext.Current;
            Services = servicesProvider;
            // IgnoreExceptions and LogExceptions are set so a failed round is neither rethrown nor
            // logged by the helper.
            Looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), UpdateSensors) { IgnoreExceptions = true, LogExceptions = false };
        }

        private void UpdateSensors()
        {
            // While disconnected no request is made and Sensors keeps its last content.
            if (!Services.IsConnected)
                return;
            // Read before posting, so only the merge runs on the UI thread.
            var state = Service().GetState();
            OnUiContext(() =>
            {
                // ToList copies the entries to remove first, since removing from Sensors while
                // enumerating it would fail.
                foreach (var sensor in Sensors.Where(d => !state.Sensors.Any(s => s.Index == d.Index)).ToList())
                    Sensors.Remove(sensor);
                foreach (var data in state.Sensors)
                {
                    var sensor = Sensors.FirstOrDefault(d => d.Index == data.Index);
                    if (sensor == null)
                    {
                        // A new index is added as the received object; known indexes are updated
                        // field by field so bound items stay the same objects.
                        Sensors.Add(data);
                        continue;
                    }
                    sensor.Name = data.Name;
                    sensor.Type = data.Type;
                    sensor.RequiredAccessLevel = data.RequiredAccessLevel;
                    sensor.MeasuredValue = data.MeasuredValue;
                    sensor.IsCurrentlyActive = data.IsCurrentlyActive;
                    sensor.IsWithinAllowedRange = data.IsWithinAllowedRange;
                    sensor.CloseShuttersIfExceedsMax = data.CloseShuttersIfExceedsMax;
                }
            });
        }

        private IAmbientSensorsService Service()
        {
            // Rebuilt on every call from IP, port and serial number, so a connection to another
            // device is noticed on the next round.
            var address = MintServicesPaths.ServiceAddress(Services.IpAddress, Services.MintServicesPort, Services.SerialNumber, MintServicesPaths.AmbientSensors);
            if (service == null || address != serviceAddress)
            {
                (service as ICommunicationObject)?.Abort();
                service = RestClientUtils.CreateHttpJsonBinding<IAmbientSensorsService>(SendTimeout, new Uri(address));
                serviceAddress = address;
            }
            return service;
        }

        private void OnUiContext(Action action)
        {
            if (uiContext == null)
                action();
            else
                uiContext.Post(_ => action(), null);
        }

        public void Dispose()
        {
            Looper.Dispose();
            (service as ICommunicationObject)?.Abort();
        }
    }
}
