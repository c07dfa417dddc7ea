/*
 * Builds a WPF viewer for one data-logger session file: DataLogViewerFactory makes a
 * DataLogViewType_A whose GUI is a dock panel with the file name, a summary per column and a list
 * of the logged lines. The view reads the file with DataReader when it is built and again each
 * time it is loaded. While loaded, it listens to the optional notifier and, when enabled, to a
 * FileSystemWatcher; both send their events through the dispatcher to Reload. Unloading removes
 * both listeners, so later changes to the file are no longer picked up.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DataLogViewer
{
    /// <summary>
    /// A sample of a logged session: X and Y place it, Z is the value shown there.
    /// </summary>
    public struct PointZ
    {
        public PointZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class CreationOptions
    {
        public CreationOptions(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        /// <summary>
        /// When set, the view reads the file again each time the notifier says it changed.
        /// </summary>
        public IFileChangedNotifier FileChangedNotifier { get; set; }

        /// <summary>
        /// The view shows the first columns of the file, up to this many.
        /// </summary>
        public int MaxNumberOfCharts { get; set; } = int.MaxValue;

        /// <summary>
        /// When true, the view watches the file on disk for changes.
        /// </summary>
        public bool IsFileWatchEnabled { get; set; } = true;
    }

    /// <summary>
    /// A viewer of one session file; GUI is the element to place in a window.
    /// </summary>
    public class DataLogViewType_A
    {
        private readonly CreationOptions options;
        private readonly TextBlock summary = new TextBlock { Margin = new Thickness(4) };
        private readonly ListBox points = new ListBox { MinHeight = 200, MaxHeight = 600 };
        private FileSystemWatcher watcher;

        public FrameworkElement GUI { get; }

        internal DataLogViewType_A(CreationOptions options)
        {
            this.options = options;
            var panel = new DockPanel { MinWidth = 400 };
            var title = new TextBlock { Text = Path.GetFileName(options.FileName), Margin = new Thickness(4), FontWeight = FontWeights.Bold };
            DockPanel.SetDock(title, Dock.Top);
            DockPanel.SetDock(summary, Dock.Top);
            panel.Children.Add(title);
            panel.Children.Add(summary);
            panel.Children.Add(points);
            GUI = panel;
            // Loaded and Unloaded can fire more than once as the panel enters and leaves a window,
            // so listeners are added and removed in pairs.
            GUI.Loaded += (s, e) => Attach();
            GUI.Unloaded += (s, e) => Detach();
            // Fills the panel at once, so it has content before it is first loaded.
            Reload();
        }

        private void Attach()
        {
            if (options.FileChangedNotifier != null)
                options.FileChangedNotifier.FileChanged += Notifier_FileChanged;
            // The watcher is made only if the file exists at load time; a file created later is
            // picked up only through the notifier or the next load.
            if (options.IsFileWatchEnabled && File.Exists(options.FileName))
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(options.FileName)), Path.GetFileName(options.FileName))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
                };
                // The watcher's events are sent to the same handler as the notifier's, so the
                // dispatcher hop covers both sources.
                watcher.Changed += (s, e) => Notifier_FileChanged(s, EventArgs.Empty);
                watcher.EnableRaisingEvents = true;
            }
            // Reading again on load shows the lines written while the view was unloaded.
            Reload();
        }

        private void Detach()
        {
            if (options.FileChangedNotifier != null)
                options.FileChangedNotifier.FileChanged -= Notifier_FileChanged;
            // Detach can run when no watcher was made, because the file was missing or watching
            // was off.
            watcher?.Dispose();
            watcher = null;
        }

        private void Notifier_FileChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues Reload on the UI thread without blocking the thread that raised
            // the event, and Reload sets the controls.
            GUI.Dispatcher.BeginInvoke(new Action(Reload));
        }

        /// <summary>
        /// Lists every logged line, newest first, with the values of the shown columns.
        /// </summary>
        private void Reload()
        {
            if (string.IsNullOrEmpty(options.FileName) || !File.Exists(options.FileName))
            {
                summary.Text = "Nothing logged yet.";
                points.ItemsSource = null;
                return;
            }
            DataReaderFileReadResult read;
            try
            {
                // Only an IOException is caught; the summary then shows its message and the list
                // keeps its previous lines.
                read = new DataReader().readWholeFile(options.FileName);
            }
            catch (IOException e)
            {
                summary.Text = e.Message;
                return;
            }
            // Math.Max keeps at least one column, so a MaxNumberOfCharts of 0 or less still shows
            // the first column.
            var shown = read.Values.Take(Math.Max(1, options.MaxNumberOfCharts)).ToList();
            // The "no points" branch keeps Last, Min and Max from running on an empty sequence,
            // where they throw.
            summary.Text = string.Join(Environment.NewLine, shown.Select(d => d.Count == 0
                ? $"{d.SeriesName}: no points"
                : string.Format(CultureInfo.InvariantCulture, "{0}: {1} points, last {2:G6}, min {3:G6}, max {4:G6}", d.SeriesName, d.Count, d.YValues.Last(), d.YValues.Min(), d.YValues.Max())));
            // DataReader appends each accepted line to every series, so all series hold the same
            // count and the first series' count can index the others; with 3 lines the indices are
            // 2, 1, 0, so the last line in the file comes first.
            var count = shown.Count == 0 ? 0 : shown[0].Count;
            points.ItemsSource = Enumerable.Range(0, count).Reverse()
                .Select(i => shown[0].XValues[i].ToString(dataLogger.TimeFormat, CultureInfo.InvariantCulture) + "   "
                             + string.Join("   ", shown.Select(d => d.SeriesName + " = " + d.YValues[i].ToString("G6", CultureInfo.InvariantCulture))))
                .ToList();
        }
    }

    public static class DataLogViewerFactory
    {
        public static DataLogViewType_A CreateViewType_A(CreationOptions options)
        {
            return new DataLogViewType_A(options);
        }
    }
}
