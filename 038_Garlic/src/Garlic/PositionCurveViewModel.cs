/*
 * Keeps an undo history of a calibration curve's points as JSON snapshots, and a one-line summary
 * in Info. CommitPositionPointsToHistoryAndRecalculateInfo appends a snapshot when the points
 * differ from the last one. Undo drops the last snapshot and refills Points from the one before.
 * Both refresh CanUndo and Info, and setting another curve clears the history and commits its
 * points as the first entry.
 */
using Mint.OpticalSystem;
using Mint.Services;
using Mint.Sensing;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Keeps the edit history of a power meter's offset factor curve and a summary of it, with the
    /// factor at the device's present output wavelength.
    /// </summary>
    public class PositionCurveViewModel : INotifyPropertyChanged
    {
        private readonly Func<IEditorViewModel> GetEditor;
        /// <summary>
        /// Oldest first; after a commit the last entry equals the current points, so undo needs at
        /// least two entries.
        /// </summary>
        private readonly List<string> History = new List<string>();
        private PowerMeterCalibrationCurve _ActualDataContext;
        private string _Info = "";

        public PositionCurveViewModel(PowerMeterCalibrationCurve curve, Func<IEditorViewModel> getEditor)
        {
            GetEditor = getEditor;
            // No snapshot is taken here; History stays empty until the first commit.
            _ActualDataContext = curve;
            PostSharpCommandBinder.BindCommands(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Another curve starts a history of its own.
        /// </summary>
        public PowerMeterCalibrationCurve ActualDataContext
        {
            get => _ActualDataContext;
            set
            {
                // Setting the same curve again keeps its history.
                if (ReferenceEquals(_ActualDataContext, value)) return;
                _ActualDataContext = value;
                History.Clear();
                OnPropertyChanged();
                CommitPositionPointsToHistoryAndRecalculateInfo();
            }
        }

        public string Info
        {
            get => _Info;
            private set
            {
                if (_Info == value) return;
                _Info = value;
                OnPropertyChanged();
            }
        }

        public bool CanUndo => History.Count > 1;

        /// <summary>
        /// Records the points as they are now, unless they are as last recorded.
        /// </summary>
        public void CommitPositionPointsToHistoryAndRecalculateInfo()
        {
            if (ActualDataContext != null)
            {
                string points = JsonConvert.SerializeObject(ActualDataContext.Points);
                // Compared as JSON text, so committing unchanged points twice leaves one entry and
                // CanUndo false.
                if (History.LastOrDefault() != points)
                {
                    History.Add(points);
                }
            }
            OnPropertyChanged(nameof(CanUndo));
            RecalculateInfo();
        }

        [Command]
        public ICommand UndoCommand { get; private set; }

        /// <summary>
        /// Puts back the points recorded before the last change.
        /// </summary>
        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }
            // With history A, B, C and the points at C, C is dropped and B is restored, leaving A,
            // B; the last entry again equals the points.
            History.RemoveAt(History.Count - 1);
            var points = JsonConvert.DeserializeObject<List<CurvePoint>>(History.Last());
            // Refilled in place, so the curve keeps its own Points collection object.
            ActualDataContext.Points.Clear();
            foreach (CurvePoint point in points)
            {
                ActualDataContext.Points.Add(point);
            }
            OnPropertyChanged(nameof(CanUndo));
            RecalculateInfo();
        }

        private void RecalculateInfo()
        {
            PowerMeterCalibrationCurve curve = ActualDataContext;
            if (curve == null || curve.Points.Count == 0)
            {
                Info = "No points.";
                return;
            }
            // Five points from 400 to 700 give "5 points from 400 to 700 nm.".
            string info = $"{curve.Points.Count} points from {curve.Range.From} to {curve.Range.To} nm.";
            // The editor may be absent or its output undefined; then the sentence about the
            // present wavelength is left out.
            OutputData output = GetEditor()?.OpticalOutput;
            if (output != null && !output.IsUndefined)
            {
                info += $" At the present {output.Wavelength} nm the factor is {curve.CalculateOutputWithOffset(output.Wavelength)}.";
            }
            Info = info;
        }
    }

    public static class CurvePointsExtensions
    {
        public static void UnSelectAll(this IEnumerable<CurvePoint> points)
        {
            foreach (CurvePoint point in points)
            {
                point.IsSelected = false;
            }
        }
    }
}
