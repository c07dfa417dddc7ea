/*
 * Code-behind for the output control view, which works against the OutputControlViewModel held in
 * its DataContext. Three dependency properties, all false by default, hold show/hide flags, and
 * two of them are copied into the settings popup when it opens. When a data context arrives, the
 * view subscribes to its messages and property changes so it can animate the interactions button
 * or move keyboard focus to the wavelength box. A group of mouse and focus handlers keeps
 * IsEnteringWavelength true while the wavelength box is being edited. Telemetry events get the
 * device serial number and model added from the view model's services.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Utils;
using PostSharp.Patterns.Xaml;
using Mint;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;


namespace Garlic
{
	[DependencyObjectInstanceAspect]
	public partial class OutputControlView : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public OutputControlView()
		{
			this.InitializeComponent();
			PostSharpCommandBinder.BindCommands(this);
		}

		#region Dependency Properties - show/hide Ui elements of this view (primarily for Garlic)

		public static readonly DependencyProperty ShowIgnoreSeparationControlProperty =
			DependencyProperty.Register("ShowIgnoreSeparationControl", typeof(bool), typeof(OutputControlView), new PropertyMetadata(false));

		public bool ShowIgnoreSeparationControl
		{
			get
			{
				return (bool)GetValue(ShowIgnoreSeparationControlProperty);
			}
			set
			{
				// The wrapper stores the value and raises PropertyChanged only when it differs
				// from the current one. Bindings and direct SetValue calls skip this wrapper, so
				// they raise no PropertyChanged from here.
				if (ShowIgnoreSeparationControl == value)
					return;
				else
					SetValue(ShowIgnoreSeparationControlProperty, value);
				this.OnPropertyChanged();
			}
		}

		public static readonly DependencyProperty ShowDontTouchShutterControlProperty =
			DependencyProperty.Register("ShowDontTouchShutterControl", typeof(bool), typeof(OutputControlView), new PropertyMetadata(false));

		public bool ShowDontTouchShutterControl
		{
			get
			{
				return (bool)GetValue(ShowDontTouchShutterControlProperty);
			}
			set
			{
				if (ShowDontTouchShutterControl == value)
					return;
				else
					SetValue(ShowDontTouchShutterControlProperty, value);
				this.OnPropertyChanged();
			}
		}

		public static readonly DependencyProperty ShowSettingsButtonProperty =
			DependencyProperty.Register("ShowSettingsButton", typeof(bool), typeof(OutputControlView), new PropertyMetadata(false));
		public bool ShowSettingsButton
		{
			get
			{
				return (bool)GetValue(ShowSettingsButtonProperty);
			}
			set
			{
				if (ShowSettingsButton == value)
					return;
				else
					SetValue(ShowSettingsButtonProperty, value);
				this.OnPropertyChanged();
			}
		}

		#endregion

		/// <summary>
		/// This is a direct cast, so a DataContext of any other type throws, while a null context
		/// yields null.
		/// </summary>
		public OutputControlViewModel ActualDataContext => (OutputControlViewModel)DataContext;

		[ModifyTelemetry]
		private void ModifyTelemetryData(EventTelemetry data)
		{
			// Without a view model there is nothing to add, and the event is sent unchanged.
			if (DataContext == null)
				return;
			// Add rejects a key that is already present, so SN and Model must not already be set
			// on the same event.
			data.Properties.Add("SN", ActualDataContext?.ServicesProvider?.SerialNumber);
			data.Properties.Add("Model", ActualDataContext?.ServicesProvider?.DeviceModel);
		}

		[PostSharpCommand]
		public ICommand ShowInteractionsSelectorCommand { get; private set; }
		public void ShowInteractionsSelector()
		{
			// The selector shares this view's model, so choices made there act on the same state.
			var view = new InteractionSelectionView() { DataContext = ActualDataContext };
			AddVisualChild(popUpControl.showControl(view));
		}

		[PostSharpCommand]
		public ICommand ShowSettingsControlCommand { get; private set; }
		public void ShowSettingsControl()
		{
			var popUpContainer = new System.Windows.Controls.Border() { BorderThickness = new Thickness(2), BorderBrush = (Brush)FindResource("MahApps.Brushes.Accent") };
			var stackPanel = new StackPanel() { Orientation = Orientation.Vertical, Background = Brushes.White };
			// The visibility flags are copied only once, here. Changing them on this view later
			// does not reach a popup that is already open.
			var view = new OutputControlSettingsView()
			{
				DataContext = ActualDataContext,
				ShowIgnoreSeparationControl = ShowIgnoreSeparationControl,
				ShowDontTouchShutterControl = ShowDontTouchShutterControl
			};
			var miscToolsView = new SingleTopasMiscToolsView() { HorizontalAlignment = HorizontalAlignment.Left, DataContext = new SingleTopasMiscToolsViewModel(ActualDataContext.ServicesProvider, ActualDataContext.ShowDialogProvider, ActualDataContext) };

			stackPanel.Children.Add(view);
			stackPanel.Children.Add(miscToolsView);
			popUpContainer.Child = stackPanel;

			// A new ambient sensors model is created for each popup and disposed when the stack
			// panel unloads, so closing the popup releases it.
			var ambientViewModel = new AmbientSensorsViewModel(ActualDataContext.ServicesProvider, ActualDataContext.ShowDialogProvider);
			var ambientView = new AmbientSensorsView() { DataContext = ambientViewModel, MaxWidth = 500, Margin = new Thickness(0, 20, 20, 5) };
			stackPanel.Children.Add(ambientView);

			// This theme brush replaces the white background given to the panel at construction.
			stackPanel.Background = (Brush)FindResource("MahApps.Brushes.ThemeBackground");
			stackPanel.Unloaded += (sender, e) =>
			{
				ambientViewModel?.Dispose();
			};

			AddVisualChild(popUpControl.showControl(popUpContainer));
		}

#region Ui elements helpers

		/// <summary>
		/// Returns true if the element is visible and its top-left or bottom-right corner falls
		/// inside the container. For example, in a 100x50 container, an element at (90,40) sized
		/// 20x20 counts as visible through its top-left corner. The container must be an ancestor
		/// of the element for TransformToAncestor to work.
		/// </summary>
		private bool IsUserVisible(FrameworkElement element, FrameworkElement container)
		{
			if (!element.IsVisible)
				return false;
			Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
			Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
			return rect.Contains(bounds.TopLeft) || rect.Contains(bounds.BottomRight);
		}

#endregion

		private void ThisUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (ActualDataContext == null)
				return;
			// Runs on each change to a non-null context and hooks both handlers to the new model.
			ActualDataContext.MessagesForView.Subscribe(ListenForViewModelMessages);
			ActualDataContext.PropertyChanged += ActualDataContext_PropertyChanged;
		}

		private void ListenForViewModelMessages(OutputControlViewModel.MessagesForViewEnum message)
		{
			// Only the interaction-selection request is handled, and every other message is
			// ignored.
			if (message == OutputControlViewModel.MessagesForViewEnum.UserShouldSelectInteraction)
			{
				Button btn = this.InteractionsButton;
				Storyboard lookAtMeButtonStoryboard = StoryboardsHelper.GetLookAtMeButtonStoryboard(this);
				lookAtMeButtonStoryboard.Begin(btn);
			}
		}

		private void ActualDataContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ActualDataContext.IsWavelengthControlFocused))
			{
				// Only a change to true moves keyboard focus; a change to false leaves focus where
				// it is.
				if (ActualDataContext.IsWavelengthControlFocused)
				{
					Keyboard.Focus(this.WavelengthTextBox);
				}
			}
		}

		private void WavelengthTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			var textBox = (NumericTextBox)sender;
			IsEnteringWavelength = true;

			// When the box shows exactly "-1", it is emptied so typing starts from a blank box.
			// Any other text is kept.
			if (textBox.Text == "-1")
			{
				textBox.SelectAll();
				textBox.Clear();
			}
		}

		private void ShutterButton2_Checked(object sender, RoutedEventArgs e)
		{
			var tb = (ToggleButton)sender;
		}

		private bool isEnteringWavelength;

		public bool IsEnteringWavelength
		{
			get
			{
				return this.isEnteringWavelength;
			}
			private set
			{
				if (this.isEnteringWavelength == value)
					return;
				this.isEnteringWavelength = value;
				this.OnPropertyChanged();
			}
		}

		private void WavelengthTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			IsEnteringWavelength = false;
		}

		private void WavelengthTextBox_MouseLeave(object sender, MouseEventArgs e)
		{
			NumericTextBox box = (NumericTextBox)sender;
			// The flag is cleared only when the box holds no focus of any kind, so moving the
			// mouse off a box that is being typed into keeps it true.
			if (!box.IsFocused && !box.IsKeyboardFocused && !box.IsKeyboardFocusWithin)
			{
				IsEnteringWavelength = false;
			}
		}

		private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			IsEnteringWavelength = true;
			WavelengthTextBox.Focus();
			// Marking the tunnelling event handled stops the press from reaching elements inside
			// the grid, so the click only serves to focus the wavelength box.
			e.Handled = true;
		}

		private void FakeTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			IsEnteringWavelength = true;
			WavelengthTextBox.Focus();
		}
	}
}
