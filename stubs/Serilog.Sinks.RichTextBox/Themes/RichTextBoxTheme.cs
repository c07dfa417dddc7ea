// Stands in for the themes of the Serilog.Sinks.RichTextBox.Wpf sink (not served): a theme gives the
// text colour of a line by its level; None leaves the box's own colour.
using System.Collections.Generic;
using System.Windows.Media;
using Serilog.Events;

namespace Serilog.Sinks.RichTextBox.Themes
{
    public class RichTextBoxTheme
    {
        private readonly IReadOnlyDictionary<LogEventLevel, Brush> _foregrounds;

        /// <summary>
        /// Keyed by log level here; the library's themes map styles of output parts, not levels, to
        /// their formatting.
        /// </summary>
        public RichTextBoxTheme(IReadOnlyDictionary<LogEventLevel, Brush> foregrounds)
        {
            _foregrounds = foregrounds ?? new Dictionary<LogEventLevel, Brush>();
        }

        public static RichTextBoxTheme None { get; } = new RichTextBoxTheme(null);

        public Brush GetForeground(LogEventLevel level)
        {
            return _foregrounds.TryGetValue(level, out var brush) ? brush : null;
        }
    }

    public static class RichTextBoxConsoleTheme
    {
        public static RichTextBoxTheme Colored { get; } = new RichTextBoxTheme(new Dictionary<LogEventLevel, Brush>
        {
            [LogEventLevel.Verbose] = Freeze(new SolidColorBrush(Colors.Gray)),
            [LogEventLevel.Debug] = Freeze(new SolidColorBrush(Colors.Gray)),
            [LogEventLevel.Information] = Freeze(new SolidColorBrush(Colors.White)),
            [LogEventLevel.Warning] = Freeze(new SolidColorBrush(Colors.Yellow)),
            [LogEventLevel.Error] = Freeze(new SolidColorBrush(Colors.Red)),
            [LogEventLevel.Fatal] = Freeze(new SolidColorBrush(Colors.Magenta)),
        });

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
