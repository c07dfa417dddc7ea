using System;
using System.Collections.Generic;
using BasicLaserInterface;
using Garlic;
using LightComposer.Device;
using Utils;

namespace LightComposer.OutputControl
{
    /// <summary>
    /// Owns a once-per-second polling helper that keeps
    /// DeviceViewModel.DeviceConfiguration.DeviceIsNotReady current from the Topas locator.
    /// </summary>
    public sealed class ChannelLopper : IDisposable
    {
        public ChannelLopper(Locator topas, DeviceViewModel deviceViewModel)
        {
            this.DeviceViewModel = deviceViewModel;
            this.Topas = topas;
        }

        #region private variables
        private bool _disposedValue;
        private Locator Topas { get; }
        private DeviceViewModel DeviceViewModel { get; }
        private List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();

        #endregion
        #region public methods
        public void ConfigureLooper()
        {
            var looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), this.LooperCallback) { IgnoreExceptions = true };
            // Kept here so Dispose stops it. Each ConfigureLooper call adds one more helper.
            this.StuffToDispose.Add(looper);
        }
        #endregion

        #region private methods

        private void LooperCallback()
        {
            var config = this.DeviceViewModel.DeviceConfiguration;

            // Ready only when services exist, are connected, and report no hardware failure, and
            // the laser control exists, is connected, and is not OnHV. A null Topas or services,
            // or a view model of another type, counts as not ready.
            var isReady = Topas?.ServicesProvider != null && Topas.ServicesProvider.IsConnected &&
                          !Topas.ServicesProvider.HasHardwareFailure &&
                          (Topas.OutputControlViewModel as Garlic.OutputControlViewModel)?.LaserControl != null &&
                          ((Garlic.OutputControlViewModel)Topas.OutputControlViewModel).LaserControl.IsConnected &&
                          ((Garlic.OutputControlViewModel)Topas.OutputControlViewModel).LaserControl.FullState
                              .ActualStatus != LaserStatus.OnHV;
            config.DeviceIsNotReady = !isReady;
        }
        #endregion

        #region Dispose Pattern
        // This code added to correctly implement the disposable pattern.
        private void Dispose(bool disposing)
        {
            // Repeat calls do nothing.
            if (_disposedValue) return;
            if (disposing)
            {
                // Null entries are skipped.
                this.StuffToDispose.ForEach(d => d?.Dispose());
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
