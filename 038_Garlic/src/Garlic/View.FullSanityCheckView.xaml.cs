/*
 * Code-behind for the full sanity-check view. It loads its markup and offers a PropertyChanged
 * event, which OnPropertyChanged raises under the calling member's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Garlic
{
	public partial class FullSanityCheckView : UserControl, INotifyPropertyChanged
	{
		// The PropertyChanged event definition:
		public event PropertyChangedEventHandler PropertyChanged;
		// OnPropertyChanged method
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public FullSanityCheckView()
		{
			this.InitializeComponent();
		}
	}
}
