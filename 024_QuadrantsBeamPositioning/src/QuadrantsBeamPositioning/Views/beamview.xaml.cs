/*
 * Code-behind for a user control that displays a BeamController taken from its DataContext and
 * exposes flags the XAML can bind to: whether the positioner is a camera, whether the camera is
 * drawn as a quadrant, and whether the simple or full view is shown. The two command properties
 * are filled by PostSharpCommandBinder.BindCommands in the constructor. Settings open in a pop-up
 * that shares this control's DataContext.
 */
using QuadrantsBeamPositioning.Positioning;
using QuadrantsBeamPositioning.Positioning.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace QuadrantsBeamPositioning.Views
{
    using PostSharp.Patterns.Model;
    using PropertyChanged;

    [NotifyPropertyChanged]
    [AddINotifyPropertyChangedInterface]
    public partial class BeamView : UserControl
    {
        public BeamView()
        {
            InitializeComponent();
            // Subscribing here lets checkPositioner run on the first DataContext assignment as
            // well as on every later one.
            DataContextChanged += checkPositioner;
            PostSharpCommandBinder.BindCommands(this);
        }

        public bool IsCamera { get; private set; }
       
        void checkPositioner(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsCamera is re-read on every DataContext change, so it follows whichever controller
            // is currently assigned (none: no camera).
            IsCamera = (DataContext as BeamController)?.IsPositionerCamera == true;
        }

        public void UpdateSize()
        {
            // The null-conditional call makes this do nothing while QuadrantsViewElement is null.
            QuadrantsViewElement?.UpdateSize();
        }

        public static readonly DependencyProperty ShowAsSimpleProperty =
            DependencyProperty.Register(nameof(ShowAsSimple), typeof(bool), typeof(BeamView),
                new PropertyMetadata(false, (d, e) => ((BeamView)d).ShowAsNonSimple = !(bool)e.NewValue));

        public bool ShowAsSimple
        {
            get { return (bool)GetValue(ShowAsSimpleProperty); }
            set { SetValue(ShowAsSimpleProperty, value); }
        }

        public bool ShowCameraAsQuadrant { get; set; }

        public bool ShowAsNonSimple { get; set; } = true;

        [PostSharpCommand]
        public ICommand SwitchCameraNonCameraViewCommand { get; private set; }

        [PostSharpCommand]
        public ICommand SwitchSimpleNonSimpleViewCommand { get; private set; }


        public void SwitchCameraNonCameraView()
        {
            ShowCameraAsQuadrant = !ShowCameraAsQuadrant;
        }

        public void SwitchSimpleNonSimpleView()
        {
            ShowAsSimple = !ShowAsSimple;
            ShowAsNonSimple = !ShowAsSimple;
        }


        public BeamController BeamPositioner => DataContext as BeamController;


        public void OpenSettings()
        {
            // The settings view starts in the same simple or full mode and gets the same
            // DataContext, so it works on the same controller.
            var positionParams = new BeamParametersView() { ShowSimplified = ShowAsSimple, DataContext = DataContext };
            this.AddVisualChild(popUpControl.showControl(positionParams)); 
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings();
        }

        private void showFullImageClick(object sender, RoutedEventArgs e)
        {
            ShowCameraAsQuadrant = false;
        }
        private void showCameraAsQuadrantClick(object sender, RoutedEventArgs e)
        {
            ShowCameraAsQuadrant = true;
        }

        private void itemClicked(object sender, MouseButtonEventArgs e)
        {
            // Only rows whose DataContext is a SafetyError show a description, and the checker is
            // given the error's name rather than the object.
            if ((sender as Grid).DataContext is SafetyError selectedError)
            {
                (DataContext as BeamController).SafetyChecker.ShowSelectedErrorDescription(selectedError.ErrorName);
            }
        }
    }
}
