// Stands in for MahApps.Metro's ToggleSwitch (not served): an on/off control whose IsOn flips on a
// click or the space bar and whose content shows OnContent or OffContent.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// With no style of its own, this stub renders as a plain HeaderedContentControl showing the On
    /// or Off content, with none of the switch graphic that MahApps draws.
    /// </summary>
    public class ToggleSwitch : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnStateChanged));

        public static readonly DependencyProperty OnContentProperty =
            DependencyProperty.Register(nameof(OnContent), typeof(object), typeof(ToggleSwitch),
                new PropertyMetadata("On", OnStateChanged));

        public static readonly DependencyProperty OffContentProperty =
            DependencyProperty.Register(nameof(OffContent), typeof(object), typeof(ToggleSwitch),
                new PropertyMetadata("Off", OnStateChanged));

        public ToggleSwitch()
        {
            Focusable = true;
            Content = OffContent;
        }

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        public object OnContent
        {
            get { return GetValue(OnContentProperty); }
            set { SetValue(OnContentProperty, value); }
        }

        public object OffContent
        {
            get { return GetValue(OffContentProperty); }
            set { SetValue(OffContentProperty, value); }
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggleSwitch = (ToggleSwitch)d;
            toggleSwitch.Content = toggleSwitch.IsOn ? toggleSwitch.OnContent : toggleSwitch.OffContent;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsEnabled)
            {
                Focus();
                SetCurrentValue(IsOnProperty, !IsOn);
                e.Handled = true;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && e.Key == Key.Space && IsEnabled)
            {
                SetCurrentValue(IsOnProperty, !IsOn);
                e.Handled = true;
            }
        }
    }
}
