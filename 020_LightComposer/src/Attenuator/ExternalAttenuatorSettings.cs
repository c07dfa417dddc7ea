using System.ComponentModel;

namespace LightComposer.Attenuator
{
    /// <summary>
    /// A channel's ExternalAttenuatorControl.json; every change is written back to the file.
    /// </summary>
    public class ExternalAttenuatorSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// While true the channel's attenuator follows the external control.
        /// </summary>
        public bool IsControlEnabled { get; set; }
    }
}
