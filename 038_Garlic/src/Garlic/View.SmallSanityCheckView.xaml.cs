/*
 * Compact sanity-check view that loads its markup, offers PropertyChanged, and opens the full view
 * when clicked.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;
using Mint;

namespace Garlic
{
	public partial class SmallSanityCheckView : UserControl, INotifyPropertyChanged
	{
		// The PropertyChanged event definition:
		public event PropertyChangedEventHandler PropertyChanged;
		// OnPropertyChanged method
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public SmallSanityCheckView()
		{
			this.InitializeComponent();
		}

		private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var vm = this.DataContext as Mint.OpticalSystem.SanityCheckResultClass;
			// Only a SanityCheckResultClass context with HasWarning set opens a window, and each
			// such click opens a new one showing the full view with the same DataContext. Any
			// other context, or one without a warning, does nothing.
			if (vm is not null && vm.HasWarning)
			{
				var window = new SimpleMetroWindow(new FullSanityCheckView() { DataContext = this.DataContext });
				window.Show();
				window.Activate();
			}
		}
	}
}
