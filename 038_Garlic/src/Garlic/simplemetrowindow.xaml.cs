/*
 * Hosts any UIElement given to its constructor inside a MahApps MetroWindow and implements
 * IShowDialog by showing Metro message and input dialogs over itself. The constructor loads the
 * XAML, calls PostSharpCommandBinder.BindCommands, then places the control into contentControl.
 * Every dialog turns off show and hide animation, and the confirmation and input dialogs set their
 * own button captions. CloseWindow simply closes the window.
 */
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;
using SimpleMvvmToolkit;
using MahApps.Metro.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Xaml;
using Utils;

namespace Garlic
{
	/// <summary>
	///     Interaction logic for SimpleMetroWindow.xaml
	/// </summary>
	[PostSharp.Patterns.Xaml.DependencyObject]
	public partial class SimpleMetroWindow : MetroWindow, IShowDialog, System.ComponentModel.INotifyPropertyChanged
	{
		public SimpleMetroWindow(UIElement control)
		{
			InitializeComponent();
			// Called after InitializeComponent so the XAML-defined elements exist before commands
			// are bound.
			PostSharpCommandBinder.BindCommands(this);

			contentControl.Content = control;
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Setting SizeToContent to Manual stops the window from tracking its content's size, and
		/// the 10000 caps leave the maxima effectively unbounded.
		/// </summary>
		public void SetNonResizing()
		{
			this.SizeToContent = SizeToContent.Manual;
			this.MaxHeight = 10000;
			this.MaxWidth = 10000;
		}

		private ICommand _CloseWindowCommand;

		[PostSharpCommand]
		public ICommand CloseWindowCommand
		{
			get { return _CloseWindowCommand; }
			private set
			{
				if (object.Equals(_CloseWindowCommand, value))
					return;
				_CloseWindowCommand = value;
				OnPropertyChanged(nameof(CloseWindowCommand));
			}
		}

		public void CloseWindow()
		{
			this.Close();
		}


		/// <summary>
		/// Returns true only when the user picks Yes; No or any other result gives false. Focus
		/// starts on No, so pressing Enter declines rather than confirms.
		/// </summary>
		async Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
		{
			return await this.ShowMessageAsync(title, message, MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
			{
				AffirmativeButtonText = "Yes",
				NegativeButtonText = "No",
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MessageDialogResult.Negative
			}) == MessageDialogResult.Affirmative;

		}

		async Task IShowDialog.ShowInformationAsync(string title, string message)
		{
			await this.ShowMessageAsync(title, message, MessageDialogStyle.Affirmative, new MetroDialogSettings()
			{
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MessageDialogResult.Affirmative
			});
		}

		/// <summary>
		/// The title is fixed to the same text for every error, so callers supply only the message.
		/// </summary>
		async Task IShowDialog.ShowErrorAsync(string message)
		{
			await this.ShowMessageAsync("Error..", message, style: MessageDialogStyle.Affirmative, new MetroDialogSettings()
			{
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MessageDialogResult.Affirmative
			});
		}

		/// <summary>
		/// The awaited result is the text entered when OK is pressed; MahApps returns null when the
		/// user cancels.
		/// </summary>
		async Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
		{
			return await this.ShowInputAsync(title, message, new MetroDialogSettings
			{
				AffirmativeButtonText = "OK",
				DefaultText = defaultText,
				NegativeButtonText = "Cancel",
				AnimateHide = false,
				AnimateShow = false
			});
		}
	}
}
