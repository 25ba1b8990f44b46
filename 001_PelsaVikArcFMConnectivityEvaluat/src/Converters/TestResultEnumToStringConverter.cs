/*
 * One-way WPF converter that turns a TestResultEnum into localized display text from the Resources
 * strings. Because ProvideValue returns the instance itself, XAML can use it inline as a markup
 * extension without declaring a resource. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;

namespace PelsaVik.ArcFMConnectivityEvaluator.Converters
{
    public class TestResultEnumToStringConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TestResultEnum testResult)
                return testResult.GetDisplayName();

            // Values that are not TestResultEnum fall back to ToString, and a null binding shows
            // the literal text "null" rather than a blank.
            return value?.ToString() ?? "null";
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

    public static class TestResultEnumExtensions
    {
        /// <summary>
        /// A value outside the four named members, such as an enum cast from 7, shows the text "7"
        /// via ToString.
        /// </summary>
        public static string GetDisplayName(this TestResultEnum testResultEnum) =>
            testResultEnum switch
            {
                TestResultEnum.NotTested => Resources.TestResultEnum_NotTested,
                TestResultEnum.Failed => Resources.TestResultEnum_Failed,
                TestResultEnum.Succeeded => Resources.TestResultEnum_Succeeded,
                TestResultEnum.Cancelled => Resources.TestResultEnum_Cancelled,
                _ => testResultEnum.ToString()
            };
    }
}
