/*
 * Turns a count of selected interactions into a WPF Visibility, showing the element only when more
 * than one is selected. The binding is one-way: converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace LightComposer.Device.Converters
{
    public class MultipleInteractionsSelectedToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            int noInttSelected;
            if (value is int integer)
            {
                noInttSelected = integer;
            }
            else
            {
                // A value that is not an int gives Hidden, which still reserves layout space,
                // unlike Collapsed for an int count.
                return Visibility.Hidden;
            }
            // For example, 2 gives Visible, while 1 or 0 gives Collapsed.
            return noInttSelected > 1 ? Visibility.Visible : Visibility.Collapsed;
        }


        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
