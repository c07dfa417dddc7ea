/*
 * Keeps the OPA shutter (index 0) and the laser output in step with the emission shutters of the
 * 1030nm, signal and idler output channels. The constructor finds those shutters, subscribes to
 * their IsOpen changes, closes every found output shutter and starts two periodic callbacks.
 * Opening signal or idler opens the OPA shutter and enables laser output. When both are closed,
 * the OPA shutter closes, unless keep-warm is on below access level 100; then it stays open and
 * LastTimeOutputWasEnabled restarts a timer. CheckForOPAShutter closes it once
 * KeepOPAWarmTimerMinutes have passed since that restart, and LogKeepOPAWarm reports the time
 * left.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Garlic;
using LightComposer.Configuration;
using LightComposer.OutputControl;
using Serilog;
using Utils;
using OutputControlViewModel = LightComposer.OutputControl.OutputControlViewModel;

namespace LightComposer.Setters.ShutterSetter
{
    public class ShutterSupervisor
    {
        private readonly SecondaryShutterViewModel? _1030Shutter;
        private readonly SecondaryShutterViewModel? _sigShutter;
        private readonly SecondaryShutterViewModel? _idlShutter;
        private readonly SecondaryShutterViewModel _opaShutter;
        private readonly LaserControlViewModel? _laserControl;
        private DateTime _lastTimeOutputWasEnabled;
        private ILogger Logger { get; }

        /// <summary>
        /// Holds the start of the keep-warm timer. The setter logs only when the value changes, so
        /// each restart with a new DateTime.Now writes a log entry.
        /// </summary>
        private DateTime LastTimeOutputWasEnabled
        {
            get => _lastTimeOutputWasEnabled;
            set
            {
                if (value == _lastTimeOutputWasEnabled) return;
                Logger.Information($"KeepLaserWarm is enabled, shutter with index: {_opaShutter.Index} " +
                                   $"will not close and remain open at least for {MainConfiguration.KeepOPAWarmTimerMinutes} minutes");
                _lastTimeOutputWasEnabled = value;
            }
        }

        private ExtendedOPAConfiguration MainConfiguration { get; }
        private readonly OutputControlViewModel? _outputControlFor1030;

        /// <summary>
        /// A shutter that was not found counts as not open, so with neither signal nor idler found
        /// this is false.
        /// </summary>
        private bool IdlerOrSigIsOpen => (_idlShutter != null && _idlShutter.IsOpen) || (_sigShutter != null && _sigShutter.IsOpen);

        /// <summary>
        /// A shutter that was not found counts as closed, so with neither signal nor idler found
        /// this is always true.
        /// </summary>
        private bool IdlerAndSigIsClosed => ((_idlShutter != null && _idlShutter.IsClosed) || _idlShutter == null)
                                            && ((_sigShutter != null && _sigShutter.IsClosed) || _sigShutter == null);


        public ShutterSupervisor(
            Locator topas, 
            ObservableCollection<OutputControlViewModel> outputControls, 
            ExtendedOPAConfiguration mainConfiguration, ILogger logger)
        {
            MainConfiguration = mainConfiguration;
            Logger = logger;
            _laserControl = topas.LaserControlViewModel;
            
            // Takes the first channel whose name contains "1030nm" and leaves null when none
            // matches; the same first-match rule holds for the exact "SIG" and "IDL" interaction
            // lookups below.
            _outputControlFor1030 = outputControls
                .FirstOrDefault(x => x.ChannelSettings.GeneralSettings.ChannelName.Contains("1030nm"));

            _1030Shutter = _outputControlFor1030?.EmissionShutter;

            _sigShutter = outputControls
                .FirstOrDefault(x => x.ChannelSettings.GeneralSettings.Interaction.Equals("SIG"))?.EmissionShutter;

            _idlShutter = outputControls
                .FirstOrDefault(x => x.ChannelSettings.GeneralSettings.Interaction.Equals("IDL"))?.EmissionShutter;

            // The null-forgiving operator hides a missing index-0 shutter; the constructor and
            // both state-change handlers still test it for null.
            _opaShutter = topas.ShuttersViewModel.Shutters
                .FirstOrDefault(x => x.Index == 0)!;

            if (_1030Shutter != null)
            {
                _1030Shutter.PropertyChanged += ShutterPropertyChanged;
            }


            if (_sigShutter != null)
            {
                _sigShutter.PropertyChanged += ShutterPropertyChanged;
            }

            if (_idlShutter != null)
            {
                _idlShutter.PropertyChanged += ShutterPropertyChanged;
            }

            // Outputs are closed before the keep-warm step, so start-up begins with no emission
            // shutter open.
            CloseAllOutputShutter();
            
            // With keep-warm on and below access level 100, start-up opens the OPA shutter and
            // starts the timer, so it stays open for KeepOPAWarmTimerMinutes with no output in
            // use.
            if (_opaShutter != null && !Globals.AccessLevelManager.HasAtLeastLevel100)
            {
                if (MainConfiguration.KeepOPAWarm)
                {
                    LastTimeOutputWasEnabled = DateTime.Now;
                    if (_opaShutter.IsClosed)
                    {
                        _opaShutter.IsOpen = true;
                    }
                }
            }
            
            
            // Each helper gets an interval and a callback; the instances are not stored in this
            // class.
            new UpdateStateHelper(TimeSpan.FromSeconds(10), CheckForOPAShutter);
            new UpdateStateHelper(TimeSpan.FromMinutes(5), LogKeepOPAWarm);

            if (MainConfiguration.KeepOPAWarm && Globals.AccessLevelManager.HasAtLeastLevel100)
            {
                Logger.Warning("Keep OPA warm is enabled but Light Composer is in engineering mode, " +
                               "Keep OPA warm is disabled while in engineering mode.");
            }
        }

        private void LogKeepOPAWarm()
        {
            // Logs only while signal and idler are closed and the timer is still running. The time
            // left is the absolute difference of elapsed minutes and the limit: with a 30-minute
            // limit and 12 minutes elapsed it reports 18.
            if (IdlerAndSigIsClosed && !Globals.AccessLevelManager.HasAtLeastLevel100)
            {
                if ((DateTime.Now - LastTimeOutputWasEnabled).TotalMinutes <
                    MainConfiguration.KeepOPAWarmTimerMinutes && _opaShutter.IsOpen && MainConfiguration.KeepOPAWarm)
                {
                    Logger.Information($"KeepLaserWarm is enabled, shutter with index: {_opaShutter.Index} " +
                                       $"will remain open for {Math.Abs((DateTime.Now - LastTimeOutputWasEnabled).TotalMinutes - MainConfiguration.KeepOPAWarmTimerMinutes)} minutes");
                }
            }
        }

        private void CheckForOPAShutter()
        {
            // A limit of zero or less, keep-warm off, or level-100 access makes this check do
            // nothing.
            if (!(MainConfiguration.KeepOPAWarm && MainConfiguration.KeepOPAWarmTimerMinutes > 0
                                                    && !Globals.AccessLevelManager.HasAtLeastLevel100))
            {
                return;
            }

            // Seconds are compared with the limit times 60: a 20-minute limit closes the shutter
            // once more than 1200 s have elapsed.
            var extraTime = (DateTime.Now - LastTimeOutputWasEnabled).TotalSeconds;

            // The 1030 shutter is not checked here, so the OPA shutter can close on timeout while
            // 1030 is open.
            if (_opaShutter.IsOpen && IdlerAndSigIsClosed && extraTime > MainConfiguration.KeepOPAWarmTimerMinutes * 60)
            {
                Logger.Information("KeepLaserWarm is enabled but timer has elapsed" +
                                   $" and shutter with index: {_opaShutter.Index} " +
                                   $"will be closed");
                _opaShutter.IsClosed = true;
            }
        }


        private void CloseAllOutputShutter()
        {
            if (_1030Shutter != null)
            {
                _1030Shutter.IsClosed = true;
            }

            if (_sigShutter != null)
            {
                _sigShutter.IsClosed = true;
            }

            if (_idlShutter != null)
            {
                _idlShutter.IsClosed = true;
            }
        }

        private void ShutterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsOpen changes are handled; the two checks below are independent, so a sender
            // matching both would run both handlers.
            if (!e.PropertyName.Equals("IsOpen") || sender == null) return;

            if (sender == _1030Shutter)
            {
                Shutter1030StateChanged();
            }
            if (sender == _idlShutter || sender == _sigShutter)
            {
                SigOrIdlShutterStateChanged();
            }
        }

        private void SigOrIdlShutterStateChanged()
        {
            if (_opaShutter == null || _laserControl == null)
            {
                return;
            }

            // Opening either signal or idler opens the OPA shutter and enables laser output, each
            // only when not already in that state.
            if (IdlerOrSigIsOpen && _opaShutter.IsClosed)
            {
                _opaShutter.IsOpen = true;
            }

            if (IdlerOrSigIsOpen && !_laserControl.IsOutputEnabled)
            {
                _laserControl.IsOutputEnabled = true;
            }

            // Keep-warm restarts the timer instead of closing the OPA shutter; CheckForOPAShutter
            // closes it later.
            if (IdlerAndSigIsClosed && _opaShutter.IsOpen)
            {
                if (!Globals.AccessLevelManager.HasAtLeastLevel100 && MainConfiguration.KeepOPAWarm &&
                    MainConfiguration.KeepOPAWarmTimerMinutes > 0)
                {
                    LastTimeOutputWasEnabled = DateTime.Now;
                }
                else
                {
                    _opaShutter.IsClosed = true;
                }

                // With 1030 still open, output is set enabled again after a 500 ms pause that
                // blocks the calling thread.
                if (_1030Shutter != null && _1030Shutter.IsOpen)
                {
                    Thread.Sleep(500);
                    _laserControl.IsOutputEnabled = true;
                }
            }
            
            // In keep-warm mode this handler never disables laser output.
            if (!Globals.AccessLevelManager.HasAtLeastLevel100 && MainConfiguration.KeepOPAWarm &&
                MainConfiguration.KeepOPAWarmTimerMinutes > 0)
            {
                return;
            }

            // Output is turned off only when a 1030 shutter exists and is closed; with no 1030
            // channel found it stays enabled.
            if (IdlerAndSigIsClosed && _1030Shutter != null && _1030Shutter.IsClosed && _laserControl.IsOutputEnabled)
            {
                _laserControl.IsOutputEnabled = false;
            }
        }

        private void Shutter1030StateChanged()
        {
            if (_1030Shutter == null || _laserControl == null || _opaShutter == null)
            {
                return;
            }

            if (_1030Shutter.IsOpen && !_laserControl.IsOutputEnabled)
            {
                _laserControl.IsOutputEnabled = true;
            }

            // In keep-warm mode, closing the 1030 shutter while its output control is not
            // activated keeps or reopens the OPA shutter and restarts the timer, as long as signal
            // and idler are closed. It then returns without touching laser output.
            if (!_outputControlFor1030!.IsActivated && _1030Shutter.IsClosed && !Globals.AccessLevelManager.HasAtLeastLevel100 && 
                MainConfiguration.KeepOPAWarm && MainConfiguration.KeepOPAWarmTimerMinutes > 0)
            {
                if (IdlerAndSigIsClosed)
                {
                    if (_opaShutter.IsClosed)
                    {
                        _opaShutter.IsOpen = true;
                    }
                    LastTimeOutputWasEnabled = DateTime.Now;
                }

                return;
            }

            // This is reached without keep-warm, or while the 1030 output is activated. Closing
            // the 1030 shutter then turns laser output off, but only when signal and idler are
            // also closed.
            if (_1030Shutter.IsClosed && IdlerAndSigIsClosed && _laserControl.IsOutputEnabled)
            {
                _laserControl.IsOutputEnabled = false;
            }
        }
    }
}
