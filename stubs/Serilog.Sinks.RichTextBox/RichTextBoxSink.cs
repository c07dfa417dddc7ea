// Stands in for the Serilog.Sinks.RichTextBox.Wpf sink (not served): each event at or above the
// sink's level is formatted with the output template and appended to the WPF RichTextBox as one
// coloured line, on the box's dispatcher at the given priority.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.RichTextBox.Themes;

namespace Serilog.Sinks.RichTextBox
{
    public class RichTextBoxSink : ILogEventSink
    {
        public const string DefaultOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

        private readonly System.Windows.Controls.RichTextBox _richTextBox;
        private readonly MessageTemplateTextFormatter _formatter;
        private readonly RichTextBoxTheme _theme;
        private readonly DispatcherPriority _dispatcherPriority;
        private readonly object _syncRoot;

        public RichTextBoxSink(System.Windows.Controls.RichTextBox richTextBox, string outputTemplate, IFormatProvider formatProvider,
            RichTextBoxTheme theme, DispatcherPriority dispatcherPriority, object syncRoot)
        {
            _richTextBox = richTextBox ?? throw new ArgumentNullException(nameof(richTextBox));
            _formatter = new MessageTemplateTextFormatter(outputTemplate ?? DefaultOutputTemplate, formatProvider);
            _theme = theme ?? RichTextBoxTheme.None;
            _dispatcherPriority = dispatcherPriority;
            _syncRoot = syncRoot ?? new object();
        }

        public void Emit(LogEvent logEvent)
        {
            string text;
            lock (_syncRoot)
            {
                var writer = new StringWriter();
                _formatter.Format(logEvent, writer);
                text = writer.ToString();
            }

            // The whole line takes one colour, chosen by the event's level; the library's themes
            // instead colour each part of the output, such as text, values and level, by its own
            // style.
            var brush = _theme.GetForeground(logEvent.Level);
            _richTextBox.Dispatcher.BeginInvoke(_dispatcherPriority, new Action(() =>
            {
                var paragraph = new Paragraph { Margin = new System.Windows.Thickness(0) };
                var run = new Run(text.TrimEnd('\r', '\n'));
                if (brush != null)
                {
                    run.Foreground = brush;
                }
                paragraph.Inlines.Add(run);
                _richTextBox.Document.Blocks.Add(paragraph);
                _richTextBox.ScrollToEnd();
            }));
        }
    }
}

namespace Serilog
{
    using Serilog.Configuration;
    using Serilog.Sinks.RichTextBox;

    public static class RichTextBoxSinkLoggerConfigurationExtensions
    {
        public static LoggerConfiguration RichTextBox(this LoggerSinkConfiguration sinkConfiguration,
            System.Windows.Controls.RichTextBox richTextBoxControl,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            string outputTemplate = RichTextBoxSink.DefaultOutputTemplate,
            IFormatProvider formatProvider = null,
            Serilog.Sinks.RichTextBox.Themes.RichTextBoxTheme theme = null,
            DispatcherPriority dispatcherPriority = DispatcherPriority.Background,
            object syncRoot = null,
            LoggingLevelSwitch levelSwitch = null)
        {
            if (sinkConfiguration == null)
            {
                throw new ArgumentNullException(nameof(sinkConfiguration));
            }

            var sink = new RichTextBoxSink(richTextBoxControl, outputTemplate, formatProvider, theme, dispatcherPriority, syncRoot);
            return sinkConfiguration.Sink(sink, restrictedToMinimumLevel, levelSwitch);
        }
    }
}
