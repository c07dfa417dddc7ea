/*
 * Keeps the mini view window in step with its settings and switches it between a wavelength
 * control and a motor view. Any settings change re-applies Topmost, and closing the window unhooks
 * that handler and disposes the locator. The IShowDialog methods each show a MahApps dialog on a
 * temporary window that they close once the dialog ends. Persist info and telemetry properties are
 * read from the locator's services provider.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;

using Garlic.UserPreferences;

using PostSharp.Aspects;

using restoreWindowState;
using Utils;

using ApplicationInsightsWeaver;

namespace Garlic
{
	[DependencyObjectInstanceAspect]
	public partial class MiniViewWindow : INotifyPropertyChanged, IShowDialog
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The setters here pass the property name explicitly. CallerMemberName fills it in only
		/// when a caller leaves it out.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		[ModifyTelemetry]
		private void ModifyTelemetryData(Microsoft.ApplicationInsights.DataContracts.EventTelemetry data)
		{
			// The null-conditional chain stores null rather than throwing when there is no locator
			// or provider. Dictionary Add throws if either key is already present.
			data.Properties.Add("SN", ActualDataContext?.ServicesProvider?.SerialNumber);
			data.Properties.Add("Model", ActualDataContext?.ServicesProvider?.DeviceModel);
		}

		/// <summary>
		/// Returns null when DataContext is null. It throws InvalidCastException if DataContext
		/// holds something other than a LeanLocator.
		/// </summary>
		public LeanLocator ActualDataContext => (LeanLocator)DataContext;

		private MiniViewWindowSettings _settings;

		public MiniViewWindowSettings Settings
		{
			get { return _settings; }
			private set
			{
				// Skips the notification when the new settings equal the current ones.
				if (Equals(_settings, value)) return;
				_settings = value;
				OnPropertyChanged(nameof(Settings));
			}
		}

		/// <summary>
		/// Starts true, so the window opens with the wavelength control shown.
		/// </summary>
		private bool _showWavelengthControl = true;

		public bool ShowWavelengthControl
		{
			get { return _showWavelengthControl; }
			set
			{
				if (_showWavelengthControl == value) return;
				_showWavelengthControl = value;
				OnPropertyChanged(nameof(ShowWavelengthControl));
			}
		}

		public void Open()
		{
		}

		/// <summary>
		/// Re-applies every code-driven setting whatever e.PropertyName says.
		/// </summary>
		private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdateUnboundStuffFromSettings();
		}

		private void UpdateUnboundStuffFromSettings()
		{
			// This runs from the constructor and after each settings change.
			this.Topmost = Settings.WindowStaysOnTop;
		}

		private void MetroWindow_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (ShowWavelengthControl)
			{
				ShowSettingAndActions();
			}
			else
			{
				// Leaves the event unhandled so it keeps routing while the motor view is shown.
				e.Handled = false;
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Unsubscribing drops the settings object's reference to this window, so a closed
			// window no longer reacts to later changes.
			Settings.PropertyChanged -= Settings_PropertyChanged;
			ActualDataContext?.Dispose();
		}

		[PostSharpCommand]
		public ICommand SwitchViewCommand { get; private set; }

		public void SwitchView()
		{
			ShowWavelengthControl = !ShowWavelengthControl;
			if (ShowWavelengthControl)
			{
				// Focus moves to the text box right after it is shown.
				Keyboard.Focus(WavelengthTextBox);
			}
		}

		[PostSharpCommand]
		public ICommand ShowSettingAndActionsCommand { get; private set; }

		public void ShowSettingAndActions()
		{
			popUpControl.showControl(new MiniViewSettings(ActualDataContext, Settings));
		}

		[PostSharpCommand]
		public ICommand FocusMotorCommand { get; private set; }

		public void FocusMotor(string motorIndex)
		{
			// Hides the wavelength control before the locator focuses the motor, passing the index
			// string through unchanged.
			ShowWavelengthControl = false;
			ActualDataContext.FocusMotorUserControl(motorIndex);
		}

		private void wlGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Bottom margin is minus a tenth of the box height. For example, a 40 px box gets left
			// 2, top 0, right 2 and bottom −4.
			WavelengthTextBox.Margin = new Thickness(2, 0, 2, -1 * WavelengthTextBox.ActualHeight / 10);
		}
		#region IMainWindowInterface
		[IgnoreTelemetry]
		public ISingleTabOrWindowInfo GetPersistInfo()
		{
			// Throws NullReferenceException if the data context or its services provider is null.
			return new SingleDeviceMiniWindowPersister()
			{
				SerialNumber = this.ActualDataContext.ServicesProvider.SerialNumber,
				WindowSize = this.GetPlacementStruct(),
				WindowStaysOnTop = Settings.WindowStaysOnTop
			};
		}
		#endregion

		private MahApps.Metro.Controls.MetroWindow CreateDialogParentWindow()
		{
			// A visible, active 600×300 MetroWindow gives the MahApps dialog a parent. The caller
			// closes it after the dialog completes.
			var w = new SimpleMetroWindow(new System.Windows.Controls.UserControl() { Height = 300, Width = 600 });
			w.Show();
			w.Activate();
			return w;
		}

		async System.Threading.Tasks.Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
		{
			var window = this.CreateDialogParentWindow();

			// Focus defaults to "No", so pressing Enter declines. Animations are turned off.
			var result = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, title, message, MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative, new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
			{
				AffirmativeButtonText = "Yes",
				NegativeButtonText = "No",
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Negative,
			});
			window.Close();
			// Returns true only when "Yes" was chosen.
			return result == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative;
		}

		async System.Threading.Tasks.Task IShowDialog.ShowInformationAsync(string title, string message)
		{
			var window = this.CreateDialogParentWindow();

			await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, title, message, MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative, new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
			{
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative

			});
			window.Close();
		}

		async System.Threading.Tasks.Task IShowDialog.ShowErrorAsync(string message)
		{
			var window = this.CreateDialogParentWindow();

			// Uses the fixed title "Error: " in place of a caller-supplied title.
			await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(window, "Error: ", message, MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative, new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
			{
				AnimateHide = false,
				AnimateShow = false,
				DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative

			});
			window.Close();
		}

		async System.Threading.Tasks.Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
		{
			var window = this.CreateDialogParentWindow();

			var result = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowInputAsync(window, title, message, new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
			{
				AffirmativeButtonText = "OK",
				DefaultText = defaultText,
				NegativeButtonText = "Cancel",
				AnimateHide = false,
				AnimateShow = false

			});
			// Returns the dialog's result as is, once the temporary window is closed.
			window.Close();
			return result;
		}
	}
}
