/*
 * Configures the global Serilog logger to write every event to a daily rolling file and
 * Information-and-above events into a shared black RichTextBox, then registers a
 * TraceListenerToSerilog with System.Diagnostics.Trace. SetupSerilog is meant to run once at
 * startup, before anything logs. RichTextBox and Default are static singletons that views can bind
 * to.
 */
using System.Windows.Controls;
using System.Windows.Media;
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Serilog;
using Serilog.Core;
using Serilog.Sinks.RichTextBox;
using Serilog.Sinks.RichTextBox.Themes;

namespace LightComposer.Logging
{
    [SuppressPropertyChangedWarnings]
    public class SerilogHelper: INotifyPropertyChanged
    {
        /// <summary>
        /// The control is created in the static initializer, so the first use of this type must
        /// happen on a WPF UI thread, and the control then belongs to that thread.
        /// </summary>
        public static RichTextBox RichTextBox { get; } = new() { Background = Brushes.Black };
        public static SerilogHelper Default { get; } = new();

        public static void SetupSerilog()
        {
            // The file sink keeps the Verbose minimum level, while the RichTextBox sink drops
            // anything below Information and writes on the dispatcher at Background priority.
            Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(ApplicationFolders.LogsFile,
                    outputTemplate:
                    "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day)
                .WriteTo.RichTextBox(RichTextBox,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    theme: RichTextBoxConsoleTheme.Colored,
                    syncRoot: null,
                    formatProvider: null,
                    levelSwitch: null,
                    dispatcherPriority: DispatcherPriority.Background)
                .CreateLogger();
            // Each call adds a new listener instance, so calling SetupSerilog twice registers two.
            var traceListenerToSerilog = new TraceListenerToSerilog();
            Trace.Listeners.Add(traceListenerToSerilog);
            Trace.Flush();
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
