using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ControlzEx.Theming;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic
{
    /// <summary>
    /// One entry of a colour menu: the name it applies, the brush it is shown with and the command
    /// that applies it.
    /// </summary>
    [DependencyObjectAspect]
    public abstract class AccentColorMenuData
    {
        /// <summary>
        /// Resource key of the brush that warning panels (an outdated device server) pulse with.
        /// </summary>
        public const string PulsatingWarningGridBrushKey = "PulsatingWarningGridBrush";

        public string Name { get; set; }

        public Brush ColorBrush { get; set; }

        [PostSharpCommand]
        public ICommand ChangeAccentCommand { get; private set; }

        public void ChangeAccent(object sender)
        {
            DoChangeTheme(sender);
        }

        protected abstract void DoChangeTheme(object sender);

        protected AccentColorMenuData()
        {
            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Warnings pulse in the accent colour of the application's theme, so that they follow it.
        /// </summary>
        public static void SetPulsatingWarningGridToColor(Theme theme)
        {
            Application.Current.Resources[PulsatingWarningGridBrushKey] = new SolidColorBrush(theme.PrimaryAccentColor);
        }
    }
}
