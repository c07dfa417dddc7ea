// Stand-in for ControlzEx's ControlzEx.Theming.Theme (not served): one application theme, a base colour
// scheme (Light or Dark) with an accent colour, and the resource dictionary that holds its colours and
// brushes under the MahApps key names the views look up.
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class Theme
    {
        public const string ThemeNameKey = "Theme.Name";

        public Theme(string baseColorScheme, string colorScheme, Color accentColor)
        {
            BaseColorScheme = baseColorScheme;
            ColorScheme = colorScheme;
            Name = baseColorScheme + "." + colorScheme;
            DisplayName = colorScheme + " (" + baseColorScheme + ")";
            PrimaryAccentColor = accentColor;

            var isDark = baseColorScheme == ThemeManager.BaseColorDark;
            var background = isDark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White;
            var foreground = isDark ? Colors.White : Colors.Black;
            Resources = new ResourceDictionary
            {
                [ThemeNameKey] = Name,
                ["MahApps.Colors.Accent"] = accentColor,
                ["MahApps.Colors.ThemeBackground"] = background,
                ["MahApps.Colors.ThemeForeground"] = foreground,
                ["MahApps.Brushes.Accent"] = Frozen(accentColor),
                ["MahApps.Brushes.ThemeBackground"] = Frozen(background),
                ["MahApps.Brushes.ThemeForeground"] = Frozen(foreground),
            };
            ShowcaseBrush = Frozen(accentColor);
        }

        public string Name { get; }

        public string DisplayName { get; }

        public string BaseColorScheme { get; }

        public string ColorScheme { get; }

        public Color PrimaryAccentColor { get; }

        public Brush ShowcaseBrush { get; }

        public ResourceDictionary Resources { get; }

        public override string ToString() => DisplayName;

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
