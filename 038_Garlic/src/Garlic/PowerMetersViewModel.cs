/*
 * Keeps Meters in step with the device. The looper built in the constructor runs UpdateMeters,
 * which reads meter and power lock states from the services and hands SyncMeters to the
 * synchronization context captured at construction. Only SyncMeters and RemoveMeters change Meters
 * and metersMadeWith. Dispose stops the looper and turns off logging on every meter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Mint.Services;
using Utils;

namespace Garlic
{
    /// <summary>
    /// The power meters of the connected device and the power locks attached to them, read every
    /// 500 ms. A disabled one, made before the device's own is known, has no meters and reads
    /// nothing.
    /// </summary>
    public class PowerMetersViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly SynchronizationContext uiContext;
        private ServicesProvider Services { get; }
        private UpdateStateHelper Looper { get; }

        /// <summary>
        /// The power locks channel the meters were made with; meters of an older channel are made
        /// again.
        /// </summary>
        private IPowerFeedbacksService metersMadeWith;

        public FullyObservableCollection<SinglePowerMeterViewModel> Meters { get; } = new FullyObservableCollection<SinglePowerMeterViewModel>();

        public PowerMetersViewModel(ServicesProvider servicesProvider, IDeviceUserPreferencesProvider userPreferencesProvider, IShowDialog showDialogProvider)
        {
            // Captured on the constructing thread; when it is null there, OnUiContext runs actions
            // inline on the caller's thread.
            uiContext = SynchronizationContext.Current;
            Services = servicesProvider;
            // UpdateMeters is handed only to this looper, so a disabled instance, which has no
            // looper, never reads and never touches its null Services.
            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(500), UpdateMeters) { IgnoreExceptions = true, LogExceptions = false };
        }

        private PowerMetersViewModel()
        {
        }

        public static PowerMetersViewModel CreateDisabled()
        {
            return new PowerMetersViewModel();
        }

        private void UpdateMeters()
        {
            if (!Services.IsConnected)
                return;
            // Taken once, so the channel whose states were read is the same one that is compared
            // and given to new meters.
            var feedbacksService = Services.PowerFeedbacksService;
            var meters = Services.PowerMetersService.GetState();
            var feedbacks = feedbacksService.GetState();
            OnUiContext(() => SyncMeters(feedbacksService, meters, feedbacks));
        }

        /// <summary>
        /// Meters are matched by index; each gets the power lock that reads it, if any.
        /// </summary>
        private void SyncMeters(IPowerFeedbacksService feedbacksService, List<PowerMeterData> meters, List<PowerFeedbackData> feedbacks)
        {
            // A different channel object makes every meter be rebuilt, because each meter keeps
            // the service it was built with.
            if (!ReferenceEquals(feedbacksService, metersMadeWith))
            {
                RemoveMeters(Meters.ToList());
                metersMadeWith = feedbacksService;
            }
            // Example: shown meters 1 and 2, device reports 2 and 3; meter 1 is removed here, 2 is
            // updated and 3 is added below.
            RemoveMeters(Meters.Where(d => !meters.Any(m => m.Index == d.Index)).ToList());
            foreach (var data in meters)
            {
                var meter = Meters.FirstOrDefault(d => d.Index == data.Index);
                if (meter == null)
                {
                    meter = new SinglePowerMeterViewModel(feedbacksService) { Index = data.Index };
                    Meters.Add(meter);
                }
                // A meter with no power lock for its index gets null as its feedback.
                meter.NewDataAvailable(data, feedbacks.FirstOrDefault(d => d.PowerMeterIndex == data.Index));
            }
        }

        private void RemoveMeters(List<SinglePowerMeterViewModel> toRemove)
        {
            foreach (var meter in toRemove)
            {
                // Logging is turned off before the meter leaves the collection; callers pass a
                // copy, so removing does not change the list being walked.
                meter.IsLoggingEnabled = false;
                Meters.Remove(meter);
            }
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
            Looper?.Dispose();
            Meters.ToList().ForEach(d => d.IsLoggingEnabled = false);
        }
    }
}
