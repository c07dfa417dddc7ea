/*
 * Switches the running application's theme to the one named by this menu item, then recolors the
 * pulsating warning grid to match.
 */
using System.Windows;
using ControlzEx.Theming;

using ControlzEx;
using PostSharp.Aspects;
using PostSharp.Patterns.Xaml;

namespace Garlic
{
    [DependencyObjectAspect]
    public class AppThemeMenuData : AccentColorMenuData{

        protected override void DoChangeTheme(object sender)
        {
            ThemeManager.Current.DetectTheme(Application.Current);
            // The theme is looked up by this item's Name, matched case-sensitively.
            var theme = ThemeManager.Current.GetTheme(this.Name, false);
            ThemeManager.Current.ChangeTheme(Application.Current, theme);
            SetPulsatingWarningGridToColor(theme);
        }


    }
}
