/*
 * Exposes two commands that start and stop PID parameter measurement for one power feedback
 * through IPowerFeedbacksService. The configuration and service are fixed at construction. Both
 * commands are enabled only when a service was supplied.
 */
namespace Garlic
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.Runtime.CompilerServices;

    using PostSharp.Patterns.Xaml;

    using Utils;

    using Mint.Services;
    using Mint.Sensing;

    [DependencyObjectAspect]
    public class PowerFeedbackConfigurationViewModel : INotifyPropertyChanged
    {
        #region Events and Notifications

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        /// <summary>
        /// Set once in the constructor and never null-checked, so a null configuration fails only
        /// when a command runs.
        /// </summary>
        private PowerFeedbackConfiguration Conf { get;  }
        private IPowerFeedbacksService PowerFeedbacksService { get; }

        /// <summary>
        /// powerFeedbacksService may be null, as the view passes it when no editor is set; the Can
        /// properties then report false.
        /// </summary>
        public PowerFeedbackConfigurationViewModel(PowerFeedbackConfiguration conf, IPowerFeedbacksService powerFeedbacksService)
        {
            PostSharpCommandBinder.BindCommands(this);
            Conf = conf;
            PowerFeedbacksService = powerFeedbacksService;
        }

        #region Commands

        [PostSharpCommand]
        public ICommand StartMeasureParamsCommand { get; private set; }

        [PostSharpCommand]
        public ICommand StopMeasureParamsCommand { get; private set; }

        #endregion
        #region Command Methods

        /// <summary>
        /// Runs only when CanStartMeasureParams is true, so PowerFeedbacksService is not null here.
        /// </summary>
        public void StartMeasureParams()
        {
            // Both commands identify the feedback by Conf.Index.
            PowerFeedbacksService.StartMeasuringPIDParams(Conf.Index);
        }

        /// <summary>
        /// Reads the service on every query; since the service cannot change after construction,
        /// the answer is fixed for this instance.
        /// </summary>
        public bool CanStartMeasureParams => PowerFeedbacksService != null;

        public void StopMeasureParams()
        {
            PowerFeedbacksService.StopMeasuringPIDParams(Conf.Index);
        }

        public bool CanStopMeasureParams => PowerFeedbacksService != null;
        #endregion

    }
}
