// Stands in for MahApps.Metro.IconPacks (not served): an icon control that keeps the name of its icon
// (Kind) and draws nothing.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public class PackIconMaterial : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(string), typeof(PackIconMaterial), new PropertyMetadata(null));

        public string Kind
        {
            get { return (string)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }
}
