// Stand-in for ControlzEx's ControlzEx.Theming.ThemeManager (not served): the themes an application
// can take (Light and Dark, each with a set of accent colours named after WPF's colours) and the swap
// of the theme's resource dictionary among the application's merged dictionaries.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public const string BaseColorLight = "Light";
        public const string BaseColorDark = "Dark";

        private static readonly (string Name, Color Color)[] Accents =
        {
            ("Red", Colors.Red), ("Green", Colors.Green), ("Blue", Colors.RoyalBlue), ("Purple", Colors.Purple),
            ("Orange", Colors.DarkOrange), ("Lime", Colors.LimeGreen), ("Teal", Colors.Teal), ("Cyan", Colors.DarkCyan),
            ("Indigo", Colors.Indigo), ("Violet", Colors.DarkViolet), ("Pink", Colors.HotPink), ("Magenta", Colors.DarkMagenta),
            ("Crimson", Colors.Crimson), ("Amber", Colors.Goldenrod), ("Brown", Colors.SaddleBrown), ("Olive", Colors.Olive),
            ("Steel", Colors.SteelBlue), ("Sienna", Colors.Sienna), ("Cobalt", Colors.MediumBlue),
        };

        private static readonly Lazy<ThemeManager> current = new Lazy<ThemeManager>(() => new ThemeManager());

        private ThemeManager()
        {
            Themes = new ReadOnlyCollection<Theme>(
                new[] { BaseColorLight, BaseColorDark }
                    .SelectMany(baseColor => Accents.Select(accent => new Theme(baseColor, accent.Name, accent.Color)))
                    .ToList());
        }

        public static ThemeManager Current => current.Value;

        public ReadOnlyCollection<Theme> Themes { get; }

        /// <summary>
        /// The theme named so ("Light.Blue"), or null when there is none.
        /// </summary>
        public Theme GetTheme(string name, bool ignoreCase = false)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Themes.FirstOrDefault(t => string.Equals(t.Name, name, comparison));
        }

        /// <summary>
        /// The theme whose dictionary the application holds (the last one merged), or null when it holds
        /// none.
        /// </summary>
        public Theme DetectTheme(Application app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            return ThemeDictionaries(app.Resources).Select(d => GetTheme(d[Theme.ThemeNameKey] as string)).LastOrDefault(t => t != null);
        }

        /// <summary>
        /// Replaces the application's theme dictionary with the new theme's, so that every dynamic
        /// look-up of a theme key takes the new colour.
        /// </summary>
        public Theme ChangeTheme(Application app, Theme newTheme)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            if (newTheme == null)
                throw new ArgumentNullException(nameof(newTheme));
            var merged = app.Resources.MergedDictionaries;
            foreach (var old in ThemeDictionaries(app.Resources).ToList())
                merged.Remove(old);
            merged.Add(newTheme.Resources);
            return newTheme;
        }

        private static IEnumerable<ResourceDictionary> ThemeDictionaries(ResourceDictionary resources)
        {
            return resources.MergedDictionaries.Where(d => d.Contains(Theme.ThemeNameKey));
        }
    }
}
