/*
 * Groups the settings of five periodic logs, one object per log. Each property starts with its own
 * new instance, so a fresh GeneralLogsConfig has every log section present with that section's
 * defaults. No section object is shared between two configurations unless one is assigned
 * explicitly.
 */
using System.ComponentModel;

namespace Mint.Configuration
{
    /// <summary>
    /// Which of the device's periodic logs are written and how often.
    /// </summary>
    public class GeneralLogsConfig
    {
        [Description("Log of peripherals")]
        public PeripheralsLogConfig Peripherals { get; set; } = new PeripheralsLogConfig();

        [Description("Log of motor positions")]
        public MotorsPositionLogConfig MotorsPosition { get; set; } = new MotorsPositionLogConfig();

        [Description("Log of power feedbacks")]
        public PowerFeedbacksLogsConfig PowerFeedbacks { get; set; } = new PowerFeedbacksLogsConfig();

        [Description("Log of ambient sensors")]
        public AmbientLogsConfig Ambient { get; set; } = new AmbientLogsConfig();

        [Description("Log of power meters")]
        public PowerMetersLogsConfig PowerMeters { get; set; } = new PowerMetersLogsConfig();
    }
}
