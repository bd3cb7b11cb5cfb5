/*
 * Supplies a WPF binding with the bound double reduced by 17; ConvertBack is not supported.
 */
using System;
using System.Windows.Data;

namespace OpticalLaserControl
{
    internal class LddSetPointWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
        {
            // The cast throws if value is not a boxed double.
            return ((double)value)-17;
        }
        public object ConvertBack(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
