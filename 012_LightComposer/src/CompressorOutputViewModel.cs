/*
 * Builds a heatmap showing which GDD calibration ranges cover each wavelength for a chosen
 * interaction, and exposes it with a color map for chart binding. The constructor stores its
 * dependencies, binds the recalculate command, preselects the first listed interaction and
 * subscribes to the shared interaction collection so the filtered Interactions list is
 * re-announced on change. ReCalculate passes SelectedInteraction to the calculator, then encodes
 * range membership per grid cell as a bitmask. Dispose removes the collection subscription.
 */
using Accord.Math;
using Garlic;
using Mint;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Drivers;
using PostSharp.Patterns.Utilities;
using PostSharp.Patterns.Xaml;
using ScichartV6Helpers;
using SciChart.Charting.Model.DataSeries;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using Utils;

namespace LightComposer
{
    [DependencyObjectAspect]
    [NotifyPropertyChanged]
    public class CompressorOutputViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Notify Property Changed Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Notify Property Changed Event
        
        #region Private fields and other non public variables

        bool disposedValue;


        #endregion Private fields and other non public variables

        #region Data Binding

        /// <summary>
        /// Starts as an empty 0x0 series so bindings see a non-null value before the first
        /// calculation.
        /// </summary>
        public SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries.UniformHeatmapDataSeries<double, double, double> CalibrationHeatmapDataSeries { get; protected set; } = new SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries.UniformHeatmapDataSeries<double, double, double>(new double[0, 0], 0, 1, 0, 1);

        public HeatmapColorMapCollection ColorMaps { get; protected set; } = new HeatmapColorMapCollection(1);

        CompressorCalculator CompressorCalculator { get; }

        public Garlic.Locator Topas { get; }

        /// <summary>
        /// Rebuilt on every read; change notification is raised by
        /// PossibleInteractions_CollectionChanged rather than tracked automatically.
        /// </summary>
        [SafeForDependencyAnalysis]
        public List<BasicInteractionWithPriority> Interactions => Topas.OutputControlViewModel.PossibleInteractions
            .Where(d => !d.IsForIndirectUseOnly)
            .ToList();

        [PostSharpCommand]
        public ICommand ReCalculateCommand { get; private set; }

        void PossibleInteractions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Interactions));
        }

        public BasicInteractionWithPriority SelectedInteraction { get; set; }

        public void ReCalculate()
        {
            _ReCalculate(SelectedInteraction);
        }

        public CompressorCalculator.GDDCalibrationInfo GDDCalibrationInfo { get; private set; }

        void _ReCalculate(BasicInteractionWithPriority interaction)
        {
            // A null selection leaves the previous heatmap and GDDCalibrationInfo unchanged.
            if (interaction == null)
                return;
            double spacing = 2; // nm
            var results = CompressorCalculator.TempCalculateInfo(interaction.Type, interaction.OutputRange.From, interaction.OutputRange.To, spacing);
            // If no point has a GDD calibration, the earlier results are kept as they were.
            if (results.Points.All(d => d.HasNoGDDCalibration))
                return;
            GDDCalibrationInfo = results;
            // The GDD span uses only calibrated points: the lowest range start and the highest
            // range end among them.
            var gddRange = new DoubleRange(results.Points.Where(d => !d.HasNoGDDCalibration).Min(d => d.GDDRanges.Min(s => s.From)), results.Points.Where(d => !d.HasNoGDDCalibration).Max(d => d.GDDRanges.Max(s => s.To)));
            // Sized to 2^(largest range count) so every bitmask has a color, e.g. 3 ranges give 8
            // values, 0 to 7.
            ColorMaps = new HeatmapColorMapCollection(Math.Pow(2, results.Points.Max(d => d.GDDRanges.Count)));
            ColorMaps.SelectedColorMap = ColorMaps.Maps.FirstOrDefault(d => d.Name.ToLowerInvariant().Contains("viridis"));
            // The first gradient stop is black so cells with sum 0, covered by no range, show
            // black.
            ColorMaps.SelectedColorMap.Palette.GradientStops[0].Color = Colors.Black;
            // The GDD axis is split into 4096 rows, e.g. a span from -1000 to 3000 gives a step of
            // about 0.977.
            var gddSpacing = gddRange.Diff / 4096;
            var wlRange = new DoubleRange(results.Points.Min(d => d.Wavelength), results.Points.Max(d => d.Wavelength));
            // The column count truncates, e.g. 700 to 800 nm at 2 nm gives 50 columns, so the last
            // drawn wavelength is 798.
            var data = new double[4096, (int)(wlRange.Diff / spacing)];
            for (int fsIndex = 0; fsIndex < data.GetLength(1); fsIndex++)
            {
                double wl = wlRange.From + fsIndex * spacing;
                for (int gddIndex = 0; gddIndex < data.GetLength(0); gddIndex++)
                {
                    double gdd = gddRange.From + gddSpacing * gddIndex;
                    // Points are matched by exact wavelength equality, so the calculator's
                    // wavelengths must fall on this same grid from wlRange.From.
                    List<bool> inclusion = results.Points.FirstOrDefault(d => d.Wavelength == wl).GDDRanges
                        .Select(s => s.IsValueInRange(gdd)).ToList();
                    double sum = 0;
                    // Bit i is set when range i contains gdd, e.g. ranges 0 and 2 give 1 + 4 = 5.
                    for (int i = 0; i < inclusion.Count; i++)
                    {
                        if (inclusion[i])
                            sum += Math.Pow(2, i);
                    }
                    data[gddIndex, fsIndex] = sum;
                }
            }
            // The array is indexed [gdd, wavelength], so wavelength runs along X from wlRange.From
            // and GDD along Y from gddRange.From.
            CalibrationHeatmapDataSeries = new SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries.UniformHeatmapDataSeries<double, double, double>(data, wlRange.From, spacing, gddRange.From, gddSpacing);
            CalibrationHeatmapDataSeries.InvalidateParentSurface(SciChart.Charting.Model.DataSeries.RangeMode.ZoomToFit, true);
        }
        #endregion Data Binding
        #region Constructor

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing stops the shared collection from holding a reference to this
                    // view model and raising notifications on it.
                    Topas.OutputControlViewModel.PossibleInteractions.CollectionChanged -= PossibleInteractions_CollectionChanged;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public CompressorOutputViewModel(Garlic.Locator topas, CompressorCalculator compressor)
        {
            // Gray is used until the first successful calculation switches to viridis.
            ColorMaps.SelectedColorMap = ColorMaps.Maps.FirstOrDefault(d => d.Name.ToLowerInvariant().Contains("gray"));

            Topas = topas;
            CompressorCalculator = compressor;
            PostSharpCommandBinder.BindCommands(this);
            // This must follow the Topas assignment, because the Interactions getter reads through
            // Topas.
            SelectedInteraction = Interactions.FirstOrDefault();
            Topas.OutputControlViewModel.PossibleInteractions.CollectionChanged += PossibleInteractions_CollectionChanged;
        }
        #endregion Constructor
    }
}
