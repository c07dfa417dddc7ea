/*
 * Keeps a collection of per-shutter view models in step with the shutter interlock service. A
 * helper built with a 150 ms interval calls ReadShuttersState, which reads the service state and
 * merges it into Shutters by index, updating existing entries in place. Each new entry receives a
 * delegate that sends open/close requests for its own index back to the service through
 * SetOpenClosed. Disposing disposes the helper together with anything else collected in
 * StuffToDispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mint.Abstractions;
using PostSharp.Patterns.Xaml;
using System.Runtime.CompilerServices;
using System.Windows;
using Utils;


namespace Garlic
{
    /// <summary>
    ///     In progress view model for the interface
    /// </summary>
    public class ShuttersViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Connected properties

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _HasExtraVisibleShutters;

        private ServicesProvider Services { get; }
        private Utils.UpdateStateHelper Looper { get; }

        public bool HasExtraVisibleShutters
        {
            get => _HasExtraVisibleShutters;

            private set
            {
                if (_HasExtraVisibleShutters == value) return;
                _HasExtraVisibleShutters = value;
                OnPropertyChanged();
            }
        }

        public Utils.FullyObservableCollection<SecondaryShutterViewModel> Shutters { get; } =
            new Utils.FullyObservableCollection<SecondaryShutterViewModel>();

        private List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();

        #endregion

        #region As if constructor for user controls

        public ShuttersViewModel(ServicesProvider services)
        {
            Services = services;
            // The helper is set to ignore exceptions without logging them. ReadShuttersState
            // catches and logs failures of the service call itself.
            Looper = new Utils.UpdateStateHelper(TimeSpan.FromMilliseconds(150),
                                                 ReadShuttersState) {
                                                                          IgnoreExceptions = true,
                                                                          LogExceptions = false
                                                                      };
            StuffToDispose.Add(Looper);
        }

        #endregion

        #region periodic state updating

        private void ReadShuttersState()
        {
            // While disconnected, polling does nothing and Shutters keeps its last content.
            if (!Services.IsConnected) return;

            ShutterInterlockState state;
            try
            {
                // If the read fails, the error is logged and the collection stays unchanged until
                // the next tick.
                state = Services.ShutterInterlockService.GetState();
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
                return;
            }

            // Entries are matched by Index: a source shutter with a new index gets a new view
            // model, and a matched one gets UpdateState. Each mapper closure captures that
            // shutter's index for its open/close delegate.
            CollectionSyncHelpers.UpdateCollectionDispatch(
                target: Shutters,
                source: state.Shutters,
                sourceToTargetMapper: shutter => new SecondaryShutterViewModel(shutter.Index,
                                                                               open => SetOpenClosed(shutter.Index, open)),
                equalityChecker: (a, b) => a.Index == b.Index,
                ignoreOnTrue: t => true,
                updateExistingMatch: (t, s) =>
                {
                    t.UpdateState(s);
                });

            // This is true when any shutter other than index 0 is visible; for example, shutters 0
            // and 1 with shutter 1 hidden give false.
            HasExtraVisibleShutters = Shutters.Any(sh => sh.Index != 0 && !sh.IsHidden);
        }

        /// <summary>
        /// Service failures are logged and swallowed, so the view keeps showing the last observed
        /// state until polling reports otherwise.
        /// </summary>
        private void SetOpenClosed(int index, bool open)
        {
            try
            {
                Services.ShutterInterlockService.SetOpenCloseIndexedShutter(
                    new IndexedShutterMinimalState() { Index = index, IsShutterOpen = open });
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
            }
        }

        private void IndexedShutterChanged(Tuple<int, bool> obj)
        {
        }

        #endregion

        #region Dispose pattern

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Items are disposed only on the first call with disposing true, and later calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue) {
                if (disposing) {
                    StuffToDispose.ForEach(d => d.Dispose());
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    #endregion
}
