/*
 * WPF value converters for one-way bindings: one narrows a width, one negates a bool, and three
 * turn an InterlockStatus into a brush, a button caption and an enabled flag. Every ConvertBack
 * throws NotSupportedException, so a binding that writes back through any of these fails.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace OpticalLaserControl
{
    /// <summary>
    /// Used for the left side of the log on the LaserControl tab.
    /// </summary>
    class LddNameWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws if the bound value is null or anything but a double.
            // Example: 300 becomes 250. Widths under 50 give a negative result.
            double width = (double)value;
            return width - 50;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    class NotBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null maps to false, not to the negation of false. A non-bool value throws
            // InvalidCastException.
            return value == null ? false : !((bool)value);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    // For Laser Control Tab
    class InterlockColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or a value of another type throws here. Unlike the enabled converter, there is
            // no null check.
            InterlockStatus status = (InterlockStatus)value;
            // Off returns a new opaque custom-colour brush on each call. Software returns yellow,
            // and every other status falls through to red.
            if (status == InterlockStatus.Off)
                return new System.Windows.Media.SolidColorBrush(new System.Windows.Media.Color() { A = 255, R = 0x4C, G = 0xAF, B = 0x50 });
            else if (status == InterlockStatus.Software)
                return System.Windows.Media.Brushes.Yellow;
            else
                return System.Windows.Media.Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    class InterlockLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            InterlockStatus status = (InterlockStatus)value;
            // Only Off yields "Set"; every other status, Software included, yields "Clear".
            if (status == InterlockStatus.Off)
                return "Set";
            else
                return "Clear";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    class InterlockEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null gives false. Otherwise the result is true for every status except Off, the same
            // split the label converter makes.
            return value == null ? false : (((InterlockStatus)value) != InterlockStatus.Off);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
