/*
 * Holds one safety error's id, name, description, severity and report count. The PostSharp aspect
 * raises PropertyChanged when these properties change, so bound views update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using PostSharp.Patterns.Model;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    [NotifyPropertyChanged]
    public class SafetyError : INotifyPropertyChanged
    {
        /// <summary>
        /// Handlers are held weakly, so subscribing alone does not keep a listener alive.
        /// </summary>
        [WeakEvent]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Public Properties

        public int ErrorId { get; set; }
        public string ErrorName { get; set; } = "";
        public string ErrorDescription { get; set; } = "";
        public ErrorSeverity Severity { get; set; }
        /// <summary>
        /// Derived from Severity, so it has no setter.
        /// </summary>
        public bool IsCritical => Severity == ErrorSeverity.Critical;
        /// <summary>
        /// A severity that is neither Critical nor Mild leaves both flags false.
        /// </summary>
        public bool IsWarning => Severity == ErrorSeverity.Mild;
        public int ReportCount { get; set; } = 0;

        #endregion Public Properties
    }
}
