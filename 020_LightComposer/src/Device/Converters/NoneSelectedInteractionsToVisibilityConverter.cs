/*
 * Turns a count of selected interactions into a WPF Visibility, showing the element only when
 * nothing is selected. The binding is one-way: converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LightComposer.Device.Converters
{
    public class NoneSelectedInteractionsToVisibilityConverter : IValueConverter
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
                // unlike Collapsed for a nonzero int.
                return Visibility.Hidden;
            }
            // Only exactly 0 gives Visible. A count of 1 or more gives Collapsed.
            return noInttSelected == 0 ? Visibility.Visible : Visibility.Collapsed;
        }


        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
