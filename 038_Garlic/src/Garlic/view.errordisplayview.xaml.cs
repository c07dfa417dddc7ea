/*
 * Shows a title and message, with placeholder text when built by the parameterless constructor.
 * The three-argument constructor replaces both texts, notifies bindings of the new values, and
 * registers a callback on the token. When the token is cancelled, the OK button's command runs as
 * though the button had been pressed.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Garlic
{
	/// <summary>
	/// Interaction logic for ErrorDisplayView.xaml
	/// </summary>
	public partial class ErrorDisplayView : UserControl, INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		private CancellationToken CloseCancel { get; }
		public string Title { get; } = "Error";
		public string Message { get; } = 
			"This is some message about what happened. It might be quite long  and contain information that nobdy will read.";

		public ErrorDisplayView()
		{
			InitializeComponent();
		}

		public ErrorDisplayView(string title, string message, CancellationToken cancel)
		{
			InitializeComponent();

			this.Title = title;
			this.Message = message;
			CloseCancel = cancel;

			// These notifications are needed because the values are assigned after
			// InitializeComponent, when bindings may already have read the defaults.
			this.OnPropertyChanged("Title");
			this.OnPropertyChanged("Message");

			// If the token is already cancelled, Register runs Canceled immediately, before the
			// constructor returns.
			CloseCancel.Register(Canceled);

		}

		private void Canceled()
		{
			// A null Command or any exception it throws is swallowed, so nothing propagates back
			// to whoever cancelled the token.
			try
			{
				this.OkButton.Command.Execute(null);
			}
			catch
			{
			}
		}
	}
}
