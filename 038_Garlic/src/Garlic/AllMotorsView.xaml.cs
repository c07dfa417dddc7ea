/*
 * A WPF control for the motor list with two dependency properties: ShowScrollBar, which defaults
 * to Auto, and IsMiniMode, which defaults to false. After loading its XAML, the constructor
 * removes the modifier keys from two key bindings. It then passes the control to
 * PostSharpCommandBinder.BindCommands. ShowRecentMotorsCommand has a private setter and is not
 * assigned in this class. ShowRecentMotors opens a RecentMotorsView in the control's pop-up, and
 * that view shares this control's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    public partial class AllMotorsView : UserControl
    {
        public static readonly DependencyProperty ShowScrollBarProperty =
          DependencyProperty.Register("ShowScrollBar", typeof(ScrollBarVisibility), typeof(AllMotorsView),
            new PropertyMetadata(ScrollBarVisibility.Auto));

        public static readonly DependencyProperty IsMiniModeProperty =
            DependencyProperty.Register("IsMiniMode", typeof(bool), typeof(AllMotorsView),
                new PropertyMetadata(false));

        public ScrollBarVisibility ShowScrollBar
        {
            get { return (ScrollBarVisibility)GetValue(ShowScrollBarProperty); }
            set { SetValue(ShowScrollBarProperty, value); }
        }
        public bool IsMiniMode
        {
            get { return (bool)GetValue(IsMiniModeProperty); }
            set { SetValue(IsMiniModeProperty, value); }
        }

        public AllMotorsView()
        {
            // InitializeComponent must run first, because the two key bindings cleared below are
            // named elements that it creates.
            InitializeComponent();
            //because we can't set modifier keys in xaml ...
            GoToNextMotorWithKKeyBinding.ClearValue(KeyBinding.ModifiersProperty);
            // Clearing ModifiersProperty leaves these bindings triggered by their key alone.
            GoToPreviousMotorWithKKeyBinding.ClearValue(KeyBinding.ModifiersProperty);
            PostSharpCommandBinder.BindCommands(this);
        }

        [PostSharpCommand]
        public ICommand ShowRecentMotorsCommand { get; private set; }

        /// <summary>
        /// Opens the recently used motors and the motor search in a pop-up; picking a motor focuses
        /// it and closes the pop-up.
        /// </summary>
        public void ShowRecentMotors()
        {
            // The pop-up view gets the same DataContext, so it works against the same view model
            // as the motor list.
            var view = new RecentMotorsView { DataContext = DataContext };
            // Focus waits for Loaded so the search box is part of the displayed pop-up before it
            // takes the keyboard.
            view.Loaded += (sender, e) => Keyboard.Focus(view.FindMotorTextBox);
            // The pop-up returned by showControl is stored on the view, which gives the view a
            // handle to it.
            view.ParentPopUp = popUpControl.showControl(view);
        }
    }
}
