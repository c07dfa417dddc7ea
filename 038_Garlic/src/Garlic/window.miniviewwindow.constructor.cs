/*
 * Builds the window, binds its commands, sets the locator as data context, stores the settings,
 * subscribes to their changes and applies them once before opening.
 */
using System.Windows;
using System.Windows.Controls;

using PostSharp.Patterns.Xaml;


namespace Garlic
{
	public partial class MiniViewWindow : MahApps.Metro.Controls.MetroWindow
	{
		public MiniViewWindow(LeanLocator locator, MiniViewWindowSettings settings)
		{
			InitializeComponent();
			Utils.PostSharpCommandBinder.BindCommands(this);
			this.DataContext = locator;
			this.Settings = settings;
			Settings.PropertyChanged += Settings_PropertyChanged;
			UpdateUnboundStuffFromSettings();
			Open();
		}
	}
}
