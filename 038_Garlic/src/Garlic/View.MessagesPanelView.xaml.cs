/*
 * A window that cancels every close attempt until AllowClose is true, which the Done button sets
 * before closing.
 */
namespace Garlic
{
	using MahApps.Metro.Controls;

	using System.Windows;
	using System.ComponentModel;

	public partial class MessagesPanelView : MetroWindow
	{
		public MessagesPanelView()
		{
			InitializeComponent();
		}

		public bool AllowClose { get; set; }

		private void DoneButtonClick(object sender, RoutedEventArgs e)
		{
			// Must be set before Close, or the Closing handler cancels this close too.
			this.AllowClose = true;
			this.Close();
		}

		private void ThisUserControl_Closing(object sender, CancelEventArgs e)
		{
			// if not allowclose ... set cancelled to true
			if (!this.AllowClose)
				e.Cancel = true;
		}
	}
}
