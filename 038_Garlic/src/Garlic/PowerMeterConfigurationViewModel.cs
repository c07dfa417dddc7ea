namespace Garlic
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;

    using Utils;

    using Mint.OpticalSystem;
    using Mint.Services;
    using Mint.Sensing;

    /// <summary>
    /// One power meter of the sensing configuration: its calibration curves (a factor over
    /// wavelength for one interaction, or for all), their import from two-column text, and the
    /// meter's last reading from the device.
    /// </summary>
    public class PowerMeterConfigurationViewModel : INotifyPropertyChanged
    {
        #region Events and Notifications

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public PowerMeterConfiguration Configuration { get; }
        private IPowerMetersService PowerMetersService { get; }

        public PowerMeterConfigurationViewModel(PowerMeterConfiguration configuration, IPowerMetersService powerMetersService)
        {
            PostSharpCommandBinder.BindCommands(this);
            Configuration = configuration;
            PowerMetersService = powerMetersService;
            SelectedCalibrationCurve = Configuration.CalibrationCurves.FirstOrDefault();
        }

        private PowerMeterCalibrationCurve selectedCalibrationCurve;
        public PowerMeterCalibrationCurve SelectedCalibrationCurve
        {
            get { return selectedCalibrationCurve; }
            set
            {
                if (Equals(selectedCalibrationCurve, value))
                    return;
                selectedCalibrationCurve = value;
                OnPropertyChanged();
            }
        }

        #region Last reading

        private MeasuredOutputValue lastMeasured;
        public MeasuredOutputValue LastMeasured
        {
            get { return lastMeasured; }
            private set
            {
                if (Equals(lastMeasured, value))
                    return;
                lastMeasured = value;
                OnPropertyChanged();
            }
        }

        private string readingMessage = "";
        public string ReadingMessage
        {
            get { return readingMessage; }
            private set
            {
                if (string.Equals(readingMessage, value, StringComparison.Ordinal))
                    return;
                readingMessage = value;
                OnPropertyChanged();
            }
        }

        [PostSharpCommand]
        public ICommand ReadLastMeasuredCommand { get; private set; }

        /// <summary>
        /// The device measures with the configuration it runs, so a calibration edited here shows
        /// in the reading once it is synced to the device.
        /// </summary>
        public void ReadLastMeasured()
        {
            if (PowerMetersService == null)
            {
                ReadingMessage = "No device is connected.";
                return;
            }
            try
            {
                var meter = PowerMetersService.GetState().FirstOrDefault(d => d.Index == Configuration.Index);
                LastMeasured = meter?.LastMeasured;
                ReadingMessage = meter == null ? $"The device has no power meter {Configuration.Index}." : "";
            }
            catch (Exception ex)
            {
                exceptionLogger.logException(ex);
                LastMeasured = null;
                ReadingMessage = "The device did not answer: " + ex.Message;
            }
        }

        #endregion

        #region Import of a calibration

        private string importText = "";
        /// <summary>
        /// One point a line: the wavelength and the factor, separated by a tab, semicolon, comma or
        /// spaces, with a dot as the decimal separator. Lines that do not start with a number
        /// (headers, comments) are skipped.
        /// </summary>
        public string ImportText
        {
            get { return importText; }
            set
            {
                if (string.Equals(importText, value, StringComparison.Ordinal))
                    return;
                importText = value;
                OnPropertyChanged();
            }
        }

        private string importTargetInteraction = "";
        /// <summary>
        /// Empty: the curve is for all interactions.
        /// </summary>
        public string ImportTargetInteraction
        {
            get { return importTargetInteraction; }
            set
            {
                if (string.Equals(importTargetInteraction, value, StringComparison.Ordinal))
                    return;
                importTargetInteraction = value;
                OnPropertyChanged();
            }
        }

        private string importMessage = "";
        public string ImportMessage
        {
            get { return importMessage; }
            private set
            {
                if (string.Equals(importMessage, value, StringComparison.Ordinal))
                    return;
                importMessage = value;
                OnPropertyChanged();
            }
        }

        [PostSharpCommand]
        public ICommand ImportCalibrationCommand { get; private set; }

        /// <summary>
        /// The points replace those of the curve for the same interaction, whose offset stays; a
        /// curve is added when the meter has none for it. Text with a line that starts with a
        /// number but is no point changes nothing.
        /// </summary>
        public void ImportCalibration()
        {
            List<CurvePoint> points;
            try
            {
                points = ParseCalibrationPoints(ImportText);
            }
            catch (FormatException ex)
            {
                ImportMessage = ex.Message;
                return;
            }
            if (points.Count == 0)
            {
                ImportMessage = "No calibration point found.";
                return;
            }

            string target = ImportTargetInteraction?.Trim() ?? "";
            var curve = Configuration.CalibrationCurves.FirstOrDefault(d => string.Equals(d.TargetInteraction ?? "", target, StringComparison.Ordinal));
            if (curve == null)
            {
                curve = new PowerMeterCalibrationCurve { TargetInteraction = target };
                Configuration.CalibrationCurves.Add(curve);
            }
            curve.Points.Clear();
            foreach (var point in points)
            {
                curve.Points.Add(point);
            }
            SelectedCalibrationCurve = curve;
            ImportMessage = $"{points.Count} points imported for {curve.TargetInteractionOfDefault}.";
        }

        /// <summary>
        /// The points in the order of their wavelength, joined by straight lines.
        /// </summary>
        public static List<CurvePoint> ParseCalibrationPoints(string text)
        {
            var points = new List<CurvePoint>();
            var lines = (text ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                var fields = lines[i].Split(new[] { '\t', ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double wavelength))
                    continue;
                if (fields.Length < 2 || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double factor))
                    throw new FormatException($"Line {i + 1} \"{lines[i].Trim()}\" has no factor after the wavelength.");
                points.Add(new CurvePoint(factor, wavelength, CurveFunction.Linear));
            }
            return points.OrderBy(d => d.Input).ToList();
        }

        #endregion
    }
}
