// Stands in for MahApps.Metro's MetroWindow (not served): a plain Window with the members the code uses.
// Hiding the maximize button maps onto ResizeMode (CanMinimize, or NoResize when the minimize button is
// hidden too); hiding the close button takes the system menu, and with it every caption button, off the
// window.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        /// <summary>
        /// Nothing in this stub reads the brush, so setting it changes nothing on screen, unlike
        /// MahApps, which paints its own title bar with it.
        /// </summary>
        public static readonly DependencyProperty WindowTitleBrushProperty =
            DependencyProperty.Register(nameof(WindowTitleBrush), typeof(Brush), typeof(MetroWindow),
                new PropertyMetadata(SystemColors.ActiveCaptionBrush));

        public static readonly DependencyProperty ShowCloseButtonProperty =
            DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true, (d, e) => ((MetroWindow)d).ApplyCloseButton()));

        public static readonly DependencyProperty ShowMinButtonProperty =
            DependencyProperty.Register(nameof(ShowMinButton), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true, (d, e) => ((MetroWindow)d).ApplyMinMaxButtons()));

        public static readonly DependencyProperty ShowMaxRestoreButtonProperty =
            DependencyProperty.Register(nameof(ShowMaxRestoreButton), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true, (d, e) => ((MetroWindow)d).ApplyMinMaxButtons()));

        public Brush WindowTitleBrush
        {
            get { return (Brush)GetValue(WindowTitleBrushProperty); }
            set { SetValue(WindowTitleBrushProperty, value); }
        }

        public bool ShowCloseButton
        {
            get { return (bool)GetValue(ShowCloseButtonProperty); }
            set { SetValue(ShowCloseButtonProperty, value); }
        }

        public bool ShowMinButton
        {
            get { return (bool)GetValue(ShowMinButtonProperty); }
            set { SetValue(ShowMinButtonProperty, value); }
        }

        public bool ShowMaxRestoreButton
        {
            get { return (bool)GetValue(ShowMaxRestoreButtonProperty); }
            set { SetValue(ShowMaxRestoreButtonProperty, value); }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyCloseButton();
        }

        /// <summary>
        /// Unlike MahApps, which only hides its title-bar buttons and leaves ResizeMode alone, this
        /// stub sets ResizeMode, so hiding the maximize button also stops resizing by the window
        /// border.
        /// </summary>
        private void ApplyMinMaxButtons()
        {
            if (!ShowMinButton && !ShowMaxRestoreButton)
                ResizeMode = ResizeMode.NoResize;
            else if (!ShowMaxRestoreButton)
                ResizeMode = ResizeMode.CanMinimize;
            else if (ResizeMode == ResizeMode.NoResize || ResizeMode == ResizeMode.CanMinimize)
                ResizeMode = ResizeMode.CanResize;
        }

        private void ApplyCloseButton()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
                return;
            int style = GetWindowLong(handle, GwlStyle);
            style = ShowCloseButton ? style | WsSysMenu : style & ~WsSysMenu;
            SetWindowLong(handle, GwlStyle, style);
        }

        private const int GwlStyle = -16;
        private const int WsSysMenu = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
