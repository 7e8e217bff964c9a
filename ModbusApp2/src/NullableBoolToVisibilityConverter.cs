/*
 * One-way WPF converter that shows an element only when the bound nullable bool is true, while
 * false and null both collapse it. Because it is also a markup extension, it can be written inline
 * in XAML, and each use creates a new converter.
 */
using System;
using System.Windows.Data;

namespace ModbusApp2
{
    public class NullableBoolToVisibilityConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool? b = (bool?)value;
            return (b.HasValue && b == true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return new NullableBoolToVisibilityConverter();
        }
    }
}
