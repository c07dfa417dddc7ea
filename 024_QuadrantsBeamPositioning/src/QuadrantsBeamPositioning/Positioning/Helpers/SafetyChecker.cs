/*
 * Keeps a list of safety errors for a bound UI and fills it by checking each beam reading and
 * motor position against SafetySettings limits. Each check owns a fixed error id: when its limit
 * is broken it adds or refreshes that id, otherwise it drops the id's non-critical entry. All
 * changes to Errors go through ChangeErrors, so they run on the context captured when the checker
 * was built. HasErrors and HasCriticalErrors are recomputed from the whole list after every add or
 * remove. Critical entries are left in place by the checks, so only ClearErrors removes them.
 */
using PostSharp.Patterns.Model;
using Serilog;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Threading;
using QuadrantsBeamPositioning.Configuration;
using System.Linq;
using BeamPositioning.Models;
using Utils;
using QuadrantsBeamPositioning.Positioning.Models;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    /// <summary>
    /// The PostSharp aspect raises PropertyChanged when properties such as HasErrors and
    /// HasCriticalErrors are set, so bindings to them, and to ErrorColor which reads
    /// HasCriticalErrors, can refresh.
    /// </summary>
    [NotifyPropertyChanged]
    public class SafetyChecker : INotifyPropertyChanged
    {
        /// <summary>
        /// Listeners are held weakly, so subscribing does not keep a view alive through the
        /// checker.
        /// </summary>
        [WeakEvent]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [PostSharpCommand]
        public System.Windows.Input.ICommand ShowSelectedErrorDescriptionCommand { get; private set; }

        /// <summary>
        /// Looks an error up by name and shows the first match; an unknown name shows nothing.
        /// Being async void, a failure in the dialog does not reach the caller.
        /// </summary>
        public async void ShowSelectedErrorDescription(string errorName)
        {
            var error = Errors.FirstOrDefault(e => e.ErrorName == errorName);

            if(error != null)
                await GlobalSettings.ShowDialog.ShowErrorAsync(error.ErrorDescription);
        }

        /// <summary>
        /// Red when any critical error is present, otherwise orange. A new brush is built on each
        /// read. Typed object, so the checker's properties can be listed where WPF is missing.
        /// </summary>
        public object ErrorColor => HasCriticalErrors ? new SolidColorBrush(Color.FromRgb(248, 53, 53)) : new SolidColorBrush(Color.FromRgb(248, 182, 85));
        
        [PostSharpCommand]
        public ICommand ClearErrorsCommand { get; private set; }   
        
        /// <summary>
        /// Holds at most one entry per ErrorId, because AddError updates an existing id instead of
        /// adding a second entry.
        /// </summary>
        public ObservableCollection<SafetyError> Errors { get; } = new ObservableCollection<SafetyError>();

        /// <summary>
        /// Both flags are derived from Errors after each add or remove, and ClearErrors resets them
        /// to false.
        /// </summary>
        public bool HasCriticalErrors { get; private set; }
        public bool HasErrors { get; private set; }

        private Serilog.ILogger Logger { get; } 

        /// <summary>
        /// The context of the thread that built the checker: the UI thread's in the program, none
        /// where no UI runs.
        /// </summary>
        private SynchronizationContext UiContext { get; } = SynchronizationContext.Current;

        public SafetyChecker(Serilog.ILogger logger)
        {
            Logger = logger;           
            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// The collection is bound to the UI, so it is only changed on the UI thread; Send blocks
        /// until the change is done.
        /// </summary>
        private void ChangeErrors(Action change)
        {
            // With no captured context, or when already on that context, the change runs inline.
            // Otherwise Send makes the calling thread wait until the UI thread has applied it.
            if (UiContext == null || SynchronizationContext.Current == UiContext)
                change();
            else
                UiContext.Send(_ => change(), null);
        }

        public void ClearErrors()
        {
            ChangeErrors(() =>
            {
                Errors.Clear();
            });

            // The flags are reset only after the collection has been emptied, so they never report
            // errors that are no longer listed.
            HasCriticalErrors = false;
            HasErrors = false;
        }

        /// <summary>
        /// The first report of an id is added and logged once, as an error when critical and as a
        /// warning otherwise. Later reports update it in place. For example, two low-power readings
        /// in a row give one 402 entry with ReportCount raised once and a single warning in the
        /// log.
        /// </summary>
        private void AddError(int errorId, string errorName, string errorDescription, ErrorSeverity severity)
        {
            var error = new SafetyError
            {
                ErrorId = errorId,
                ErrorName = errorName,
                ErrorDescription = errorDescription,
                Severity = severity
            };

            if (!Errors.Any(e => e.ErrorId == errorId))
            {
                ChangeErrors(() =>
                {
                    Errors.Add(error);
                });

                if (severity == ErrorSeverity.Critical)
                {
                    Logger.Error(errorDescription);
                }
                else
                {
                    Logger.Warning(errorDescription);
                }
            }
            else
            {
                // A repeat replaces the text and severity, so the description shows the newest
                // numbers. It is not logged again.
                SafetyError existingError = Errors.First(e => e.ErrorId == errorId);
                existingError.ErrorName = errorName;
                existingError.ErrorDescription = errorDescription;
                existingError.Severity = severity;
                existingError.ReportCount++;
            }

            // The scan covers the whole list, not only this error, so an update that changes an
            // entry's severity is reflected.
            HasCriticalErrors = Errors.Any(e => e.Severity == ErrorSeverity.Critical);
            HasErrors = Errors.Any();
        }

        private void RemoveErrorsIfNotSevere(int errorId)
        {
            // ToList takes a snapshot first, because removing from Errors while the Where query is
            // still enumerating it would fail. Each removal is sent to the UI context on its own.
            Errors.Where(e => e.ErrorId == errorId && e.Severity != ErrorSeverity.Critical).ToList().ForEach(e =>
            {
                ChangeErrors(() =>
                {
                    Errors.Remove(e);
                });
            });

            HasCriticalErrors = Errors.Any(e => e.Severity == ErrorSeverity.Critical);
            HasErrors = Errors.Any();
        }

        /// <summary>
        /// Runs four independent checks with ids 401 to 404. When a check is switched off, or needs
        /// feedback that is disabled, its non-critical entry is removed on this reading.
        /// </summary>
        public void PerformPositionSafetyCheck(BeamPosition newPosition, BeamPosition lastPosition, bool isFeedbackEnabled, SafetySettings settings)
        {
            //beam diameter change
            if ((settings.LimitBeamDiameterChange && newPosition.CanMeasureDiameter) && isFeedbackEnabled)
            {
                int errorId = 401;

                // Only the X diameter is compared, as a relative change. For example, last 2.0 and
                // new 2.3 give 0.15 × 100 = 15, which breaks a 10 percent limit.
                if (Math.Abs((newPosition.DiameterX - lastPosition.DiameterX) / lastPosition.DiameterX) * 100 > settings.MaxBeamDiameterChangePercentage)
                {
                    AddError(errorId, "Beam diameter deviation", $"Beam diameter deviation larger than {settings.MaxBeamDiameterChangePercentage}% was detected.", ErrorSeverity.Critical);
                }
                else
                {
                    // Error 401 is always added as critical, so this call leaves an existing 401
                    // entry in place.
                    RemoveErrorsIfNotSevere(errorId);
                }
            }
            else
            {
                RemoveErrorsIfNotSevere(401);
            }

            //min beam power
            if (settings.MinPowerLimit)
            {
                int errorId = 402;

                // A reading exactly equal to MinPowerRequired passes.
                if (newPosition.Intensity < settings.MinPowerRequired)
                {
                    AddError(errorId, "Beam power too low", $"Beam power is too low. Beam stabilization is paused. \n Power: {newPosition.Intensity.ToString("N3")}.\n Minimum is {settings.MinPowerRequired}.", ErrorSeverity.Mild);
                }
                else
                {
                    RemoveErrorsIfNotSevere(errorId);
                }
            }
            else
            {
                RemoveErrorsIfNotSevere(402);
            }

            //fast jump
            if (settings.IgnoreFastJumps && isFeedbackEnabled)
            {
                int errorId = 403;

                // Each axis is tested separately rather than by straight-line distance. With last
                // (0,0), new (0.4,0.4) and a limit of 0.5 there is no jump, even though the
                // diagonal is about 0.57.
                if (Math.Abs(lastPosition.Y - newPosition.Y) > settings.FastJumpDistance || Math.Abs(lastPosition.X - newPosition.X) > settings.FastJumpDistance)
                {
                    AddError(errorId, "Fast jump detected", $"Fast jump detected. \n Last position: {lastPosition.X.ToString("N2")},{lastPosition.Y.ToString("N2")}. \n New position: {newPosition.X.ToString("N2")},{newPosition.Y.ToString("N2")}. \n Fast jump distance: {settings.FastJumpDistance}.", ErrorSeverity.Mild);
                }
                else
                {
                    RemoveErrorsIfNotSevere(errorId);
                }
            }
            else
            {
                RemoveErrorsIfNotSevere(403);
            }

            //limit position deviation
            if (settings.LimitPositionDeviation && isFeedbackEnabled)
            {
                int errorId = 404;

                // X and Y are compared against zero, so this check treats them as offsets from the
                // setpoint.
                if(Math.Abs(newPosition.Y) > settings.MaxDeviationFromSetpoint || Math.Abs(newPosition.X) > settings.MaxDeviationFromSetpoint)
                {
                    AddError(errorId, "Position deviation is too large", $"Position deviation is too large. Feedback was cancelled. \n Last position X:{lastPosition.X.ToString("N2")}, Y:{lastPosition.Y.ToString("N2")}. \n New position X:{newPosition.X.ToString("N2")},Y:{newPosition.Y.ToString("N2")}.  \n Max deviation: {settings.MaxDeviationFromSetpoint}.", ErrorSeverity.Critical);
                }
                else
                {
                    RemoveErrorsIfNotSevere(errorId);
                }
            }
            else
            {
                RemoveErrorsIfNotSevere(404);
            }
        }

        /// <summary>
        /// Unlike the position checks, when the limit or feedback is off this method does nothing,
        /// so an existing 405 entry is left as it is.
        /// </summary>
        public void PerformMotorPositionsSafetyCheck(double xMotorPos, double yMotorPos, double setpointX, double setpointY, bool isFeedbackEnabled, SafetySettings settings)
        {
            if (settings.LimitMotorPositions && isFeedbackEnabled)
            {
                int errorId = 405;

                // For example, setpoint X 10, motor X 10.6 and a maximum of 0.5 give a deviation
                // of 0.6, which adds critical error 405.
                if (Math.Abs(xMotorPos - setpointX) > settings.MaxMotorDeviationFromDefault || Math.Abs(yMotorPos - setpointY) > settings.MaxMotorDeviationFromDefault)
                {
                    AddError(errorId, "Motor positions are out of range", 
                        $"Motor positions are out of range. \n X: {xMotorPos}. Y: {yMotorPos}. \n Setpoint is X: {setpointX} Y: {setpointY} \n Max allowed deviation from setpoint is {settings.MaxMotorDeviationFromDefault}.",
                        ErrorSeverity.Critical);
                }
                else
                {
                    RemoveErrorsIfNotSevere(errorId);
                }
            }
        }
    }
}
