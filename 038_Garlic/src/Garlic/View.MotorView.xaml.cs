/*
 * Code-behind for a motor control view that keeps its own HasFocus flag in step with the view
 * model's IsControlFocused flag and announces focus changes on the message bus. Focus arrives from
 * mouse clicks, from the slider, combo box and target boxes, or from the view model raising
 * IsControlFocused, which calls back into SetFocusOnMe. Key presses in the target boxes parse
 * their text into tentative "maybe" positions, and leaving a box clears them. Command properties
 * marked with PostSharpCommand move keyboard focus to the position inputs, and right-clicks open
 * popups for motor settings or for overwriting a named position.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mint;
using Mint.Abstractions;
using Mint.Services;
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using Utils;

namespace Garlic
	{
	/// <summary>
	/// Interaction logic for MotorView.xaml
	/// </summary>
	public partial class MotorView : UserControl, INotifyPropertyChanged
		{
		#region Events and operators

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

		public MotorView()
			{
			InitializeComponent();
			// Clears any locally set Modifiers value on the stop-on-space key binding, returning
			// it to the property's default.
			this.StopMovingMotorOnSpaceBinding.ClearValue(KeyBinding.ModifiersProperty);
			// Fills the command properties marked with PostSharpCommand further down, so they are
			// not null when bindings use them.
			PostSharpCommandBinder.BindCommands(this);
			}

		#endregion

		#region View Model DataContext changed

		public MotorClient Motor
			{
			get
				{
				// Goes through Master, so it throws under the same conditions as that cast, and
				// also when DataContext is null.
				return Master.Motor;
				}
			}

		public MotorClientViewModel Master
			{
			get
				{
				// A hard cast: any DataContext that is not a MotorClientViewModel throws here, so
				// every handler using Master assumes the real view model.
				return (MotorClientViewModel)this.DataContext;
				}
			}


		private void MotorView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
			// Removing the handler first keeps it from being attached twice when the same view
			// model is assigned again. A container whose motor was removed gets a placeholder
			// context that is no MotorClientViewModel; nothing is attached to it.
			if(e.OldValue is MotorClientViewModel oldMaster)
				oldMaster.PropertyChanged -= Master_PropertyChanged;
			if(e.NewValue is MotorClientViewModel newMaster)
				{
				newMaster.PropertyChanged -= Master_PropertyChanged;
				newMaster.PropertyChanged += Master_PropertyChanged;
				}
			}

		private void Master_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
			// Reacts only when the flag turns true and differs from HasFocus. SetShowFocus sets
			// HasFocus before IsControlFocused, so the notification it triggers finds them equal
			// and does not re-enter SetFocusOnMe.
			if(e.PropertyName == nameof(MotorClientViewModel.IsControlFocused) && Master.IsControlFocused != HasFocus && Master.IsControlFocused)
				this.SetFocusOnMe();
			}


		#endregion

		#region Other event handlers

		private void UnitsBoxGotFocusHandler(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(true);
			// Typing a units value makes the steps position the tentative counterpart; the steps
			// box does the reverse for both units fields.
			Master.HasMaybePositionForSteps = true;
			}

		private void SuperUnitsBoxGotFocusHandler(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(true);
			Master.HasMaybePositionForSteps = true;
			}

		private void UnitsBoxLostFocusHandler(object sender, RoutedEventArgs e)
			{
			this.TargetInputBoxLostFocus();
			}
		private void SuperUnitsBoxLostFocusHandler(object sender, RoutedEventArgs e)
			{
			this.TargetInputBoxLostFocus();
			}

		private void StepsBoxGotFocusHandler(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(true);
			Master.HasMaybePositionForUnits = true;
			Master.HasMaybePositionForSuperUnits = true;
			}

		private void StepsBoxLostFocusHandler(object sender, RoutedEventArgs e)
			{
			this.TargetInputBoxLostFocus();
			}

		/// <summary>
		/// Shared by all three target boxes: hides focus and discards every tentative position at
		/// once.
		/// </summary>
		private void TargetInputBoxLostFocus()
		{
			this.SetShowFocus(false);
			Master.SetHasNoMaybePositions();
		}

		public bool HasFocus
			{
			get
				{
				return hasFocus_;
				}
			set
				{
				if(hasFocus_ == value)
					return;
				hasFocus_ = value;
				OnPropertyChanged(nameof(HasFocus));
				}
			}

		private bool hasFocus_;

		/// <summary>
		/// The order matters: HasFocus must change before IsControlFocused, or
		/// Master_PropertyChanged would call SetFocusOnMe again.
		/// </summary>
		private void SetShowFocus(bool show, bool isByHotkey = false)
			{
			this.HasFocus = show;
			Master.IsControlFocused = show;
			if(show)
				{
				// Tells bus listeners whether focus came by hotkey or otherwise.
				string s = isByHotkey ? MotorClientViewModel.MotorFocusWayHotkey : MotorClientViewModel.MotorFocusWayNonHotkey;
				MessageBus.Default.Notify(MessageBusTokens.MotorFocused, Master, new NotificationEventArgs(s));
				}
			else
				{ MessageBus.Default.Notify(MessageBusTokens.MotorUnFocused, Master, new NotificationEventArgs()); Master.IsControlFocused = false; }
			}


		public void SetFocusOnMe()
			{
			IInputElement toFocusOn = null;
			// Picks the control for the current display mode: slider for DoubleValueSlider or
			// Default, combo box, or steps box for toggle buttons. Any other mode leaves it null,
			// so only the flags, the bus message and BringIntoView apply.
			if(Master.ShowMotorAsTyped == ShowMotorAsEnum.DoubleValueSlider || Master.ShowMotorAsTyped == ShowMotorAsEnum.Default)
				{ toFocusOn = this.targetPosSlider; }
			if(Master.ShowMotorAsTyped == ShowMotorAsEnum.NamedPositionsComboBox)
				{ toFocusOn = this.namedPositionsComboBox; }
			if(Master.ShowMotorAsTyped == ShowMotorAsEnum.NamedPositionsToggleButtons)
				{ toFocusOn = this.targetPositionInStepsTextBox; }

			// Always reports the hotkey way, including when reached from the mouse and GotFocus
			// handlers below.
			this.SetShowFocus(true, true);
			Master.IsControlFocused = true;
			if(toFocusOn != null)
				{
				toFocusOn.Focus();
				FocusManager.SetFocusedElement(this, toFocusOn);
				Keyboard.Focus(toFocusOn);
				}
			this.BringIntoView();
			}

		private void sliderGotFocusHandler(object sender, RoutedEventArgs e)
			{
			if(!this.HasFocus)
				this.SetFocusOnMe();
			// Marking the event handled stops it bubbling to ancestors once this view has taken
			// focus.
			e.Handled = true;
			}

		private void namedPositionsComboBox_GotFocus(object sender, RoutedEventArgs e)
			{
			if(!this.HasFocus)
				this.SetFocusOnMe();
			e.Handled = true;
			}


		private void sliderLostFocusHandler(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(false);
			}

		private void namedPositionsComboBox_LostFocus(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(false);
			}


		#endregion

		#region Setting focus from within

		void updateMaybeTargetPosition(NumericTextBox source, Action<double> setAction)
			{
			string text = source.Text;
			try
				{
				// Parses with the current culture. Partial input such as "-" or "" throws and is
				// ignored, so the previous maybe value stays.
				double result = double.Parse(text);
				setAction.Invoke(result);
				}
			catch { }//wrong formatting - don't write anything

			}

		private void targetPositionInUnitsBox_PreviewKeyUp(object sender, KeyEventArgs e)
			{
			updateMaybeTargetPosition((NumericTextBox)sender, (double x) => Master.MaybeTargetPositionInUnits = x);
			}
		private void targetPositionInSuperUnitsBox_PreviewKeyUp(object sender, KeyEventArgs e)
			{
			updateMaybeTargetPosition((NumericTextBox)sender, (double x) => Master.MaybeTargetPositionInSuperUnits = x);
			}
		private void targetPositionInStepsTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
			{
			updateMaybeTargetPosition((NumericTextBox)sender, (double x) => Master.MaybeTargetPosition = x);
			}

		#endregion


		#region Focusing on changed boxes

		private void focusRealTextBox(TextBox source, TextBox target)
			{
			//walkaround - for slight delay, so that the text would be inserted
			Application.Current.Dispatcher.BeginInvoke(new Action(( ) =>
				{
				// Read inside the deferred action, after the keystroke has landed in the source
				// box, so the caret position includes the new character.
				int saveCaretIndex = source.CaretIndex;
				// Clearing the maybe positions first hides the tentative boxes before focus moves
				// to the real box.
				Master.SetHasNoMaybePositions();
				target.Focus();
				target.CaretIndex = saveCaretIndex;
				}));
			}

		private void maybeTargetStepsGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
			{
			// The maybe box only ever hands focus on; the real box receives it along with the
			// caret position.
			focusRealTextBox((TextBox)sender, this.targetPositionInStepsTextBox);
			}

		private void maybeTargetUnitsGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
			{
			focusRealTextBox((TextBox)sender, this.targetPositionInUnitsTextBox);
			}

		private void maybeTargetSuperUnitsGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
			{
			focusRealTextBox((TextBox)sender, this.targetPositionInSuperUnitsTextBox);
			}

		#endregion

		#region Other:

		private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
			{
			if(!this.HasFocus)
				this.SetFocusOnMe();
			e.Handled = true;
			}


		private void UserControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
			{
			this.ShowExtraControls();
			}

		private void showExtraButtonClick(object sender, RoutedEventArgs e)
			{
			this.ShowExtraControls();
			}

		#endregion

		[PostSharpCommand(ExecuteMethod = nameof(ShowExtraControls))]
		public ICommand OpenExtraControlsCommand { get; private set; }
		public void ShowExtraControls()
			{
			MotorSettingsView view = new MotorSettingsView();
			view.DataContext = this.DataContext;
			// The settings view shares this view's DataContext, so it edits the same view model.
			var popup = popUpControl.showControl(view);
			this.AddVisualChild(popup);
			}

		[PostSharpCommand]
		public ICommand FocusUnitsInputBoxCommand { get; private set; }
		public void FocusUnitsInputBox()
			{
			// Sends the units hotkey to whichever unit box the view model prefers.
			if(Master.PreferSuperUnitsOverUnits)
				SetFocusOnPositionInputControl(targetPositionInSuperUnitsTextBox);
			else
				SetFocusOnPositionInputControl(targetPositionInUnitsTextBox);

			}

		[PostSharpCommand]
		public ICommand FocusStepsInputBoxCommand { get; private set; }
		public void FocusStepsInputBox()
			{
			SetFocusOnPositionInputControl(targetPositionInStepsTextBox);
			}

		[PostSharpCommand(ExecuteMethod = nameof(FocusSliderInput))]
		public ICommand FocusSliderCommand { get; private set; }
		public void FocusSliderInput()
			{
			SetFocusOnPositionInputControl(targetPosSlider);
			}
		void SetFocusOnPositionInputControl(Control control)
			{
			// Drops tentative positions so the focused box shows only real values.
			Master.SetHasNoMaybePositions();
			control.Focus();
			Keyboard.Focus(control);
			}

		private void AutoGrid_LostFocus(object sender, RoutedEventArgs e)
			{
			this.SetShowFocus(false);
			}

		//set new value of position for this saved position 
		private void NamedPositionButtonMouseRightUp(object sender, MouseButtonEventArgs e)
			{
			AllowToUpdateNamedPosition(sender, e);
			}

		private void AllowToUpdateNamedPosition(object sender, MouseButtonEventArgs e)
			{
			// Only users with at least level 50 may overwrite named positions; others get no
			// popup.
			if(!GlobalStuff.Default.HasAtLeastLevel50)
				return;
			// Both the toggle buttons and the combo items carry a NamedMotorPosition as
			// DataContext; anything else is ignored.
			NamedMotorPosition targetNamedPosition = ((FrameworkElement)sender).DataContext as NamedMotorPosition;
			if(targetNamedPosition == null)
				return;
			Button b = new Button();
			b.Content = "Save current position as this (" + targetNamedPosition.Name + ")";
			b.Margin = new Thickness(20);
			Grid g = new Grid();
			g.Background = Brushes.White;
			g.Children.Add(b);

			// Handled before the popup opens, so the bubbling right-button-up does not also reach
			// UserControl_MouseRightButtonUp and open the settings popup.
			e.Handled = true;

			var popup = popUpControl.showControl(g);
			this.AddVisualChild(popup);

			b.Click += (object s2, RoutedEventArgs e2) =>
				   {
					   // Looks the position up by name when the button is clicked, not when the
					   // popup opens. With duplicate names the first match wins; if none remains,
					   // the popup stays open and nothing is sent.
					   NamedMotorPosition toChangeNamedPosition = Master.NamedPositionsLocal.FirstOrDefault(
								 (NamedMotorPosition d) => d.Name == targetNamedPosition.Name);
					   if(toChangeNamedPosition == null) { return; };

					   // Stores the motor's actual position, not the target, then pushes the whole
					   // list to the server before closing the popup.
					   toChangeNamedPosition.Position = this.Motor.ActualPosition;
					   Master.SendNamedPositionsToServer();
					   popup.IsOpen = false;
				   };
			}

		private void NamedPositionComboMouseRightUp(object sender, MouseButtonEventArgs e)
			{
			AllowToUpdateNamedPosition(sender, e);
			}
		} //class
	}
