/*
 * One-way WPF converter that maps a bound value to Visibility. It returns itself from
 * ProvideValue, so XAML can use it inline as a markup extension.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace PelsaVik.ArcFMConnectivityEvaluator.Converters
{
    public class VisibleWhenNotNullOrEmptyConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Strings are checked first, so an empty string collapses the element but a single
            // space stays visible. Any non-null value that is not a string, including 0 or false,
            // is visible.
            return value switch
            {
                string str => string.IsNullOrEmpty(str) ? Visibility.Collapsed : Visibility.Visible,
                _ => value == null ? Visibility.Collapsed : Visibility.Visible
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
